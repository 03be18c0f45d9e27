using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Installer for the three firepit-diag slot-operation postfixes. All patches are
    /// applied inside one try/catch; on failure the error is logged and the installer
    /// resets so it can be retried.
    /// </summary>
    public static class ShipFirepitSlotOpDebugLogPatchInstaller
    {
        private const string HarmonyId = "rentevo.shipwright.firepitslotopdebug";
        private static Harmony? harmony;

        /// <summary>
        /// Idempotent: a second call while patches are installed does nothing.
        /// </summary>
        public static void Install(ICoreServerAPI sapi)
        {
            if (harmony != null) return;

            try
            {
                harmony = new Harmony(HarmonyId);
                // All three classes share one Harmony id, so a failure part-way leaves earlier
                // patches applied under that id while the field is reset.
                harmony.CreateClassProcessor(typeof(ShipActivateSlotDebugLogPatch)).Patch();
                harmony.CreateClassProcessor(typeof(ShipTryMoveItemStackDebugLogPatch)).Patch();
                harmony.CreateClassProcessor(typeof(ShipTryFlipItemsDebugLogPatch)).Patch();

                RenteVo.Util.ModLog.Debug(sapi.Logger, "[shipwright] firepit-slotop-debug patches installed (diagnostic-only; writes to ModData/rentevo/firepit-slotop-debug.log).");
            }
            catch (Exception ex)
            {
                sapi.Logger.Error("[shipwright] firepit-slotop-debug patches failed to install: {0}\n{1}", ex.Message, ex.StackTrace);
                // Clearing the field lets a later Install call try again.
                harmony = null;
            }
        }

        public static void Uninstall()
        {
            if (harmony == null) return;
            // Errors while unpatching are swallowed so the field is still cleared.
            try { harmony.UnpatchAll(HarmonyId); } catch { }
            harmony = null;
        }
    }
}
