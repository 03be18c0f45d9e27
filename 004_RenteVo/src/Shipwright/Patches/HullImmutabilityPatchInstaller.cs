/*
 * Applies and removes one Harmony patch class under its own id. The server API is handed to
 * HullImmutabilityHelper before patching and cleared after unpatching. A repeat Install does
 * nothing until Uninstall resets the handle.
 */
using HarmonyLib;
using Vintagestory.Server;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Patches
{
    public static class HullImmutabilityPatchInstaller
    {
        private const string HarmonyId = "rentevo.shipwright.hullimmutability";
        private static Harmony _harmony;

        public static void Install(ICoreServerAPI sapi)
        {
            if (_harmony != null) return;
            HullImmutabilityHelper.Sapi = sapi;
            _harmony = new Harmony(HarmonyId);
            _harmony.CreateClassProcessor(typeof(TryModifyBlockInWorldHullImmutabilityPrefix)).Patch();
        }

        public static void Uninstall()
        {
            _harmony?.UnpatchAll(HarmonyId);
            _harmony = null;
            HullImmutabilityHelper.Sapi = null;
        }
    }
}
