/*
 * A Harmony postfix on BlockMicroBlock.DisplacesLiquids that turns a false result into true for
 * chiseled blocks inside mini-dimension positions when any face of their block entity is almost
 * solid.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Makes a chiseled block inside a mini-dimension displace liquids when any of its
    /// faces is almost solid.
    /// </summary>
    public static class ShipChiselDisplacesLiquidsPatch
    {
        /// <summary>
        /// Positions whose sub-dimension id is below this value keep the original result.
        /// </summary>
        private const int MiniDimSubIdThreshold = 1_000_000;
        private const int FaceCount = 6;

        [HarmonyPatch(typeof(BlockMicroBlock), nameof(BlockMicroBlock.DisplacesLiquids))]
        public static class DisplacesLiquidsPostfix
        {
            [HarmonyPostfix]
            public static void Postfix(IBlockAccessor blockAccess, BlockPos pos, ref bool __result)
            {
                // Only a false result can change; the original method's true is always kept.
                if (__result) return;
                if (pos == null || blockAccess == null) return;
                int subId = Dimensions.SubDimensionIdForPos(pos.X, pos.Z);
                if (subId < MiniDimSubIdThreshold) return;
                // A position without a microblock block entity keeps the original false.
                if (blockAccess.GetBlockEntity(pos) is not BlockEntityMicroBlock bem) return;
                for (int face = 0; face < FaceCount; face++)
                {
                    if (bem.sideAlmostSolid[face])
                    {
                        __result = true;
                        return;
                    }
                }
            }
        }
    }
}
