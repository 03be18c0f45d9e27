using HarmonyLib;

namespace RenteVo.Shipwright.Patches
{
    public static class ControlledPhysicsPatchInstaller
    {
        /// <summary>
        /// The installers each use their own Harmony id, so UnpatchAll here removes only these two
        /// patch classes.
        /// </summary>
        private const string HarmonyId = "rentevo.shipwright.controlledphysics";

        private static Harmony harmony;

        public static void Install()
        {
            // Makes repeat calls a no-op. Uninstall resets the field, which allows a later
            // reinstall.
            if (harmony != null) return;
            harmony = new Harmony(HarmonyId);
            // Patch the two classes explicitly; do NOT call Harmony.PatchAll()
            // (that would apply HarmonyPatch attributes across the entire mod assembly).
            harmony.CreateClassProcessor(typeof(MotionAndCollisionPrefix)).Patch();
            harmony.CreateClassProcessor(typeof(ApplyTestsRideShipPostfix)).Patch();
        }

        public static void Uninstall()
        {
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
