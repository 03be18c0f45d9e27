using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Redirects farmland soil-moisture / climate queries on the
    /// 4 internal climate-query methods of
    /// <see cref="BlockEntitySoilNutrition"/>. Without the transpile,
    /// crops on a chunky ship deck read moisture and climate data at the
    /// mini-dim Pos instead of the rendered world position.
    ///
    /// <para>Hooked methods:</para>
    /// <list type="bullet">
    ///   <item><c>updateMoistureLevel(double, float)</c> — 2-arg overload.</item>
    ///   <item><c>updateMoistureLevel(double, float, bool, ClimateCondition)</c>
    ///         — 4-arg overload.</item>
    ///   <item><c>ShortUpdate</c>.</item>
    ///   <item><c>beginIntervalledUpdate</c>.</item>
    /// </list>
    ///
    /// <para>The transpiled climate / rainmap / precipitation arguments
    /// are <strong>passed through unchanged</strong> for non-ship callers.
    /// Only BEs on a loaded ship sub-dimension are redirected; see
    /// <see cref="ShipFarmlandClimateHelper.MaybeRedirectClimateFresh"/>.</para>
    /// </summary>
    [HarmonyPatch]
    public static class ShipFarmlandSoilNutritionUpdateMoistureLevel2ArgPatch
    {
        /// <summary>Resolved at patch time; throws if the overload is missing.</summary>
        [HarmonyTargetMethod]
        internal static MethodBase TargetMethod()
        {
            // An exact parameter list is needed because two updateMoistureLevel overloads exist;
            // looking it up by name alone would be ambiguous.
            var m = AccessTools.Method(
                typeof(BlockEntitySoilNutrition),
                "updateMoistureLevel",
                new System.Type[] { typeof(double), typeof(float) });
            if (m == null)
            {
                // Throwing here makes the whole installer's try block fail, so none of the six
                // farmland patches are left partly applied.
                throw new System.InvalidOperationException(
                    "[shipwright] M5.9-C: BlockEntitySoilNutrition.updateMoistureLevel(double, float) not found -- VS internals shifted.");
            }
            return m;
        }

        /// <summary>
        /// The shared transpiler pushes ldarg.0 as the BE argument. In this class that is a
        /// BlockEntitySoilNutrition, not a BlockEntityFastForwardGrowth.
        /// </summary>
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
            => ShipFarmlandClimateHelper.Transpile(instructions);
    }

    /// <summary>
    /// <c>updateMoistureLevel(double, float, bool, ClimateCondition)</c>.
    /// See <see cref="ShipFarmlandSoilNutritionUpdateMoistureLevel2ArgPatch"/>.
    /// </summary>
    [HarmonyPatch]
    public static class ShipFarmlandSoilNutritionUpdateMoistureLevel4ArgPatch
    {
        /// <summary>Resolved at patch time; throws if the overload is missing.</summary>
        [HarmonyTargetMethod]
        internal static MethodBase TargetMethod()
        {
            // The 4-arg overload is matched by its full signature for the same reason as the 2-arg
            // overload.
            var m = AccessTools.Method(
                typeof(BlockEntitySoilNutrition),
                "updateMoistureLevel",
                new System.Type[]
                {
                    typeof(double), typeof(float),
                    typeof(bool), typeof(ClimateCondition),
                });
            if (m == null)
            {
                throw new System.InvalidOperationException(
                    "[shipwright] M5.9-C: BlockEntitySoilNutrition.updateMoistureLevel(double, float, bool, ClimateCondition) not found -- VS internals shifted.");
            }
            return m;
        }

        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
            => ShipFarmlandClimateHelper.Transpile(instructions);
    }

    /// <summary>
    /// <c>ShortUpdate</c> transpile (resolved by name).
    /// </summary>
    [HarmonyPatch(typeof(BlockEntitySoilNutrition), "ShortUpdate")]
    public static class ShipFarmlandSoilNutritionShortUpdatePatch
    {
        /// <summary>
        /// Resolving by name assumes ShortUpdate has a single overload.
        /// </summary>
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
            => ShipFarmlandClimateHelper.Transpile(instructions);
    }

    /// <summary>
    /// <c>beginIntervalledUpdate</c> transpile (resolved by name).
    /// </summary>
    [HarmonyPatch(typeof(BlockEntitySoilNutrition), "beginIntervalledUpdate")]
    public static class ShipFarmlandSoilNutritionBeginIntervalledUpdatePatch
    {
        /// <summary>
        /// Resolving by name assumes beginIntervalledUpdate has a single overload.
        /// </summary>
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
            => ShipFarmlandClimateHelper.Transpile(instructions);
    }
}
