using System;
using HarmonyLib;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Installer for the 6 farmland climate / moisture /
    /// rainmap / precipitation Harmony patches
    /// (<see cref="ShipFarmlandFastForwardGrowthUpdatePatch"/>,
    ///  <see cref="ShipFarmlandSendFullUpdateToClientPatch"/>,
    ///  <see cref="ShipFarmlandSoilNutritionUpdateMoistureLevel2ArgPatch"/>,
    ///  <see cref="ShipFarmlandSoilNutritionUpdateMoistureLevel4ArgPatch"/>,
    ///  <see cref="ShipFarmlandSoilNutritionShortUpdatePatch"/>,
    ///  <see cref="ShipFarmlandSoilNutritionBeginIntervalledUpdatePatch"/>).
    ///
    /// <para>
    /// Fail-soft: any <see cref="Exception"/> during harmony application
    /// is caught and logged, the harmony instance is cleared, and the
    /// mod continues without the redirect (crops on ship decks may grow
    /// at offset climate; everything else still works).
    /// </para>
    /// </summary>
    public static class ShipFarmlandClimatePatchInstaller
    {
        /// <summary>
        /// This id is separate from the tick-fix installer's id, so each UnpatchAll removes only
        /// its own patches.
        /// </summary>
        private const string HarmonyId = "rentevo.shipwright.farmlandclimate";
        private static Harmony harmony;

        public static void Install(ICoreServerAPI sapi)
        {
            // A second call while already installed does nothing, so the patches are never applied
            // twice.
            if (harmony != null) return; // idempotent

            try
            {
                harmony = new Harmony(HarmonyId);
                // The classes are patched one at a time in a fixed order. If one throws, the ones
                // after it are skipped.
                harmony.CreateClassProcessor(
                    typeof(ShipFarmlandFastForwardGrowthUpdatePatch)).Patch();
                harmony.CreateClassProcessor(
                    typeof(ShipFarmlandSendFullUpdateToClientPatch)).Patch();
                harmony.CreateClassProcessor(
                    typeof(ShipFarmlandSoilNutritionUpdateMoistureLevel2ArgPatch)).Patch();
                harmony.CreateClassProcessor(
                    typeof(ShipFarmlandSoilNutritionUpdateMoistureLevel4ArgPatch)).Patch();
                harmony.CreateClassProcessor(
                    typeof(ShipFarmlandSoilNutritionShortUpdatePatch)).Patch();
                harmony.CreateClassProcessor(
                    typeof(ShipFarmlandSoilNutritionBeginIntervalledUpdatePatch)).Patch();
                sapi.Logger.Notification(
                    "[shipwright] Farmland climate patches installed (M5.9-C): crop growth, moisture decay, frost damage, and shelter checks now anchor at the rendered hull pose. Crops on a chunky-ship deck grow at the climate the player perceives at the ship's location.");
            }
            catch (Exception ex)
            {
                sapi.Logger.Error(
                    "[shipwright] Farmland climate patches failed to install: {0}\nCrops on chunky-ship decks may grow at offset-coord climate. Other Shipwright features unaffected.\n{1}",
                    ex.Message, ex.StackTrace);
                // Clearing the field lets a later Install try again. Patches that were already
                // applied are not removed here.
                harmony = null;
            }
        }

        public static void Uninstall()
        {
            // UnpatchAll is given this installer's id, so only patches with that owner are
            // removed.
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
