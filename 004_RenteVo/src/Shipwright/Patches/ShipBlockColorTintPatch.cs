using System;
using System.Linq;
using HarmonyLib;
using RenteVo.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using RenteVo.Shipwright.Util;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Block.GetRandomColor and Block.GetColor mini-dim colormap anchor rewrite.
    ///
    /// Symptom: leaf blocks placed on a chunky-ship deck do not display their
    /// color properly and keep changing tint. The colormap is sampled at the
    /// block's raw mini-dim XZ, which lies in the offset band far from the
    /// rendered hull, so the tint does not match the ship's actual location.
    ///
    /// Both prefixes translate the sample position into the rendered hull's
    /// world position via MiniDimCoords.OffsetToWorld and call
    /// ApplyColorMapOnRgba there.
    ///
    /// Override semantics: once a mini-dim block is resolved, the original
    /// method is never run, because it would read the colormap at the raw
    /// mini-dim BlockPos. Fall-through is for vanilla blocks only.
    /// </summary>
    [HarmonyPatch]
    public static class ShipBlockColorTintPatches
    {
        /// <summary>
        /// GetRandomColor override. Per-vertex random-color path.
        ///
        /// Returns the colormap-tinted RGBA at the rendered hull world position
        /// instead of at the raw mini-dim pos.X / pos.Z.
        /// </summary>
        [HarmonyPatch(typeof(Block), "GetRandomColor", new Type[]
        {
            typeof(ICoreClientAPI),
            typeof(BlockPos),
            typeof(BlockFacing),
            typeof(int)
        })]
        [HarmonyPrefix]
        public static bool Prefix_GetRandomColor(
            Block __instance,
            ICoreClientAPI capi,
            BlockPos pos,
            BlockFacing facing,
            int rndIndex,
            ref int __result)
        {
            // Returning true runs vanilla for untinted blocks, ordinary positions and unresolved
            // ships.
            if (!TryResolveRewriteTarget(__instance, capi, pos, out IMiniDimension? dim)) return true;

            // A result of 0 is returned instead of running vanilla, because vanilla would sample
            // the colormap at the raw offset position.
            if (__instance.Textures is null || __instance.Textures.Count == 0)
            {
                __result = 0;
                return false;
            }

            CompositeTexture? tex = null;
            if (__instance.ParticlesTextureCode is not null)
            {
                // When a particle texture code is set, only that key is tried. A miss leaves tex
                // null and yields 0, with no fallback to the first texture.
                __instance.Textures.TryGetValue(__instance.ParticlesTextureCode, out tex);
            }
            else if (facing is null || !__instance.Textures.TryGetValue(facing.Code, out tex))
            {
                // This falls back to the first texture when the facing is null or has no texture
                // of its own. That is safe because Count > 0 was checked above.
                tex = __instance.Textures.First().Value;
            }

            if (tex?.Baked is null)
            {
                __result = 0;
                return false;
            }

            int col = capi.BlockTextureAtlas.GetRandomColor(tex.Baked.TextureSubId, rndIndex);

            // pos.InternalY (NOT pos.Y) is handed to
            // OffsetToWorld, which maps the mini-dim coordinates to the
            // rendered hull's world position.
            Vec3d translated = MiniDimCoords.OffsetToWorld(
                pos.X + 0.5, pos.InternalY + 0.5, pos.Z + 0.5, dim!);
            // The trailing true is the flag passed on the random-color path. GetColor passes false
            // for the same call.
            __result = capi.World.ApplyColorMapOnRgba(
                __instance.ClimateColorMapResolved,
                __instance.SeasonColorMapResolved,
                col,
                (int)translated.X, (int)translated.Y, (int)translated.Z,
                true);
            return false;
        }

        /// <summary>
        /// GetColor override. Base color path.
        /// Same anchor translation as GetRandomColor above.
        /// </summary>
        [HarmonyPatch(typeof(Block), "GetColor", new Type[]
        {
            typeof(ICoreClientAPI),
            typeof(BlockPos)
        })]
        [HarmonyPrefix]
        public static bool Prefix_GetColor(
            Block __instance,
            ICoreClientAPI capi,
            BlockPos pos,
            ref int __result)
        {
            if (!TryResolveRewriteTarget(__instance, capi, pos, out IMiniDimension? dim)) return true;

            // The untinted base color is taken at the raw pos. Only the colormap sample point is
            // translated.
            int col = __instance.GetColorWithoutTint(capi, pos);

            // pos.InternalY (see Prefix_GetRandomColor above).
            Vec3d translated = MiniDimCoords.OffsetToWorld(
                pos.X + 0.5, pos.InternalY + 0.5, pos.Z + 0.5, dim!);
            __result = capi.World.ApplyColorMapOnRgba(
                __instance.ClimateColorMapResolved,
                __instance.SeasonColorMapResolved,
                col,
                (int)translated.X, (int)translated.Y, (int)translated.Z,
                false);
            return false;
        }

        /// <summary>Hot-path single-entry rewrite gate. Inlined small.</summary>
        private static bool TryResolveRewriteTarget(
            Block block,
            ICoreClientAPI capi,
            BlockPos pos,
            out IMiniDimension? dim)
        {
            // This is the chunk-mesh-rebuild hot path -- it runs for
            // every block being re-tessellated (placement, edit, chunk reload).
            // A fault here would propagate up through the vanilla mesher.
            // A tint lookup failure is cosmetic: fail soft to the vanilla tint read.
            try
            {
                // The helper returns false both when there is no ship and when it faults. Either
                // way the caller falls back to vanilla.
                return TryResolveRewriteTargetCore(block, capi, pos, out dim);
            }
            catch (Exception ex)
            {
                dim = null;
                Diag_SuppressedResolveExceptions++;
                switch (ResolveFaultBudget.Next())
                {
                    case LogVerdict.Emit:
                        capi?.Logger?.Warning(
                            "[RenteVo] Ship block-tint resolve suppressed an exception " +
                            "(cosmetic only -- this block falls back to vanilla tinting). " +
                            "Suppressed so far this session: {0}. Exception: {1}",
                            Diag_SuppressedResolveExceptions,
                            ex);
                        break;
                    case LogVerdict.Announce:
                        capi?.Logger?.Warning(
                            "[RenteVo] Ship block-tint resolve: further " +
                            "suppressed-exception warnings withheld for this session (log " +
                            "budget reached). Running total stays in Diag_SuppressedResolveExceptions.");
                        break;
                }
                return false;
            }
        }

        /// <summary>
        /// Count of exceptions the rewrite gate has swallowed and failed soft
        /// on (non-zero only after a fault).
        /// </summary>
        public static long Diag_SuppressedResolveExceptions;

        /// <summary>
        /// Warning budget for the suppressed-exception diagnostic. The throw repeats on every chunk rebuild, so an unbounded warning would spam the log.
        /// </summary>
        private static readonly LogBudget ResolveFaultBudget = new LogBudget(4, 60000L);

        /// <summary>True if the call is a translated mini-dim block-tint resolve.</summary>
        private static bool TryResolveRewriteTargetCore(
            Block block,
            ICoreClientAPI capi,
            BlockPos pos,
            out IMiniDimension? dim)
        {
            dim = null;
            if (block is null || capi is null || pos is null) return false;

            // Blocks without colormaps need no rewrite. Skip the lookup entirely
            // in that common case. Either map set non-null means this block is
            // tinted and we should consider rewriting.
            if (block.ClimateColorMapResolved is null
                && block.SeasonColorMapResolved is null) return false;

            // Cheap XZ probe before any expensive lookup.
            if (Dimensions.SubDimensionIdForPos(pos.X, pos.Z) < 1000000) return false;

            if (!BlockPosShipResolver.TryGetShipForOffsetPos(capi.World, pos, out EntityChunkyShip? ship)) return false;

            dim = ship!.Dimension;
            // If a ship is registered but has no dimension, the result is false and vanilla runs.
            return dim is not null;
        }
    }

    /// <summary>
    /// Install / uninstall managing the GetRandomColor and GetColor mini-dim
    /// colormap anchor rewrite. Client-side only.
    /// </summary>
    public static class ShipBlockColorTintPatchInstaller
    {
        private const string HarmonyId = "rentevo.shipwright.blockcolortint";

        private static HarmonyLib.Harmony? harmony;

        public static void Install(ICoreClientAPI capi)
        {
            if (harmony is not null) return;

            try
            {
                harmony = new HarmonyLib.Harmony(HarmonyId);
                harmony.CreateClassProcessor(typeof(ShipBlockColorTintPatches)).Patch();

                capi.Logger.Notification(
                    "[shipwright] Block color tint anchor rewrite installed " +
                    "(M5.8.3 Sub-shard D): leaves / grass / vines on a chunky-ship " +
                    "deck now tint by the ship's actual world biome, not the " +
                    "+8 km offset coord.");
            }
            catch (Exception ex)
            {
                capi.Logger.Error(
                    "[shipwright] Block color tint anchor patch failed to install: {0}\n" +
                    "Mini-dim leaves / grass / vines will continue to render with the " +
                    "wrong-region tint. Other Shipwright features unaffected.\n{1}",
                    ex.Message,
                    ex.StackTrace);
                harmony = null;
            }
        }

        public static void Uninstall()
        {
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
