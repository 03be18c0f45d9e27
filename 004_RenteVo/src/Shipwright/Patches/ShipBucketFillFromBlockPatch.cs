using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Liquid-container fill from a block inside a mini-dimension: this prefix normalises
    /// the target <see cref="BlockPos"/> dimension before <c>TryFillFromBlock</c> runs.
    /// </summary>
    public static class ShipBucketFillFromBlockPatch
    {
        /// <summary>
        /// Mini-dimension sub-ids start at this value; any lower sub-id leaves the position
        /// unchanged.
        /// </summary>
        private const int MiniDimSubIdThreshold = 1_000_000;

        [HarmonyPatch(typeof(BlockLiquidContainerBase), "TryFillFromBlock",
            new[] { typeof(ItemSlot), typeof(EntityAgent), typeof(BlockPos) })]
        public static class TryFillFromBlockPlayerPrefix
        {
            [HarmonyPrefix]
            public static void Prefix(BlockPos pos)
            {
                if (pos == null) return;
                int subId = Dimensions.SubDimensionIdForPos(pos.X, pos.Z);
                if (subId < MiniDimSubIdThreshold) return;
                // The BlockPos is edited in place, so the caller's position object also carries
                // dimension 1 afterwards.
                if (pos.dimension != 1) pos.dimension = 1;
            }
        }
    }
}
