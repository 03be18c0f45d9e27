using HarmonyLib;
using Vintagestory.API.Server;

namespace RenteVo.Compat
{
    /// <summary>
    /// Installer for <see cref="DoorInteractPatch"/>. The Harmony id is
    /// disjoint from the other patches so one failing doesn't affect the
    /// others.
    /// </summary>
    public static class DoorInteractInstaller
    {
        private const string HarmonyId = "rentevo.doorinteract";
        private static Harmony harmony;

        /// <summary>
        /// Install the Harmony postfix. Idempotent.
        /// </summary>
        public static void Install()
        {
            // Repeat calls are no-ops while installed; Uninstall resets the field so Install can
            // run again.
            if (harmony != null) return;
            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(DoorInteractPatch)).Patch();
        }

        /// <summary>
        /// Remove the Harmony patch.
        /// </summary>
        public static void Uninstall()
        {
            // UnpatchAll with this id leaves the other installers' patches in place.
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
