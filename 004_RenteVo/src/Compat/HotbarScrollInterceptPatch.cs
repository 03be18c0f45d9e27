/*
 * Redirects mouse-wheel input on the client in two cases and leaves everything else to the hotbar.
 * While a placement ghost is live and the held dormant assembly uses a placement dial, a scroll
 * step goes to the server as a dial packet. Otherwise, with a chisel aimed at a qualifying
 * microblock, the scroll becomes an idol rotate request. Handled scrolls are marked handled and
 * return false, so the hotbar slot does not change.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RenteVo.Idol;
using RenteVo.Shipwright.Fixtures;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace RenteVo.Compat;

public static class HotbarScrollInterceptPatch
{
    public static ICoreClientAPI? Capi;

    public static IdolChiselGuideRenderer? Guide;

    public static bool Prefix(MouseWheelEventArgs args)
    {
        if (Capi == null) return true;
        if (args.delta == 0) return true;

        var player = Capi.World.Player;
        if (player?.Entity == null) return true;

        if ((RenteVoModSystem.PlacementPreview?.IsGhostLive ?? false)
            && DormantPlacementPreview.TryReadHeldDormantAssembly(player, out var _, out var _, out var _hPick)
            && _hPick?.UsesPlacementDial == true)
        {
            // Any positive delta sends +1 and any negative delta sends -1, so a wheel delta of 3
            // still moves the dial by one step.
            RenteVoModSystem.RitualNet?.SendOarPlacementDial(new OarPlacementDialPacket
            {
                Delta = args.delta > 0 ? 1 : -1
            });
            args.SetHandled(true);
            return false;
        }

        var heldSlot = player.InventoryManager?.ActiveHotbarSlot;
        var heldItem = heldSlot?.Itemstack?.Item;
        if (heldItem is not ItemChisel) return true;

        var target = player.CurrentBlockSelection;
        if (target?.Position == null) return true;

        var beMicro = Capi.World.BlockAccessor.GetBlockEntity(target.Position) as BlockEntityMicroBlock;
        if (beMicro == null) return true;

        if (!ClientSideQualifies(beMicro)) return true;

        int hDelta = args.delta > 0 ? 1 : -1;

        IdolScrollRotateService.SendRequest(RenteVoModSystem.RitualNet, target.Position, hDelta);
        args.SetHandled(true);
        return false;
    }

    /// <summary>
    /// A microblock qualifies if its idol-tier behaviour marks it as a ritual idol, if the guide
    /// has an active template, or if any registered template's required materials pass
    /// IdolValidator.MaterialsPresent against the block's material codes.
    /// </summary>
    private static bool ClientSideQualifies(BlockEntityMicroBlock beMicro)
    {

        var beh = beMicro.GetBehavior<BEBehaviorIdolTier>();
        if (beh != null && beh.IsRitualIdol) return true;

        if (Guide?.ActiveTemplate != null) return true;

        var reg = RenteVoModSystem.IdolTemplates;
        if (reg == null) return false;

        if (beMicro.BlockIds == null || beMicro.BlockIds.Length == 0) return false;
        if (Capi == null) return false;

        HashSet<string>? materialCodes = null;

        foreach (var kv in reg.AllTemplates)
        {
            var required = kv.Value?.RequiredMaterials;
            if (required == null || required.Length == 0) continue;

            // The set is built lazily on the first template that has required materials and is
            // then reused, so the block ids are resolved at most once. Ids of zero or less are
            // skipped.
            if (materialCodes == null)
            {
                materialCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < beMicro.BlockIds.Length; i++)
                {
                    int bid = beMicro.BlockIds[i];
                    if (bid <= 0) continue;
                    var block = Capi.World.GetBlock(bid);
                    if (block?.Code != null)
                        materialCodes.Add(block.Code.ToString());
                }
            }

            if (IdolValidator.MaterialsPresent(required, materialCodes))
                return true;
        }

        return false;
    }
}
