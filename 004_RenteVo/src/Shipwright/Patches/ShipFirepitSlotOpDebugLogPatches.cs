using System;
using System.Globalization;
using HarmonyLib;
using RenteVo.Util;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Slot-operation instrumentation: shared parse/log helpers plus an observe-only Harmony
/// postfix on InventoryBase.ActivateSlot. Every line gets a subId derived from the position encoded
/// in the InventoryID so the operator can read off directly which dim the patched inventory belongs to.
/// </summary>
public static class ShipFirepitSlotOpDebugLogPatches
{
    internal static readonly RenteVo.Shipwright.Util.DiagFileLog DiagLog = new("firepit-slotop-debug.log", 200000);
    internal static string? LogFilePath => DiagLog.ResolvedPath;

    internal static void EnsureLogFilePath(ICoreAPI? api) => DiagLog.EnsurePath(api);
    internal static void AppendLine(string line) => DiagLog.Append(null, line);

    /// <summary>
    /// Derive the sub-dim-id from an InventoryID of the shape "firepit-X/Y/Z": X is the number between
    /// the last dash and the second-to-last slash, Z the number after the last slash, and the result is
    /// Dimensions.SubDimensionIdForPos(X, Z).
    /// Returns false if the InventoryID does not have that shape.
    /// </summary>
    internal static bool TryParseSubDimFromInventoryId(string? inventoryId, out int subId)
    {
        subId = 0;
        if (string.IsNullOrEmpty(inventoryId)) return false;
        int slash = inventoryId!.LastIndexOf('/');
        // A slash at index 0 would leave no room for a second slash and a name before it, so the
        // id is rejected.
        if (slash < 1) return false;
        int prevSlash = inventoryId.LastIndexOf('/', slash - 1);
        if (prevSlash < 1) return false;
        // The search starts just before the second-to-last slash, so dashes inside the Y or Z part
        // are ignored; a negative X such as "firepit--5/3/7" still parses, because the last dash
        // before that slash is the minus sign's own dash neighbour, giving X = 5 only if a
        // separating dash precedes it.
        int lastDash = inventoryId.LastIndexOf('-', prevSlash - 1);
        if (lastDash < 0) return false;
        // Example: "firepit-12/64/-30" gives X = 12 from the span between the dash and the first
        // slash, and Z = -30 after the last slash; Y is never parsed.
        if (!int.TryParse(inventoryId.AsSpan(lastDash + 1, prevSlash - lastDash - 1), out int x)) return false;
        if (!int.TryParse(inventoryId.AsSpan(slash + 1), out int z)) return false;
        subId = Dimensions.SubDimensionIdForPos(x, z);
        return true;
    }
}

/// <summary>
/// Patch C: log every InventoryBase.ActivateSlot invocation (the choke point for slot pickups,
/// drops and shift-clicks). AppendLine is best-effort.
/// </summary>
[HarmonyPatch(typeof(InventoryBase), nameof(InventoryBase.ActivateSlot))]
public static class ShipActivateSlotDebugLogPatch
{
    [HarmonyPostfix]
    public static void Postfix(InventoryBase __instance, int slotId, ItemSlot sourceSlot, ItemStackMoveOperation op)
    {
        // A missing Api is logged as Server, so the side column is a best guess in that case.
        EnumAppSide side = __instance?.Api?.Side ?? EnumAppSide.Server;
        // Unlike the other patches there is no mini-dimension threshold here; only the id shape
        // has to match.
        if (!ShipFirepitSlotOpDebugLogPatches.TryParseSubDimFromInventoryId(__instance?.InventoryID, out int subId)) return;
        // Dim-0 inventories are logged too, so mini-dim activity can be compared against dim-0 activity.

        ShipFirepitSlotOpDebugLogPatches.EnsureLogFilePath(__instance!.Api);
        if (ShipFirepitSlotOpDebugLogPatches.LogFilePath is not string path) return;

        try
        {
            // We are a postfix, so the move has already happened: source and target slots show post-move state.
            string sourceCode = sourceSlot?.Itemstack?.Collectible?.Code?.ToString() ?? "<empty>";
            int sourceSize = sourceSlot?.Itemstack?.StackSize ?? 0;
            // The indexer read happens inside the try, so an out-of-range slotId ends up in the
            // swallow block instead of reaching slot handling.
            ItemSlot target = __instance![slotId];
            string targetCode = target?.Itemstack?.Collectible?.Code?.ToString() ?? "<empty>";
            int targetSize = target?.Itemstack?.StackSize ?? 0;
            string targetType = target?.GetType().Name ?? "<null>";

            string mouseButton = op?.MouseButton.ToString() ?? "n/a";
            bool shift = op?.ShiftDown ?? false;
            // -1 marks a null move operation, to tell it apart from a real zero quantity.
            int requested = op?.RequestedQuantity ?? -1;
            int moved = op?.MovedQuantity ?? -1;

            string line = string.Format(
                CultureInfo.InvariantCulture,
                "{0:yyyy-MM-dd HH:mm:ss.fff} | PATCH=C_ActivateSlot | side={13} | inv={1} | subId={2} | slotId={3} slotType={4} | source={5} x{6} | targetBefore=(read at postfix) {7} x{8} | mouseBtn={9} shift={10} | req={11} moved={12}",
                DateTime.UtcNow,
                __instance!.InventoryID,
                subId,
                slotId,
                targetType,
                sourceCode,
                sourceSize,
                targetCode,
                targetSize,
                mouseButton,
                shift ? 1 : 0,
                requested,
                moved,
                side);
            ShipFirepitSlotOpDebugLogPatches.AppendLine(line);
        }
        catch (Exception)
        {
            // swallow; never let a debug patch break vanilla slot handling
        }
    }
}
