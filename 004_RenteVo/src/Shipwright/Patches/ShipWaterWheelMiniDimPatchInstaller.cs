using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Installs Harmony patch for BEBehaviorMPWaterWheel.CheckWater to:
    /// 1. Sample water at world-frame position instead of mini-dim-local position
    /// 2. Bypass blockedBy self-disable check for ship-mounted wheels
    /// 3. Add synthetic flow velocity contribution from ship movement
    /// </summary>
    public static class ShipWaterWheelMiniDimPatchInstaller
    {
        /// <summary>
        /// The Harmony ID scopes UnpatchAll, so uninstalling removes only the patches installed
        /// under this ID.
        /// </summary>
        private const string HarmonyId = "rentevo.shipwright.waterwheel.m5_20";
        private static Harmony? harmony;

        /// <summary>
        /// Install the waterwheel patch on server-side (BE behaviors are server-authoritative).
        /// </summary>
        public static void Install(ICoreServerAPI sapi)
        {
            // A non-null instance means the patch is already applied; a second call would patch
            // CheckWater twice.
            if (harmony != null) return; // Already installed

            try
            {
                harmony = new Harmony(HarmonyId);
                harmony.CreateClassProcessor(typeof(ShipWaterWheelCheckWaterPrefix)).Patch();

                sapi.Logger.Notification(
                    "[shipwright] M5.20 waterwheel mini-dim patch installed: " +
                    "BEBehaviorMPWaterWheel.CheckWater now samples world-frame water " +
                    "at the wheel's rendered hull position, bypasses the vanilla blockedBy " +
                    "self-disable, and adds a ship-velocity synthetic flow contribution. " +
                    "Probe with /ra ship probe-waterwheel.");
            }
            catch (Exception ex)
            {
                sapi.Logger.Error(
                    "[shipwright] M5.20 waterwheel patch failed to install: {0}\n" +
                    "Waterwheels on chunky-ship decks will continue to produce zero torque. " +
                    "Other Shipwright features unaffected.\n{1}",
                    ex.Message, ex.StackTrace);
                // Leave harmony null so Uninstall is a no-op
                harmony = null;
            }
        }

        /// <summary>
        /// Uninstall the waterwheel patch (called on mod disable or reload).
        /// </summary>
        public static void Uninstall()
        {
            if (harmony == null) return;

            try
            {
                // Unpatching by ID leaves patches from other Harmony IDs on the same methods in
                // place.
                harmony.UnpatchAll(HarmonyId);
            }
            catch (Exception)
            {
                // Silently ignore uninstall failures (can happen on hot-reload)
            }
            // Reset even when unpatching threw, so a later Install starts fresh and the prefix's
            // diagnostics start from zero.
            harmony = null;
            ShipWaterWheelCheckWaterPrefix.ResetDiagnostics();
        }
    }
}
