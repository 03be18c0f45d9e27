/*
 * Changes the resistance reported for chiseled blocks: after BlockMicroBlock.GetResistance runs, a
 * block whose micro-block entity is named ra:altar-floor has its result overwritten with -1f. The
 * override is skipped when the config's AltarFloorBreakable is true.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RenteVo.Compat
{
    [HarmonyPatch(typeof(BlockMicroBlock), "GetResistance")]
    public static class AltarFloorBreakPatch
    {
        public const string ALTAR_FLOOR_BLOCK_NAME = "ra:altar-floor";

        public static void Postfix(ref float __result, IBlockAccessor blockAccessor, BlockPos pos)
        {
            // A missing Config counts as false here, so the override still applies.
            if (RenteVoModSystem.Config?.AltarFloorBreakable ?? false)
            {
                return;
            }
            if (!(blockAccessor.GetBlockEntity(pos) is BlockEntityMicroBlock microBlock))
            {
                return;
            }
            if (microBlock.BlockName != ALTAR_FLOOR_BLOCK_NAME)
            {
                return;
            }
            __result = -1f;
        }
    }
}
