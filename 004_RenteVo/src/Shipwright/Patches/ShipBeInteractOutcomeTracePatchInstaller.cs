/*
 * Logs how ground-storage piles on ship decks react to player interaction. The installer adds a
 * Harmony postfix to BlockEntityGroundStorage.OnPlayerInteractStart under its own id. After each
 * call, the postfix checks that the event log is active and that the pile lies in a ship's
 * mini-dimension. It then finds which quadrant the hit falls in once the pile's rotation is
 * undone, counts filled slots and passes everything to the event log.
 */
using System;
using HarmonyLib;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Postfix on BlockEntityGroundStorage.OnPlayerInteractStart that emits a be_interact_outcome event
/// for every call on a mini-dim deck cell (the block-level twin is block_override_outcome): the hit
/// position raw and turned back by the pile's mesh angle, the quadrant slot that hit points at, the
/// inventory's shape, the held item and the result. Observability only; never rethrows.
/// </summary>
internal static class BeInteractOutcomeTracePostfix
{
    /// <summary>
    /// Harmony supplies the patched instance and its return value through the __instance and
    /// __result parameter names.
    /// </summary>
    internal static void Postfix(BlockEntityGroundStorage __instance, IPlayer player, BlockSelection bs, bool __result)
    {
        // Checked first so an inactive log costs one flag read per interaction.
        if (!ShipEventLog.IsActive) return;
        var pos = __instance?.Pos;
        if (pos == null || bs?.HitPosition == null || __instance!.Api == null) return;
        // Any exception from the lookups or logging is swallowed, so tracing cannot alter the
        // interaction.
        try
        {
            int subDimId = Dimensions.SubDimensionIdForPos(pos.X, pos.Z);
            // Ids below 1,000,000 are not ship sub-dimensions, matching the allocator's first id.
            if (subDimId < 1000000) return;
            var ship = ShipwrightProximity.FindShipBySubDimensionId(__instance.Api.World, subDimId);
            if (ship == null) return;
            double dx = bs.HitPosition.X - 0.5, dz = bs.HitPosition.Z - 0.5;
            double cos = Math.Cos(-__instance.MeshAngle), sin = Math.Sin(-__instance.MeshAngle);
            // The hit is centred on the block, rotated by the negative mesh angle, then shifted
            // back; with angle π/2 and hit (0.9, 0.5), dx 0.4 gives rotX 0.5 and rotZ 0.1.
            double rotX = 0.5 + dx * cos - dz * sin, rotZ = 0.5 + dx * sin + dz * cos;
            var inv = __instance.Inventory;
            // +1 for the far X half and +2 for the far Z half give slots 0–3; rotX 0.7 with rotZ
            // 0.2 gives slot 1, while exactly 0.5 counts as the near half.
            int slot = (rotX > 0.5 ? 1 : 0) + (rotZ > 0.5 ? 2 : 0);
            int firstNonEmpty = -1, nonEmpty = 0;
            // Records the count of filled slots and the lowest filled index, which stays -1 when
            // the pile is empty.
            for (int i = 0; i < inv.Count; i++) if (!inv[i].Empty) { nonEmpty++; if (firstNonEmpty < 0) firstNonEmpty = i; }
            var held = player?.InventoryManager?.ActiveHotbarSlot?.Itemstack;
            var layout = held?.Collectible?.GetBehavior<CollectibleBehaviorGroundStorable>()?.StorageProps?.Layout.ToString() ?? "none";
            // A slot beyond the inventory size is reported as empty, and holding an item labels
            // the attempt "put" rather than "take".
            ShipEventLog.EmitBeInteractOutcome(
                ship.EntityId, pos.X, pos.Y, pos.Z,
                __instance.GetType().Name, __instance.Api.Side == EnumAppSide.Server ? "server" : "client",
                bs.HitPosition.X, bs.HitPosition.Y, bs.HitPosition.Z, rotX, rotZ, __instance.MeshAngle,
                layout, slot, slot >= inv.Count || inv[slot].Empty, firstNonEmpty, nonEmpty, inv.Count,
                held != null, held != null ? "put" : "take",
                held?.Collectible?.Code?.ToShortString(), __result);
        }
        catch
        {
        }
    }
}

public static class ShipBeInteractOutcomeTracePatchInstaller
{
    private const string HarmonyId = "rentevo.shipwright.beinteractoutcometrace";
    /// <summary>
    /// A non-null instance marks the patch as installed, so repeated Install calls return early
    /// until Uninstall clears it.
    /// </summary>
    private static Harmony? harmony;

    public static void Install(ILogger? logger = null)
    {
        if (harmony != null) return;
        harmony = new Harmony(HarmonyId);
        try
        {
            // Naming the parameter types selects that exact overload; a null lookup throws into
            // the catch, so the failure is logged instead of propagating.
            var target = AccessTools.Method(typeof(BlockEntityGroundStorage), "OnPlayerInteractStart", new[] { typeof(IPlayer), typeof(BlockSelection) })
                ?? throw new InvalidOperationException("[shipwright] ShipBeInteractOutcomeTracePatchInstaller could not resolve BlockEntityGroundStorage.OnPlayerInteractStart(IPlayer, BlockSelection)");
            harmony.Patch(target, postfix: new HarmonyMethod(AccessTools.Method(typeof(BeInteractOutcomeTracePostfix), "Postfix")));
            logger?.Notification("[Shipwright] ShipBeInteractOutcomeTracePatchInstaller: patched BlockEntityGroundStorage.OnPlayerInteractStart (postfix). be_interact_outcome events will emit when ShipEventLog is active.");
        }
        catch (Exception ex)
        {
            logger?.Error("[Shipwright] ShipBeInteractOutcomeTracePatchInstaller failed to apply patches: " + ex.Message + "\n" + ex.StackTrace);
        }
    }

    public static void Uninstall()
    {
        // Unpatching by this id removes only this installer's patches, and clearing the field lets
        // a later Install run again.
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
    }
}
