/*
 * Installs and removes the Harmony patch defined by WeatherDataReaderGetWindSpeedPrefix, from
 * either the client or the server entry point. Both Install overloads funnel into one routine that
 * only differs in which logger reports the outcome, and a single static Harmony instance records
 * whether the patch is live.
 */
using System;
using HarmonyLib;
using RenteVo.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Installs the WeatherDataReader.GetWindSpeed mini-dim position
    /// prefix. Install in both client and server entrypoints.
    /// </summary>
    public static class ShipWindmillWindReadPatchInstaller
    {
        private const string HarmonyId = "rentevo.shipwright.windmillwindread.m5_16_v";
        private static Harmony? harmony;

        public static void Install(ICoreClientAPI capi)
        {
            InstallInternal(capi.Logger);
        }

        public static void Install(ICoreServerAPI sapi)
        {
            InstallInternal(sapi.Logger);
        }

        private static void InstallInternal(ILogger logger)
        {
            // The static field is shared by both sides, so when client and server run in one
            // process the second Install returns here; Harmony patches are process-wide anyway.
            if (harmony != null) return;

            try
            {
                harmony = new Harmony(HarmonyId);
                harmony.CreateClassProcessor(typeof(WeatherDataReaderGetWindSpeedPrefix)).Patch();
                logger.Notification(
                    "[shipwright] M5.16-V windmill wind read patch installed: " +
                    "WeatherDataReader.GetWindSpeed now resolves mini-dim " +
                    "windmill positions to the ship's CurrentPos before " +
                    "sampling the wind grid. Windmills on chunky-ship decks " +
                    "will now register wind matching the ship's world location.");
            }
            catch (Exception ex)
            {
                logger.Error(
                    "[shipwright] M5.16-V install failed: {0}\n{1}",
                    ex.Message, ex.StackTrace);
                // Resetting to null lets a later Install retry and keeps Uninstall a no-op.
                harmony = null;
            }
        }

        public static void Uninstall()
        {
            if (harmony == null) return;
            // Only patches registered under HarmonyId are removed; errors are swallowed and state
            // is still reset.
            try { harmony.UnpatchAll(HarmonyId); }
            catch (Exception) { }
            harmony = null;
        }
    }
}
