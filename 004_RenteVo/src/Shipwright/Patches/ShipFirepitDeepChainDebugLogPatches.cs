/*
 * Harmony postfixes that append a line to firepit-deepchain-debug.log for every slot modification
 * or Itemstack assignment in an inventory whose id resolves to a sub-dimension id of 1,000,000 or
 * more. InventoryBase and ItemSlot offer no position here, so the sub-dimension is derived by
 * parsing coordinates out of the inventory id. The static class holds the shared DiagFileLog
 * together with the path and parsing helpers that both postfixes call. The installer applies and
 * removes the two patches under a single Harmony id.
 */
using System;
using System.Globalization;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches;

// Diagnostic patches that trace item movement in ship inventories on both sides (client + server).
//   A2: InventoryBase.DidModifyItemSlot -- covers both sides, all inventory types.
//   F:  ItemSlot.set_Itemstack -- catches every direct-property swap.

public static class ShipFirepitDeepChainDebugLogPatches
{
    /// <summary>
    /// Null until EnsureLogFilePath resolves a path; each postfix checks it and returns without
    /// writing while it is null.
    /// </summary>
    internal static string? LogFilePath => DiagLog.ResolvedPath;

    internal static void EnsureLogFilePath(ICoreAPI? api)
        => DiagLog.EnsurePath(api);

    internal static void AppendLine(string line)
        => DiagLog.Append(null, line);

    /// <summary>
    /// Takes x from the digits between the last dash and the second-to-last slash, and z from
    /// everything after the last slash; the middle segment is ignored. For "firepit-12/34/56",
    /// lastSlash is 13, prevSlash is 10 and prevDash is 7, so x is 12 and z is 56. Returns false
    /// with subId 0 when either slash is missing or sits at index 0, when no dash comes before
    /// them, or when either number fails to parse.
    /// </summary>
    internal static bool TryParseSubDimFromInventoryId(string? inventoryId, out int subId)
    {
        subId = 0;
        if (string.IsNullOrEmpty(inventoryId)) return false;
        int lastSlash = inventoryId!.LastIndexOf('/');
        if (lastSlash < 1) return false;
        int prevSlash = inventoryId.LastIndexOf('/', lastSlash - 1);
        if (prevSlash < 1) return false;
        int prevDash = inventoryId.LastIndexOf('-', prevSlash - 1);
        if (prevDash < 0) return false;
        if (!int.TryParse(inventoryId.AsSpan(prevDash + 1, prevSlash - prevDash - 1), out int x)) return false;
        if (!int.TryParse(inventoryId.AsSpan(lastSlash + 1), out int z)) return false;

        subId = Dimensions.SubDimensionIdForPos(x, z);
        return true;
    }

    /// <summary>
    /// A single log instance is shared by both postfixes in this file, so their lines interleave in
    /// one file.
    /// </summary>
    internal static readonly DiagFileLog DiagLog = new("firepit-deepchain-debug.log", 200000);
}

[HarmonyLib.HarmonyPatch(typeof(InventoryBase), nameof(InventoryBase.DidModifyItemSlot))]
public static class ShipInventoryBaseDidModifyDebugLogPatch
{
    [HarmonyLib.HarmonyPostfix]
    public static void Postfix(InventoryBase __instance, ItemSlot slot, ItemStack extractedStack)
    {
        // There is no side filter here, unlike the smelting patch: client and server both log, and
        // the side is recorded in the line.
        if (__instance?.Api == null) return;
        var side = __instance.Api.Side;
        if (!ShipFirepitDeepChainDebugLogPatches.TryParseSubDimFromInventoryId(__instance.InventoryID, out int subId)) return;
        if (subId < 1_000_000) return;

        ShipFirepitDeepChainDebugLogPatches.EnsureLogFilePath(__instance.Api);
        if (ShipFirepitDeepChainDebugLogPatches.LogFilePath == null) return;

        try
        {
            int slotId = __instance.GetSlotId(slot);
            string slotType = slot?.GetType().Name ?? "<null>";
            string code = slot?.Itemstack?.Collectible?.Code?.ToString() ?? "<empty>";
            int qty = slot?.Itemstack?.StackSize ?? 0;
            string extracted = extractedStack?.Collectible?.Code?.ToString() ?? "<none>";
            string invType = __instance.GetType().Name;

            string line = string.Format(CultureInfo.InvariantCulture,
                "{0:yyyy-MM-dd HH:mm:ss.fff} | PATCH=A2_InvBaseDidModify | side={1} | invType={2} inv={3} | subId={4} | slotId={5} slotType={6} | code={7} x{8} | extracted={9}",
                DateTime.UtcNow,
                side, invType, __instance.InventoryID, subId, slotId, slotType,
                code, qty, extracted);
            ShipFirepitDeepChainDebugLogPatches.AppendLine(line);
        }
        catch (Exception)
        {
        }
    }
}

