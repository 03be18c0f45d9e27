namespace RenteVo.Shipwright.Patches {
using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;
using RenteVo.Shipwright.Util;
/// <summary>
/// Postfix on BlockGroundStorage.OnBlockInteractStart that emits a
/// block_override_outcome event for every call whose
/// BlockSelection.Position has subDimId >= 1000000 (mini-dim deck device),
/// recording the owning ship, the position, the block class, the side,
/// whether a BlockEntityGroundStorage sits at pos, the BE type name, the
/// held item code and the method's result.
/// This is a pure observability add: the postfix reads (never mutates) the
/// world accessor's block entity and the player's active hotbar slot.
/// All guts wrapped in try/catch; never rethrows.
/// </summary>
internal static class BlockGroundStorageOverrideOutcomePostfix {

    internal static void Postfix(
            BlockGroundStorage __instance,
            IWorldAccessor world,
            IPlayer byPlayer,
            BlockSelection blockSel,
            bool __result
    ) {
        // Cheapest check first, so the postfix costs nothing while the event log is off.
        if (!ShipEventLog.IsActive) return;
        if (__instance == null || blockSel == null || blockSel.Position == null) return;
        if (world == null) return;
        try {
            var pos = blockSel.Position;
            // Drop non-ship positions first.
            var subDimId = Dimensions.SubDimensionIdForPos(pos.X, pos.Z);
            // Positions below 1,000,000 sub-dim id are not ship positions and emit nothing.
            if (subDimId < 1000000) return;
            // Parent ship lookup; if no parent found, nothing is emitted.
            var ship = ShipwrightProximity.FindShipBySubDimensionId(world, subDimId);
            if (ship == null) return;
            // The patch runs on whichever side calls OnBlockInteractStart, so the side is recorded
            // to tell the two apart.
            var side = world.Side switch {
                EnumAppSide.Client => "client",
                EnumAppSide.Server => "server",
                _ => "unknown",
            };
            // Is there a ground-storage BE at this pos?
            var cropBe = false;
            string beTypeStr = "null";
            // Inner try blocks keep a failed lookup from losing the whole event; the defaults
            // "null" and "empty" are reported instead.
            try {
                var be = (world.BlockAccessor as IBlockAccessor)?.GetBlockEntity(pos);
                // The flag is true only for a ground-storage block entity; any other type is still
                // named in beTypeStr.
                cropBe = be is BlockEntityGroundStorage;
                beTypeStr = be?.GetType().Name ?? "null";
            } catch { }
            // Currently-held item code, or "empty" if the active slot is empty.
            var heldCode = "empty";
            try {
                var stack = byPlayer?.InventoryManager?.ActiveHotbarSlot?.Itemstack;
                if (stack != null) {
                    heldCode = stack.Collectible?.Code?.ToShortString() ?? "unknown";
                }
            } catch { }
            ShipEventLog.EmitBlockOverrideOutcome(
                ship.EntityId,
                pos.X,
                pos.Y,
                pos.Z,
                __instance.GetType().Name,
                side,
                cropBe,
                beTypeStr,
                heldCode,
                __result
            );
        } catch {
            // observability must never abort gameplay.
        }
    }
}
public static class ShipBlockOverrideOutcomeTracePatchInstaller {
    private const string HarmonyId = "rentevo.shipwright.blockoverrideoutcometrace";
    private static Harmony? harmony;
    public static void Install(ILogger? logger = null) {
        if (harmony != null) {
            return;
        }
        // harmony is assigned before patching and kept on failure, so a failed install is not
        // retried.
        harmony = new Harmony(HarmonyId);
        try {
            var target = AccessTools.Method(
                typeof(BlockGroundStorage),
                "OnBlockInteractStart",
                new[] { typeof(IWorldAccessor), typeof(IPlayer), typeof(BlockSelection) });
            if (target == null) {
                throw new InvalidOperationException(
                    "[shipwright] ShipBlockOverrideOutcomeTracePatchInstaller could not resolve BlockGroundStorage.OnBlockInteractStart(IWorldAccessor, IPlayer, BlockSelection)");
            }
            var postfix = new HarmonyMethod(
                AccessTools.Method(typeof(BlockGroundStorageOverrideOutcomePostfix), "Postfix"));
            harmony.Patch(target, postfix: postfix);
            logger?.Notification(
                "[Shipwright] ShipBlockOverrideOutcomeTracePatchInstaller: "
                + "patched BlockGroundStorage.OnBlockInteractStart (postfix). "
                + "block_override_outcome events will emit when ShipEventLog is active.");
        } catch (Exception ex) {
            // The logger is optional; without one, failures are dropped silently.
            logger?.Error("[Shipwright] ShipBlockOverrideOutcomeTracePatchInstaller failed to apply patches: " + ex.Message + "\n" + ex.StackTrace);
        }
    }
    public static void Uninstall() {
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
    }
}
}
