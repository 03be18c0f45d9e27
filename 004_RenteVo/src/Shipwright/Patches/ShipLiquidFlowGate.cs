/*
 * Keeps finite spreading liquids inert inside mini-dimension cells, meaning sub-dimension ids at
 * or above the threshold. Three Harmony prefixes on `BlockBehaviorFiniteSpreadingLiquid` skip the
 * original method there: placement fails and stops later behaviours, neighbour-change handling is
 * skipped but lets other behaviours run, and the delayed update check is skipped. Positions
 * outside those cells run the original code.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches;

public static class ShipLiquidFlowGate
{
    private const int MiniDimSubIdThreshold = 1000000;

    private static bool IsMiniDimCell(BlockPos pos)
    {
        if (pos == null) return false;
        return Dimensions.SubDimensionIdForPos(pos.X, pos.Z) >= MiniDimSubIdThreshold;
    }

    [HarmonyPatch(typeof(BlockBehaviorFiniteSpreadingLiquid), "DoPlaceBlock")]
    public static class DoPlaceBlockPrefix
    {
        [HarmonyPrefix]
        public static bool Prefix(BlockSelection blockSel, ref EnumHandling handling, ref bool __result)
        {
            if (blockSel?.Position == null) return true;
            if (!IsMiniDimCell(blockSel.Position)) return true;

            // `PreventSubsequent` stops later block behaviours from placing the liquid, and
            // `false` reports that placement failed.
            handling = EnumHandling.PreventSubsequent;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(BlockBehaviorFiniteSpreadingLiquid), "OnNeighbourBlockChange")]
    public static class OnNeighbourBlockChangePrefix
    {
        [HarmonyPrefix]
        public static bool Prefix(BlockPos pos, ref EnumHandling handled)
        {
            if (!IsMiniDimCell(pos)) return true;
            // `PassThrough` lets other behaviours still react to the neighbour change; only this
            // behaviour's spreading is skipped.
            handled = EnumHandling.PassThrough;
            return false;
        }
    }

    [HarmonyPatch(typeof(BlockBehaviorFiniteSpreadingLiquid), "OnDelayedWaterUpdateCheck")]
    public static class OnDelayedWaterUpdateCheckPrefix
    {
        [HarmonyPrefix]
        public static bool Prefix(BlockPos pos)
        {
            if (!IsMiniDimCell(pos)) return true;
            // Returning false from a Harmony prefix skips the original delayed check for this
            // position.
            return false;
        }
    }
}
