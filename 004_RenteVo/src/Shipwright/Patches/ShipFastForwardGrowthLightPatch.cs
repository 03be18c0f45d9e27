using System;
using System.Collections.Generic;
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
    /// Redirects
    /// <c>BlockEntityFastForwardGrowth.Update</c>'s sunlight query for BEs
    /// on a chunky ship so it is answered by the ship's own Dimension
    /// accessor instead of the world accessor.
    ///
    /// <para>
    /// <b>The fix.</b> The transpiler keeps vanilla's first
    /// <c>IBlockAccessor.GetLightLevel(BlockPos, EnumLightLevelType)</c>
    /// call and splices <c>ldarg.0</c> + a call to
    /// <see cref="MaybeOverrideLightLevel"/> right after it. The override
    /// receives the vanilla light value and the BE; for BEs in a loaded
    /// ship sub-dimension it re-queries the sunlight at
    /// <c>(Pos.X, Pos.Y + 1 + 32768, Pos.Z)</c> through
    /// <c>ship.Dimension</c> and returns that value instead.
    /// </para>
    /// <para>
    /// <b>Mini-dim detection.</b> Only mini-dim Pos values (per
    /// <see cref="Dimensions.SubDimensionIdForPos"/> returning ≥ 1,000,000)
    /// are redirected, and only when
    /// <see cref="BlockPosShipResolver.TryGetShipBySubDimId"/> resolves a
    /// ship with a Dimension. All other queries keep the vanilla value.
    /// </para>
    /// <para>
    /// Installed by <see cref="ShipFarmlandTickFixPatchInstaller.Install"/>,
    /// which catches failures so the rest of Shipwright keeps its hooks.
    /// </para>
    /// </summary>
    [HarmonyPatch(typeof(BlockEntityFastForwardGrowth), "Update")]
    public static class ShipFastForwardGrowthLightPatch
    {
        /// <summary>
        /// Resolved at type initialisation from
        /// <see cref="IBlockAccessor.GetLightLevel(BlockPos, EnumLightLevelType)"/>.
        /// Throws if VS drifts; the parent installer wraps Install in
        /// fail-soft so the rest of the mod keeps working.
        /// </summary>
        private static readonly System.Reflection.MethodInfo LightLevelMethod =
            AccessTools.Method(
                typeof(IBlockAccessor),
                "GetLightLevel",
                new System.Type[] { typeof(BlockPos), typeof(EnumLightLevelType) })
            ?? throw new System.InvalidOperationException(
                "[shipwright] M5.9-H: IBlockAccessor.GetLightLevel(BlockPos, EnumLightLevelType) not found -- VS API drift.");

        /// <summary>
        /// Resolved at type initialisation; throws if the helper is missing.
        /// </summary>
        private static readonly System.Reflection.MethodInfo OverrideMethod =
            AccessTools.Method(
                typeof(ShipFastForwardGrowthLightPatch),
                nameof(MaybeOverrideLightLevel),
                new System.Type[] { typeof(int), typeof(BlockEntity) })
            ?? throw new System.InvalidOperationException(
                "[shipwright] M5.9-H: MaybeOverrideLightLevel not found -- transpiler splice impossible.");

        /// <summary>
        /// Emits vanilla's <c>Update</c> IL unchanged EXCEPT that right
        /// after the first <c>GetLightLevel</c> call it splices in:
        ///   <code>
        ///   ldarg.0                                           // BE
        ///   call MaybeOverrideLightLevel(vanillaLight, BE)    // returns int light
        ///   </code>
        /// The returned light replaces the vanilla result on the stack.
        /// </summary>
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            // Only the first GetLightLevel call is wrapped; any later sunlight queries in Update
            // keep their vanilla value.
            bool spliced = false;
            foreach (var ci in instructions)
            {
                // The vanilla call is kept. The override consumes its int result and returns the
                // value used in its place.
                yield return ci;
                if (!spliced && ci.Calls(LightLevelMethod))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, OverrideMethod);
                    spliced = true;
                }
            }
        }

        /// <summary>
        /// Returns the sunlight read from the host ship's Dimension for
        /// BEs in mini-dim positions on a loaded ship; falls through to
        /// <paramref name="vanillaLight"/> for all other invocations
        /// (overworld BEs, mini-dim BEs whose host ship isn't resolved, etc.).
        /// </summary>
        public static int MaybeOverrideLightLevel(int vanillaLight, BlockEntity be)
        {
            // This counts every consultation, including calls for overworld BEs that pass straight
            // through.
            DiagOverrideFires++;
            if (be == null) return vanillaLight;
            var pos = be.Pos;
            if (pos == null) return vanillaLight;
            int subDimId = Dimensions.SubDimensionIdForPos(pos.X, pos.Z);
            if (subDimId < 1000000) return vanillaLight;

            var world = be.Api?.World;
            if (world == null) return vanillaLight;
            if (!BlockPosShipResolver.TryGetShipBySubDimId(world, subDimId, out var ship) || ship?.Dimension == null)
                return vanillaLight;

            int x = pos.X;
            int upY = pos.Y + 1; // mirrors the BE tick's BlockPos.Up
            int z = pos.Z;
            // Example: pos.Y 64 gives upY 65 and bumpedY 32833. The 32768 added here matches what
            // ship.Dimension's own accessor expects for Y.
            int bumpedY = upY + 32768;
            int light = ship.Dimension.GetLightLevel(x, bumpedY, z, EnumLightLevelType.OnlySunLight);
            // This counts only the times the ship's value differs from vanilla, which shows when
            // the redirect changes anything.
            if (light != vanillaLight) DiagOverrideFlipped++;
            return light;
        }

        /// <summary>Counter incremented each time the override is consulted.</summary>
        public static long DiagOverrideFires;

        /// <summary>
        /// Counter incremented each time the override returned a light
        /// value different from the vanilla one.
        /// </summary>
        public static long DiagOverrideFlipped;
    }
}
