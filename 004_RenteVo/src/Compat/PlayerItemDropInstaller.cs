using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace RenteVo.Compat
{
    /// <summary>
    /// Installer for <see cref="PlayerItemDropPatch"/>, under its own
    /// Harmony id.
    /// </summary>
    public static class PlayerItemDropInstaller
    {
        private const string HarmonyId = "rentevo.playeritemdrop";
        private static Harmony harmony;

        /// <summary>
        /// Install the Harmony patch. Idempotent. <c>logger</c> echoes the
        /// target-resolution outcome to the mod log.
        /// </summary>
        public static void Install(ILogger logger = null)
        {
            // A non-null harmony means Install already ran, so a second call neither patches twice
            // nor logs again.
            if (harmony != null) return;
            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(PlayerItemDropPatch)).Patch();
            // installLog is written by TargetMethod during Patch, so it is read only after Patch
            // returns.
            logger?.Notification($"[RenteVo] PlayerItemDropPatch install: {PlayerItemDropPatch.installLog}");
        }

        /// <summary>
        /// Remove the Harmony patch.
        /// </summary>
        public static void Uninstall()
        {
            // Unpatching by id removes only the patches this id applied.
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
