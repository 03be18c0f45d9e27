/*
 * Redirects the transient block entity's climate reads and its block swap when it sits in a ship's
 * mini-dimension. The CheckTransition transpiler keeps each vanilla GetClimateAt call and passes
 * its result through MaybeOverrideClimate, which can swap in the ship-aware sample. The
 * TryTransition prefix writes the next block into the ship's dimension and skips vanilla. Both
 * leave sub-dimension ids below 1,000,000 untouched.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// A transient on a ship deck reads its climate at the rendered hull position: every climate
    /// read in CheckTransition is swapped for the ship-aware one.
    /// </summary>
    [HarmonyPatch(typeof(BlockEntityTransient), "CheckTransition")]
    public static class ShipBeTransientCheckTransitionPatch
    {
        private static readonly MethodInfo ClimateMethod = AccessTools.Method(typeof(IBlockAccessor), "GetClimateAt",
            new[] { typeof(BlockPos), typeof(EnumGetClimateMode), typeof(double) });

        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            foreach (var ci in instructions)
            {
                yield return ci;
                // The original call stays in place, so its result is already on the stack. `this`
                // is pushed after it, and MaybeOverrideClimate takes both and leaves the climate
                // the rest of the method uses.
                if (!ci.Calls(ClimateMethod)) continue;
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ShipBeTransientCheckTransitionPatch), nameof(MaybeOverrideClimate)));
            }
        }

        public static ClimateCondition MaybeOverrideClimate(ClimateCondition vanilla, BlockEntity be)
        {
            // A missing block entity, position or world, or an id below the threshold, keeps the
            // vanilla climate, and a null ship sample also falls back to it. The ship sample
            // always asks for NowValues at the calendar's current day, whatever mode and day the
            // original call passed.
            if (be?.Pos == null || be.Api?.World == null || Dimensions.SubDimensionIdForPos(be.Pos.X, be.Pos.Z) < 1_000_000) return vanilla;
            return MiniDimSampleHelper.GetClimateForBe(be.Api.World, be.Pos, EnumGetClimateMode.NowValues,
                be.Api.World.Calendar.TotalDays, "BlockEntityTransient") ?? vanilla;
        }
    }

    /// <summary>
    /// A transient on a ship deck turns into its next block inside the ship's mini-dimension.
    /// </summary>
    [HarmonyPatch(typeof(BlockEntityTransient), "TryTransition")]
    public static class ShipBeTransientTryTransitionPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(BlockEntityTransient __instance, string toCode)
        {
            var pos = __instance?.Pos;
            if (pos == null || __instance.Api?.World == null) return true;
            int subId = Dimensions.SubDimensionIdForPos(pos.X, pos.Z);
            if (subId < 1_000_000) return true;
            // Returning true runs vanilla TryTransition. That happens when no loaded ship owns the
            // sub-dimension or the code names no block. Only a resolved ship and block reach the
            // false return that skips vanilla.
            if (!BlockPosShipResolver.TryGetShipBySubDimId(__instance.Api.World, subId, out EntityChunkyShip? ship) || ship?.Dimension == null) return true;
            Block block = __instance.Api.World.GetBlock(new AssetLocation(toCode));
            if (block == null) return true;
            ship.Dimension.SetBlock(block.BlockId, pos);
            return false;
        }
    }
}
