using System;
using HarmonyLib;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Installs the Harmony patch under its own Harmony instance.
    ///
    /// Single-patch surface: BlockLiquidContainerBase.splashLiquid -- the universal
    /// splash entry point for liquid containers. One patch covers bowl, waterskin,
    /// wooden bucket, etc.
    /// </summary>
    public static class ShipFullPositionConsumerPatchInstaller
    {
        private const string HarmonyId = "rentevo.shipwright.fullpositionconsumer";
        private static Harmony? harmony;

        /// <summary>
        /// Idempotent; a failed install clears the field so it can be retried.
        /// </summary>
        public static void Install(ICoreServerAPI sapi)
        {
            if (harmony != null) return;

            try
            {
                // The Harmony instance is created even when the target is absent, so Uninstall
                // still runs against this id.
                harmony = new Harmony(HarmonyId);
                // VS 1.22.4+ removed BlockLiquidContainerBase.splashLiquid; resolving the
                // patch target would then throw. The prefix is splash-effect polish, not
                // load-bearing -- gate on the method's presence.
                if (AccessTools.Method(
                        typeof(BlockLiquidContainerBase), "splashLiquid",
                        new[] { typeof(ItemStack), typeof(Vintagestory.API.MathTools.Vec3d) }, null) != null)
                {
                    // Patching the class resolves TargetMethod, which throws if the method is
                    // missing; the presence check above keeps that from happening.
                    harmony.CreateClassProcessor(typeof(ShipSplashLiquidAnchorPatch)).Patch();
                    sapi.Logger.Notification(
                        "[shipwright] FullPosition consumer rewrite installed " +
                        "(<=1.22.3): mini-dim splashLiquid anchors particles + sound + " +
                        "farmland-probe at the rendered hull pose.");
                }
                else
                {
                    sapi.Logger.Notification(
                        "[shipwright] FullPosition consumer patch skipped for VS 1.22.4+ " +
                        "(upstream removed BlockLiquidContainerBase.splashLiquid).");
                }
            }
            catch (Exception ex)
            {
                sapi.Logger.Error(
                    "[shipwright] FullPosition consumer patch failed to install: {0}\n" +
                    "Mini-dim barrel-spill effects will continue to fire at the " +
                    "offset coord (invisible / inaudible). Other Shipwright " +
                    "features unaffected.\n{1}",
                    ex.Message, ex.StackTrace);
                harmony = null;
            }
        }

        public static void Uninstall()
        {
            // Safe to call when never installed, but unlike the firepit installer an unpatch error
            // is not caught here.
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
