/*
 * Harmony postfix on InventoryBase.TryFlipItems that appends one diagnostic line per flip when the
 * inventory's ID parses to a mini-dim sub-dimension id. It relies on the statically imported
 * ShipFirepitSlotOpDebugLogPatches helpers, called in order: parse the ID, prepare LogFilePath
 * with EnsureLogFilePath, then write with AppendLine.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Common;
using static RenteVo.Shipwright.Patches.ShipFirepitSlotOpDebugLogPatches;

namespace RenteVo.Shipwright.Patches
{
    [HarmonyPatch(typeof(InventoryBase), "TryFlipItems")]
    public static class ShipTryFlipItemsDebugLogPatch
    {
        [HarmonyPostfix]
        public static void Postfix(InventoryBase __instance, int targetSlotId, ItemSlot itemSlot, object __result)
        {
            // The side falls back to Server when the instance or its Api is null.
            var side = __instance?.Api?.Side ?? EnumAppSide.Server;

            if (!TryParseSubDimFromInventoryId(__instance?.InventoryID, out int subDimId)) return;
            if (subDimId < 1000000) return;

            EnsureLogFilePath(__instance.Api);
            if (LogFilePath == null) return;

            try
            {
                // Both slots are read after the flip has run, so the source and target fields
                // record the state the flip left behind.
                string sourceCode = itemSlot?.Itemstack?.Collectible?.Code?.ToString() ?? "<empty>";
                int sourceQty = itemSlot?.Itemstack?.StackSize ?? 0;

                var targetSlot = __instance[targetSlotId];
                string targetCode = targetSlot?.Itemstack?.Collectible?.Code?.ToString() ?? "<empty>";
                int targetQty = targetSlot?.Itemstack?.StackSize ?? 0;

                string slotType = targetSlot?.GetType().Name ?? "<null>";
                // Any non-null result from TryFlipItems is logged as 1, and null as 0.
                bool success = __result != null;

                AppendLine(string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "{0:yyyy-MM-dd HH:mm:ss.fff} | PATCH=C_TryFlipItems | side={10} | inv={1} | subId={2} | targetSlotId={3} slotType={4} | source={5} x{6} | targetAfter={7} x{8} | result={9}",
                    DateTime.UtcNow,
                    __instance.InventoryID,
                    subDimId,
                    targetSlotId,
                    slotType,
                    sourceCode,
                    sourceQty,
                    targetCode,
                    targetQty,
                    success ? 1 : 0,
                    side
                ));
            }
            catch (Exception) { /* debug-only: never break the host */ }
        }
    }
}