/// <summary>
/// The property setter is patched by its accessor name, so the postfix fires on every assignment to
/// ItemSlot.Itemstack, whether or not DidModifyItemSlot follows.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(ItemSlot), "set_Itemstack")]
public static class ShipItemSlotItemstackSetterDebugLogPatch
{
    [HarmonyLib.HarmonyPostfix]
    public static void Postfix(ItemSlot __instance, ItemStack? value)
    {
        // Slots without an inventory, and inventories without an Api, are skipped because both the
        // id and the side come from the inventory.
        if (__instance?.Inventory == null) return;
        var inv = __instance.Inventory;
        if (inv?.Api == null) return;
        var side = inv.Api.Side;
        if (!ShipFirepitDeepChainDebugLogPatches.TryParseSubDimFromInventoryId(inv.InventoryID, out int subId)) return;
        if (subId < 1_000_000) return;

        ShipFirepitDeepChainDebugLogPatches.EnsureLogFilePath(inv.Api);
        if (ShipFirepitDeepChainDebugLogPatches.LogFilePath == null) return;

        try
        {
            int slotId = inv.GetSlotId(__instance);
            string slotType = __instance.GetType().Name;
            // A null value means the slot was cleared, and it is logged as "<null>" with size 0.
            string newCode = value?.Collectible?.Code?.ToString() ?? "<null>";
            int newQty = value?.StackSize ?? 0;
            string invType = inv.GetType().Name;

            string line = string.Format(CultureInfo.InvariantCulture,
                "{0:yyyy-MM-dd HH:mm:ss.fff} | PATCH=F_SetItemstack | side={1} | invType={2} inv={3} | subId={4} | slotId={5} slotType={6} | newCode={7} newSize={8}",
                DateTime.UtcNow,
                side, invType, inv.InventoryID, subId, slotId, slotType,
                newCode, newQty);
            ShipFirepitDeepChainDebugLogPatches.AppendLine(line);
        }
        catch (Exception)
        {
        }
    }
}

public static class ShipFirepitDeepChainDebugLogPatchInstaller
{
    private const string HarmonyId = "rentevo.shipwright.firepitdeepchaindebug";
    private static HarmonyLib.Harmony? harmony;

    /// <summary>
    /// A set harmony field means the patches are installed; a failure resets it to null so a later
    /// call can retry.
    /// </summary>
    public static void Install(ICoreServerAPI sapi)
    {
        if (harmony != null) return;
        try
        {
            harmony = new HarmonyLib.Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(ShipInventoryBaseDidModifyDebugLogPatch)).Patch();
            harmony.CreateClassProcessor(typeof(ShipItemSlotItemstackSetterDebugLogPatch)).Patch();
            RenteVo.Util.ModLog.Debug(sapi.Logger,
                "[shipwright] firepit-deepchain-debug patches installed (A2: InventoryBase.DidModifyItemSlot; F: ItemSlot.set_Itemstack; both sides logged; writes to ModData/rentevo/firepit-deepchain-debug.log).");
        }
        catch (Exception ex)
        {
            sapi.Logger.Error("[shipwright] firepit-deepchain-debug patches failed to install: {0}\n{1}", ex.Message, ex.StackTrace);
            harmony = null;
        }
    }

    public static void Uninstall()
    {
        if (harmony == null) return;
        // Removes only the patches registered under this installer's id, leaving patches from
        // other Harmony ids in place.
        try { harmony.UnpatchAll(HarmonyId); }
        catch { }
        harmony = null;
    }
}
