using HarmonyLib;
using Vintagestory.API.Server;

namespace RenteVo.Compat
{
    /// <summary>
    /// Installer for <see cref="LiquidDrinkCompletePatch"/>. The Harmony id
    /// is disjoint from the rest, so a failure of one doesn't affect the
    /// others.
    /// </summary>
    public static class LiquidDrinkCompleteInstaller
    {
        private const string HarmonyId = "rentevo.liquiddrinkcomplete";
        private static Harmony harmony;

        /// <summary>
        /// Install the Harmony postfix. Idempotent.
        /// </summary>
        public static void Install()
        {
            // Install is a no-op while a Harmony instance is held.
            if (harmony != null) return;
            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(LiquidDrinkCompletePatch)).Patch();
        }

        /// <summary>
        /// Remove the Harmony patch.
        /// </summary>
        public static void Uninstall()
        {
            // Uninstall is safe to call when Install never ran, as harmony is null then.
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
