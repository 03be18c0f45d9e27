using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using RenteVo.Shipwright.Util;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Installer for the BlockEntityTransient mini-dim climate timer
    /// rewrite.
    ///
    /// BlockEntityTransient drives torches, candles, oil lamps, cheese mold and
    /// sausage racks. It samples climate at its own Pos. On a chunky-ship deck
    /// that Pos lies in the mini-dim offset band, far from the rendered hull.
    /// The transient timers then misfire: lights on a ship deck never burn out,
    /// and cheese / sausage timers advance on the wrong conditions.
    ///
    /// ShipBeTransientCheckTransitionPatch and ShipBeTransientTryTransitionPatch
    /// run those timers from the rendered hull world XZ. They also write the
    /// resulting block replacement through the host ship's IMiniDimension.
    ///
    /// Rollback: ShipBeTransientClimatePatchInstaller.Uninstall().
    /// </summary>
    public static class ShipBeTransientClimatePatchInstaller
    {
        private const string HarmonyId = "rentevo.shipwright.betransientclimate";
        private static Harmony? harmony;

        public static void Install(ICoreServerAPI sapi)
        {
            // A non-null instance means the patches are already applied, so a second call is a
            // no-op rather than a double patch.
            if (harmony is not null) return;

            try
            {
                // The instance is assigned before patching so Uninstall can remove whatever was
                // applied, even if the second class processor throws.
                harmony = new Harmony(HarmonyId);
                harmony.CreateClassProcessor(typeof(ShipBeTransientCheckTransitionPatch)).Patch();
                harmony.CreateClassProcessor(typeof(ShipBeTransientTryTransitionPatch)).Patch();

                sapi.Logger.Notification(
                    "[shipwright] BlockEntityTransient mini-dim climate " +
                    "timer rewrite installed (M5.9-B): torches / candles / " +
                    "oil lamps / cheese mold / sausage rack on a chunky-ship " +
                    "deck now run their transient timers from the rendered " +
                    "hull world XZ instead of the +8 km offset coord, and the " +
                    "resulting block replacement writes through the host " +
                    "ship's IMiniDimension instead of dim-0 oblivion.");
            }
            catch (Exception ex)
            {
                sapi.Logger.Error(
                    "[shipwright] M5.9-B install failed: {0}\nTorches / candles " +
                    "/ oil lamps on chunky-ship decks will continue to be " +
                    "immortal; cheese / sausage timers will continue to misfire " +
                    "(status quo). Other Shipwright features unaffected.\n{1}",
                    ex.Message,
                    ex.StackTrace);
                // Clearing the field lets a later Install retry. Any patch applied before the
                // throw stays in place until UnpatchAll is called with this id.
                harmony = null;
            }
        }

        public static void Uninstall()
        {
            // UnpatchAll with an id removes only the patches owned by that id, so other Shipwright
            // patch sets on the same methods are left alone.
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
