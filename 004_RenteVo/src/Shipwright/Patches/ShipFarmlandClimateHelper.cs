using System;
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
    /// Shared transpiler + helper for redirecting climate / rainmap /
    /// precipitation arguments on Vintagestory's <see cref="BlockEntityFastForwardGrowth"/>
    /// and <see cref="BlockEntitySoilNutrition"/> methods.
    ///
    /// <para>
    /// <b>Why this exists.</b> The vanilla farmland tick family
    /// (<c>BlockEntityFastForwardGrowth.Update</c>,
    /// <c>SendFullUpdateToClient</c>) and the soil-nutrition tick family
    /// (<c>updateMoistureLevel</c> 2-arg + 4-arg,
    /// <c>ShortUpdate</c>, <c>beginIntervalledUpdate</c>) call
    /// <c>IBlockAccessor.GetClimateAt</c>,
    /// <c>IBlockAccessor.GetRainMapHeightAt</c>, or
    /// <c>WeatherSystemBase.GetPrecipitation</c> with the farmland's mini-dim
    /// <c>block.Pos</c>. For a crop standing on a chunky ship's deck, every
    /// one of those queries sees the mini-dim coordinate instead of the
    /// position where the ship is rendered in the world.
    /// </para>
    ///
    /// <para>
    /// <b>Redirect surface.</b>
    /// </para>
    /// <list type="bullet">
    ///   <item>
    ///     Rain-map: the static helper
    ///     <see cref="MaybeOverrideRainMapHeight"/> replaces the vanilla
    ///     rain-map height for ship-dim BEs with a height just above or
    ///     just below the BE, depending on whether the BE is sky-exposed.
    ///   </item>
    ///   <item>
    ///     Climate / precipitation (3 transpiled call sites): each of
    ///     <see cref="MaybeRedirectClimateFresh"/>,
    ///     <see cref="MaybeRedirectClimateRefresh"/>, and
    ///     <see cref="MaybeRedirectPrecipitation"/> converts the mini-dim
    ///     position of a BE on a loaded ship into the rendered dim-0
    ///     position and replays the climate / precipitation call there.
    ///   </item>
    /// </list>
    ///
    /// <para>
    /// <b>Critical: passthrough for non-ship paths.</b> The transpiler
    /// instrumentation runs at call time on every call site, including
    /// overworld farmland. Those invocations receive the unaltered
    /// result. Only ship-dim BEs
    /// (<see cref="Dimensions.SubDimensionIdForPos"/> ≥ 1,000,000)
    /// follow the redirect path.
    /// </para>
    /// </summary>
    internal static class ShipFarmlandClimateHelper
    {
        // ------------------------------------------------------------------
        // Transpiler support: cached MethodInfos and the listing helper that
        // walks vanilla IL and swaps each matching climate / rainmap /
        // precipitation invocation for its override.
        // ------------------------------------------------------------------

        private static MethodInfo rainHeightOffsetGetter;

        /// <summary>
        /// Cached method handles for the lookup sites we hook. If a VS update
        /// drifts the signature, type initialisation throws and the installer
        /// reports the failure.
        /// </summary>
        public static readonly MethodInfo Climate3ArgMethod =
            AccessTools.Method(
                typeof(IBlockAccessor),
                "GetClimateAt",
                new System.Type[]
                {
                    typeof(BlockPos), typeof(EnumGetClimateMode), typeof(double),
                })
            ?? throw new System.InvalidOperationException(
                "[shipwright] M5.9-C: IBlockAccessor.GetClimateAt(BlockPos, EnumGetClimateMode, double) not found -- VS API drift.");

        /// <summary>
        /// Used for the refresh overload that takes a base ClimateCondition; the transpiler tells
        /// it apart from the 3-arg overload by exact signature, so each maps to its own override.
        /// </summary>
        public static readonly MethodInfo Climate4ArgMethod =
            AccessTools.Method(
                typeof(IBlockAccessor),
                "GetClimateAt",
                new System.Type[]
                {
                    typeof(BlockPos), typeof(ClimateCondition), typeof(EnumGetClimateMode), typeof(double),
                })
            ?? throw new System.InvalidOperationException(
                "[shipwright] M5.9-C: IBlockAccessor.GetClimateAt(BlockPos, ClimateCondition, EnumGetClimateMode, double) not found -- VS API drift.");

        /// <summary>
        /// The rain-map call is kept as is; only its int result is post-processed, so this handle
        /// must match the call site exactly or the splice never happens.
        /// </summary>
        public static readonly MethodInfo RainMapMethod =
            AccessTools.Method(
                typeof(IBlockAccessor),
                "GetRainMapHeightAt",
                new System.Type[] { typeof(int), typeof(int) })
            ?? throw new System.InvalidOperationException(
                "[shipwright] M5.9-C: IBlockAccessor.GetRainMapHeightAt(int, int) not found -- VS API drift.");

        /// <summary>
        /// GetPrecipitation is an instance method on WeatherSystemBase, so its override takes the
        /// weather system as its first argument in place of the receiver.
        /// </summary>
        public static readonly MethodInfo PrecipitationMethod =
            AccessTools.Method(
                typeof(WeatherSystemBase),
                "GetPrecipitation",
                new System.Type[]
                {
                    typeof(BlockPos), typeof(double), typeof(ClimateCondition),
                })
            ?? throw new System.InvalidOperationException(
                "[shipwright] M5.9-C: WeatherSystemBase.GetPrecipitation(BlockPos, double, ClimateCondition) not found -- VS API drift.");

        /// <summary>
        /// Cached override handles, resolved once per process.
        /// </summary>
        public static readonly MethodInfo RainMapOverride =
            AccessTools.Method(
                typeof(ShipFarmlandClimateHelper),
                nameof(MaybeOverrideRainMapHeight),
                new System.Type[] { typeof(int), typeof(BlockEntityFastForwardGrowth) })
            ?? throw new System.InvalidOperationException(
                "[shipwright] M5.9-C: MaybeOverrideRainMapHeight not found.");

        /// <summary>
        /// The override's parameter list must be the vanilla call's receiver and arguments in stack
        /// order, followed by the BE. The transpiler pushes the BE last with ldarg.0.
        /// </summary>
        public static readonly MethodInfo ClimateFreshOverride =
            AccessTools.Method(
                typeof(ShipFarmlandClimateHelper),
                nameof(MaybeRedirectClimateFresh),
                new System.Type[] { typeof(IBlockAccessor), typeof(BlockPos), typeof(EnumGetClimateMode), typeof(double), typeof(BlockEntityFastForwardGrowth) })
            ?? throw new System.InvalidOperationException(
                "[shipwright] M5.9-C: MaybeRedirectClimateFresh not found.");

        /// <summary>
        /// Same stack contract as the fresh override, with the base ClimateCondition kept in its
        /// vanilla position between pos and mode.
        /// </summary>
        public static readonly MethodInfo ClimateRefreshOverride =
            AccessTools.Method(
                typeof(ShipFarmlandClimateHelper),
                nameof(MaybeRedirectClimateRefresh),
                new System.Type[] { typeof(IBlockAccessor), typeof(BlockPos), typeof(ClimateCondition), typeof(EnumGetClimateMode), typeof(double), typeof(BlockEntityFastForwardGrowth) })
            ?? throw new System.InvalidOperationException(
                "[shipwright] M5.9-C: MaybeRedirectClimateRefresh not found.");

        /// <summary>
        /// Returns float to match GetPrecipitation, so the value left on the stack has the type the
        /// vanilla IL expects.
        /// </summary>
        public static readonly MethodInfo PrecipitationOverride =
            AccessTools.Method(
                typeof(ShipFarmlandClimateHelper),
                nameof(MaybeRedirectPrecipitation),
                new System.Type[] { typeof(WeatherSystemBase), typeof(BlockPos), typeof(double), typeof(ClimateCondition), typeof(BlockEntityFastForwardGrowth) })
            ?? throw new System.InvalidOperationException(
                "[shipwright] M5.9-C: MaybeRedirectPrecipitation not found.");

        /// <summary>
        /// Walks <paramref name="instructions"/>. A call to
        /// <c>GetRainMapHeightAt</c> is kept and followed by
        /// <see cref="OpCodes.Ldarg_0"/> + a call to
        /// <see cref="MaybeOverrideRainMapHeight"/>, which consumes the
        /// vanilla height and pushes the replacement. A call to one of the
        /// climate / precipitation methods is replaced by
        /// <see cref="OpCodes.Ldarg_0"/> + a call to the matching static
        /// override, which takes the original instance and arguments plus
        /// the BE and returns the value in place of the vanilla call.
        /// </summary>
        public static IEnumerable<CodeInstruction> Transpile(
            IEnumerable<CodeInstruction> instructions)
        {
            // Every matching call site in the method is rewritten, not just the first one, so all
            // lookups in a tick see the same redirected position.
            foreach (var ci in instructions)
            {
                if (ci.Calls(RainMapMethod))
                {
                    // The vanilla call still runs and leaves its int height on the stack. The
                    // override then takes that height and the BE and returns the replacement.
                    yield return ci;
                    // ldarg.0 is the patched instance. It only matches the override's
                    // BlockEntityFastForwardGrowth parameter when the patched method belongs to
                    // that class.
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, RainMapOverride);
                    continue;
                }
                // These calls are removed rather than kept. Their receiver and arguments are
                // already on the stack and become the override's leading parameters.
                if (ci.Calls(Climate3ArgMethod) || ci.Calls(Climate4ArgMethod) || ci.Calls(PrecipitationMethod))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    // Climate3Arg and Climate4Arg are distinct MethodInfos, so the 3-arg test only
                    // matches the 3-arg overload; anything else that reaches here is
                    // precipitation.
                    MethodInfo target = ci.Calls(Climate3ArgMethod) ? ClimateFreshOverride
                        : (ci.Calls(Climate4ArgMethod) ? ClimateRefreshOverride : PrecipitationOverride);
                    yield return new CodeInstruction(OpCodes.Call, target);
                    continue;
                }

                yield return ci;
            }
        }

        // ------------------------------------------------------------------
        // Static overrides — called by the transpiled vanilla methods.
        // Only ship-dim BEs on a loaded ship get the redirect; all other
        // invocations fall through to the unchanged vanilla call.
        //
        // The mini-dim BE's pos is translated back to RENDERED (dim-0)
        // coords via the ship's Dimension and MiniDimCoords.OffsetToWorld
        // so the climate lookups use the world position the visual
        // presentation uses.
        // ------------------------------------------------------------------

        /// <summary>
        /// Rain-map override. For ship-dim BEs returns a height just below
        /// the BE (pos.Y + RainHeightOffset - 1) when it is sky-exposed and
        /// just above it (pos.Y + RainHeightOffset + 1) otherwise; all other
        /// positions keep the original vanilla rain-map result.
        /// </summary>
        public static int MaybeOverrideRainMapHeight(
            int vanillaY,
            BlockEntityFastForwardGrowth be)
        {
            // A null BE or position keeps the vanilla height, so the transpiled method behaves as
            // it did before the patch.
            var pos = be?.Pos;
            if (pos == null) return vanillaY;
            int subDimId = Dimensions.SubDimensionIdForPos(pos.X, pos.Z);
            // Sub-dimension ids below 1,000,000 are ordinary world positions and always pass
            // through unchanged.
            if (subDimId < 1000000) return vanillaY;

            var api = be.Api;
            var world = api?.World;
            // With no world to test sky exposure, this falls back to the sheltered answer, a
            // height one above the BE.
            if (world == null) return pos.Y + GetRainHeightOffset(be) + 1;

            // The exposure result is stored in inHull, but it is read as "exposed": true returns
            // the lower height.
            bool inHull = MiniDimSampleHelper.IsBeSkyExposed(world, pos, "");
            int rainHeightOffset = GetRainHeightOffset(be);
            // Example: pos.Y 100 with an offset of 0 gives 101 when not exposed (rain map above
            // the BE) and 99 when exposed (rain map below the BE).
            if (!inHull) return pos.Y + rainHeightOffset + 1;
            return pos.Y + rainHeightOffset - 1;
        }

        /// <summary>
        /// Climate-fresh override. Returns the rendered-coord climate when
        /// the mini-dim BE sits on a loaded ship; otherwise returns the
        /// unaltered vanilla climate at the original position.
        /// </summary>
        public static ClimateCondition MaybeRedirectClimateFresh(
            IBlockAccessor self,
            BlockPos pos,
            EnumGetClimateMode mode,
            double totalDays,
            BlockEntityFastForwardGrowth be)
        {
            // If self is null this returns null rather than throwing, which matches what the
            // vanilla call site would get for a null climate.
            if (self == null || pos == null) return self?.GetClimateAt(pos, mode, totalDays);
            // When there is no resolvable ship, the original mini-dim position is queried, exactly
            // as the vanilla call would do.
            if (!TryGetRenderedDim0Pos(be, pos, out var render))
                return self.GetClimateAt(pos, mode, totalDays);
            return self.GetClimateAt(render, mode, totalDays);
        }

        /// <summary>
        /// Climate-refresh override. Same redirect logic as
        /// <see cref="MaybeRedirectClimateFresh"/>, passing the base
        /// climate through unchanged.
        /// </summary>
        public static ClimateCondition MaybeRedirectClimateRefresh(
            IBlockAccessor self,
            BlockPos pos,
            ClimateCondition baseClimate,
            EnumGetClimateMode mode,
            double totalDays,
            BlockEntityFastForwardGrowth be)
        {
            // The base climate is passed on unchanged. Only the position used for the lookup
            // changes.
            if (self == null || pos == null) return self?.GetClimateAt(pos, baseClimate, mode, totalDays);
            if (!TryGetRenderedDim0Pos(be, pos, out var render))
                return self.GetClimateAt(pos, baseClimate, mode, totalDays);
            return self.GetClimateAt(render, baseClimate, mode, totalDays);
        }

        /// <summary>
        /// Precipitation override. Same redirect logic as
        /// <see cref="MaybeRedirectClimateFresh"/>: if the BE sits on a
        /// loaded ship, replay
        /// <see cref="WeatherSystemBase.GetPrecipitation"/> at the rendered
        /// coords.
        /// </summary>
        public static float MaybeRedirectPrecipitation(
            WeatherSystemBase self,
            BlockPos pos,
            double totalDays,
            ClimateCondition baseClimate,
            BlockEntityFastForwardGrowth be)
        {
            // If self is null this yields 0f, since a float result cannot be null.
            if (self == null || pos == null) return self?.GetPrecipitation(pos, totalDays, baseClimate) ?? 0f;
            if (!TryGetRenderedDim0Pos(be, pos, out var render))
                return self.GetPrecipitation(pos, totalDays, baseClimate);
            return self.GetPrecipitation(render, totalDays, baseClimate);
        }

        /// <summary>
        /// Converts the BE's mini-dim chunk-space position into the
        /// dim-0 (rendered, world-space) position the visual presentation
        /// uses. Returns false for non-ship positions and for ships that
        /// cannot be resolved, in which case callers fall through to
        /// the unaltered vanilla call.
        /// </summary>
        private static bool TryGetRenderedDim0Pos(
            BlockEntityFastForwardGrowth be,
            BlockPos pos,
            out BlockPos renderedDim0Pos)
        {
            // The out value defaults to the input position, so a false return still leaves a
            // usable position.
            renderedDim0Pos = pos;
            if (be == null || pos == null) return false;

            int subDimId = Dimensions.SubDimensionIdForPos(pos.X, pos.Z);
            // Only sub-dimension positions can belong to a ship; anything lower is left unchanged.
            if (subDimId < 1000000) return false;

            var world = be.Api?.World;
            if (world == null) return false;

            // Without a ship Dimension there is no world pose to translate through, so the vanilla
            // path is used.
            if (!BlockPosShipResolver.TryGetShipBySubDimId(world, subDimId, out var ship) || ship?.Dimension == null)
                return false;

            // InternalY is passed instead of Y because OffsetToWorld needs the raw stored Y of the
            // mini-dim position.
            var rendered = MiniDimCoords.OffsetToWorld(pos.X, pos.InternalY, pos.Z, ship.Dimension);

            // Flooring, rather than truncating, keeps negative world coordinates on the correct
            // block. For example, -0.5 becomes -1, not 0.
            renderedDim0Pos = new BlockPos(
                (int)System.Math.Floor(rendered.X),
                (int)System.Math.Floor(rendered.Y),
                (int)System.Math.Floor(rendered.Z),
                0);
            // The result is placed in dimension 0, the ordinary world, so climate lookups run
            // there and not in the sub-dimension.
            return true;
        }

        /// <summary>Reads RainHeightOffset via a cached reflected property getter.</summary>
        private static int GetRainHeightOffset(BlockEntityFastForwardGrowth be)
        {
            // If the getter can't be found or throws, the offset is 0, so the rain height becomes
            // simply pos.Y ± 1.
            if (be == null) return 0;
            // The lookup is done lazily and cached. A failed lookup stays null and is retried on
            // each call.
            if (rainHeightOffsetGetter == null)
                rainHeightOffsetGetter = AccessTools.PropertyGetter(typeof(BlockEntityFastForwardGrowth), "RainHeightOffset");
            if (rainHeightOffsetGetter == null) return 0;
            try { return (int)rainHeightOffsetGetter.Invoke(be, null); } catch { return 0; }
        }
    }
}
