using System;
using HarmonyLib;
using RenteVo.Shipwright.Util;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.Server;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Installer for <see cref="ShipMiniDimIsFullyLoadedChunkPatch"/>
    /// and <see cref="ShipFastForwardGrowthLightPatch"/>.
    /// Fail-soft: if anything in the install path throws (e.g. vanilla
    /// renamed <c>ServerMain.IsFullyLoadedChunk</c>), we log the full
    /// exception chain once and clear the harmony instance; the rest of
    /// Shipwright continues unaffected — you just won't be able to grow
    /// crops on ship decks until the patch is updated.
    /// </summary>
    public static class ShipFarmlandTickFixPatchInstaller
    {
        /// <summary>
        /// This id is separate from the climate installer's id, so the two patch sets install and
        /// uninstall independently.
        /// </summary>
        private const string HarmonyId = "rentevo.shipwright.farmlandtickfix";
        private static Harmony harmony;

        public static void Install(ICoreServerAPI sapi)
        {
            // A second call while already installed does nothing.
            if (harmony != null) return;

            try
            {
                harmony = new Harmony(HarmonyId);
                // The chunk-loaded patch goes first. If the light patch fails, the chunk patch
                // stays applied while the field is cleared.
                harmony.CreateClassProcessor(typeof(ShipMiniDimIsFullyLoadedChunkPatch)).Patch();
                harmony.CreateClassProcessor(typeof(ShipFastForwardGrowthLightPatch)).Patch();
                ModLog.Info(sapi.Logger,
                    "[shipwright] M5.9-H farmland tick-fix installed. " +
                    "(1) IsFullyLoadedChunk returns true for mini-dim Pos, unblocking " +
                    "BlockEntityFastForwardGrowth tick listener. " +
                    "(2) GetLightLevel(upPos) on mini-dim BEs routes through ship.Dimension's lighting array. Crops, grass, and wild bushes should now grow normally on chunky-ship decks.");
            }
            catch (Exception ex)
            {
                // The full exception text, including inner exceptions, is logged, because drift in
                // type initializers shows up wrapped in TypeInitializationException.
                ModLog.Error(sapi.Logger,
                    $"M5.9-H farmland tick-fix failed to install. " +
                    $"Crop / grass / bush growth on ships will remain frozen.\n" +
                    $"FULL EXCEPTION CHAIN:\n{ex}");
                harmony = null;
            }
        }

        public static void Uninstall()
        {
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
            // The counters are reset so that a later install starts its diagnostics from zero.
            ShipMiniDimIsFullyLoadedChunkPatch.DiagFlippedCount = 0;
            ShipFastForwardGrowthLightPatch.DiagOverrideFires = 0;
            ShipFastForwardGrowthLightPatch.DiagOverrideFlipped = 0;
        }
    }
}
