/*
 * Harmony postfix on InventoryBase.TryMoveItemStack that logs one line per move when either of the
 * first two inventory IDs belongs to a mini-dim. Index 0 of invIds and slotIds is treated as the
 * source and index 1 as the destination. The shared helpers parse the IDs, prepare LogFilePath and
 * write the line, in that order.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Common;
using static RenteVo.Shipwright.Patches.ShipFirepitSlotOpDebugLogPatches;

namespace RenteVo.Shipwright.Patches
{
    [HarmonyPatch(typeof(InventoryBase), "TryMoveItemStack")]
    public static class ShipTryMoveItemStackDebugLogPatch
    {
        [HarmonyPostfix]
        public static void Postfix(
            InventoryBase __instance,
            IPlayer player,
            string[] invIds,
            int[] slotIds,
            ItemStackMoveOperation op,
            bool __result)
        {
            var side = __instance?.Api?.Side ?? EnumAppSide.Server;

            // Each side counts only if its ID exists, parses, and is at least 1000000. So a move
            // from a mini-dim inventory into a host inventory is still logged.
            bool src = TryParseSubDimFromInventoryId(invIds?.Length > 0 ? invIds[0] : null, out int sourceSubDimId) && sourceSubDimId >= 1000000;
            bool dst = TryParseSubDimFromInventoryId(invIds?.Length > 1 ? invIds[1] : null, out int destSubDimId) && destSubDimId >= 1000000;
            if (!src && !dst) return;

            EnsureLogFilePath(__instance.Api);
            if (LogFilePath == null) return;

            try
            {
                // Short or null arrays don't throw: a missing ID is logged as <null> and a missing
                // slot as -1. For example, invIds of length 1 gives dstInv <null>.
                string srcInv = invIds?.Length > 0 ? invIds[0] : "<null>";
                string dstInv = invIds?.Length > 1 ? invIds[1] : "<null>";
                int srcSlot = slotIds?.Length > 0 ? slotIds[0] : -1;
                int dstSlot = slotIds?.Length > 1 ? slotIds[1] : -1;
                // A null op logs req and moved as -1 and mouseBtn as n/a.
                int requested = op?.RequestedQuantity ?? -1;
                int moved = op?.MovedQuantity ?? -1;
                string mouseBtn = op?.MouseButton.ToString() ?? "n/a";

                AppendLine(string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "{0:yyyy-MM-dd HH:mm:ss.fff} | PATCH=C_TryMoveItemStack | side={12} | calledOn={1} | subIds(src,dst)=({2},{3}) | srcInv={4} srcSlot={5} | dstInv={6} dstSlot={7} | mouseBtn={8} req={9} moved={10} | result={11}",
                    DateTime.UtcNow,
                    __instance.InventoryID,
                    sourceSubDimId,
                    destSubDimId,
                    srcInv,
                    srcSlot,
                    dstInv,
                    dstSlot,
                    mouseBtn,
                    requested,
                    moved,
                    __result ? 1 : 0,
                    side
                ));
            }
            catch (Exception) { /* debug-only: never break the host */ }
        }
    }
}
