using System;
using System.Reflection;
using HarmonyLib;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches
{
    // Visual-parity: prefix BlockLiquidContainerBase.splashLiquid(ItemStack, Vec3d)
    // to rewrite the caller's `pos` from mini-dim coords to rendered-hull coords for any
    // pos inside a chunky-ship mini-dim. Rewriting before the body runs makes every
    // consumer of `pos` anchor at the rendered hull:
    //   1) the spill particles
    //   2) the splash sound
    //   3) the farmland probe
    //
    // Universal -- splashLiquid is the single splash entry point for liquid containers
    // (bowl, waterskin, wooden bucket, etc.); patching there covers them all in one site.
    //
    // Pure coord rewrite, no compensation: no inverse translation is applied afterwards.
    [HarmonyPatch]
    internal static class ShipSplashLiquidAnchorPatch
    {
        /// <summary>
        /// Cached reflection handle for the protected api field on CollectibleObject, resolved on
        /// the first mini-dim splash.
        /// </summary>
        private static FieldInfo? apiField;

        [HarmonyTargetMethod]
        internal static MethodBase TargetMethod()
        {
            // The exact (ItemStack, Vec3d) overload is required; the installer checks the same
            // signature before patching, so the throw below only fires if the two drift apart.
            var m = AccessTools.Method(
                typeof(BlockLiquidContainerBase),
                "splashLiquid",
                new[] { typeof(ItemStack), typeof(Vec3d) },
                null);
            if (m == null)
            {
                throw new InvalidOperationException(
                    "[shipwright] M5.8.3-C: could not resolve " +
                    "BlockLiquidContainerBase.splashLiquid(ItemStack, Vec3d). " +
                    "VS internals may have shifted -- check decompiled source " +
                    "for the new signature.");
            }
            return m;
        }

        /// <summary>
        /// Runs BEFORE splashLiquid body. If `pos` lies inside a chunky-ship mini-dim
        /// sub-region, mutates `pos` to core-frame WORLD coords via
        /// <see cref="MiniDimCoords.OffsetToWorld"/> so every consumer of pos
        /// anchors at the rendered hull instead of the invisible offset coord.
        /// Host-sub-dim positions pass through unchanged.
        /// </summary>
        [HarmonyPrefix]
        internal static void Prefix(BlockLiquidContainerBase __instance, ItemStack stack, ref Vec3d pos)
        {
            // Floor rather than a cast keeps negative coordinates in the correct block, e.g. -0.5
            // maps to -1, not 0.
            if (__instance == null || pos == null) return;

            // Resolve sub-dim id from `pos` via the canonical helper.
            var intX = (int)Math.Floor(pos.X);
            var intZ = (int)Math.Floor(pos.Z);
            int subDimId = Dimensions.SubDimensionIdForPos(intX, intZ);

            // Below 1000000 = host; >= 1000000 = mini-dim.
            if (subDimId < 1000000) return;

            // If the field can't be found it stays null and every later call retries the lookup.
            if (apiField == null)
            {
                apiField = AccessTools.Field(typeof(CollectibleObject), "api");
                if (apiField == null) return;
            }
            // Without an api and world the ship cannot be found, and pos is left unchanged.
            if (apiField.GetValue(__instance) is not ICoreAPI api) return;
            var world = api.World;
            if (world == null) return;

            // A sub-dim id with no known ship, or a ship without a dimension, leaves pos
            // unchanged.
            if (!BlockPosShipResolver.TryGetShipBySubDimId(world, subDimId, out var ship)) return;
            if (ship.Dimension == null) return;

            // Rewrite pos to core-frame WORLD coords.
            pos = MiniDimCoords.OffsetToWorld(pos.X, pos.Y, pos.Z, ship.Dimension);
        }
    }
}
