/*
 * Harmony patches that change climate readings and meal warmth. A postfix on GetClimateAt blends
 * the current temperature below sea level toward the world-gen temperature at sea level, weighted
 * by depth. A transpiler on BlockMeal.Consume rewrites the upper bound of a float Clamp on the
 * body-temperature duration.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Common;
using Vintagestory.GameContent;

namespace VS_ImmersiveBodyTemperature.Patches
{
    [HarmonyPatch(typeof(BlockAccessorBase), nameof(BlockAccessorBase.GetClimateAt), [
        typeof(BlockPos),
        typeof(EnumGetClimateMode),
        typeof(double)
    ])]
    public static class BlockAccessorClimatePatch
    {
        [HarmonyPostfix]
        public static void Postfix(BlockAccessorBase __instance, IWorldAccessor ___worldAccessor, ref ClimateCondition __result, BlockPos pos, EnumGetClimateMode mode)
        {
            // Only current-value queries are adjusted; the WorldGenValues call below re-enters
            // this postfix and returns here, so it cannot recurse.
            if (mode != EnumGetClimateMode.NowValues)
                return;
            // A null result is left alone, and when BelowSeaLevelIsWarm is set the vanilla value
            // passes through unchanged.
            if (__result == null || ModConfigServer.Instance.BelowSeaLevelIsWarm)
                return;
            int seaLevel = ___worldAccessor.SeaLevel;
            // Positions at or above sea level keep their value.
            if (seaLevel <= pos.Y)
                return;

            BlockPos posSea = pos.Copy();
            posSea.Y = seaLevel;
            // The weight grows by 0.01 per block of depth and caps at 1 from 100 blocks down. For
            // example, sea level 110 and Y 80 give 0.3 of the sea-level temperature and 0.7 of the
            // current one.
            float underWaterVectorWarmth = Math.Min((float)(seaLevel - pos.Y), 100) / 100;
            float underWaterVectorCold = 1f - underWaterVectorWarmth;
            ClimateCondition climateAtSeaLevel = __instance.GetClimateAt(posSea, EnumGetClimateMode.WorldGenValues, 0);
            if (climateAtSeaLevel == null)
                return;
            __result.Temperature = climateAtSeaLevel.Temperature * underWaterVectorWarmth + __result.Temperature * underWaterVectorCold;
        }
    }

    [HarmonyPatch(typeof(BlockMeal), "Consume")]
    public static class BlockMealConsumePatch
    {
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            /*
             * GameMath.Clamp(this.firstParse.DurationBodyTempChange * ((portionsConsumed > 1f) ? 0.5f : 0.25f), 0f, 5f);
             * 
             *  => 5f = 0.5f (or 0f)
             *  Found three such occurances, all are the same, so patch via the first occurance rule
             */
            MethodInfo methodInfoClamp = AccessTools.Method(typeof(GameMath), nameof(GameMath.Clamp), [typeof(float), typeof(float), typeof(float)]);
            var lst = new List<CodeInstruction>(instructions);
            for (int i = 0; i < lst.Count - 1; i++)
            {
                // Matches the constant 5 pushed just before a float Clamp call, which is that
                // call's max argument.
                if (lst[i].opcode == OpCodes.Ldc_R4 && lst[i].operand is float f && f == 5f && lst[i + 1].Calls(methodInfoClamp))
                {
                    // Caps the warmth duration from a meal at 0.5 when enabled and at 0 otherwise.
                    if (ModConfigServer.Instance.ConsumablesAffectBodyTemperature)
                        lst[i].operand = 0.5f;
                    else
                        lst[i].operand = 0f;
                    // Only the first match changes. The option is read when the patch is applied,
                    // not on each meal.
                    break; // once
                }
            }
            return lst;
        }
    }
}
