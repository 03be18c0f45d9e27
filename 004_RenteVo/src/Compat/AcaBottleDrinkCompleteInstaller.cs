using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Compat
{
    /// <summary>
    /// Installer for <see cref="AcaBottleDrinkCompletePatch"/>, under its
    /// own Harmony id like the sibling installers.
    /// </summary>
    public static class AcaBottleDrinkCompleteInstaller
    {
        private const string HarmonyId = "rentevo.acabottledrinkcomplete";
        private static Harmony harmony;

        /// <summary>
        /// Install the Harmony patches only if the target method resolves;
        /// otherwise log the skip reason.
        /// </summary>
        public static void Install(ILogger logger = null)
        {
            // Holding a Harmony instance means the patch is already applied.
            if (harmony != null) return;

            // Resolved up front so an absent mod is logged as a skip, not as a failed patch with
            // an exception.
            if (AcaBottleDrinkCompletePatch.ResolveTarget() == null)
            {
                logger?.Notification($"[RenteVo] AcaBottleDrinkComplete: SKIPPED — {AcaBottleDrinkCompletePatch.installLog}");
                // harmony stays null on a skip, so a later Install call tries again.
                return;
            }

            harmony = new Harmony(HarmonyId);
            // TargetMethod resolves once more during Patch, overwriting installLog with the same
            // result.
            harmony.CreateClassProcessor(typeof(AcaBottleDrinkCompletePatch)).Patch();
            logger?.Notification($"[RenteVo] AcaBottleDrinkComplete install: {AcaBottleDrinkCompletePatch.installLog}");
        }

        /// <summary>
        /// Remove the Harmony patch iff installed. Idempotent.
        /// </summary>
        public static void Uninstall()
        {
            // Does nothing when the skip path left harmony null.
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
