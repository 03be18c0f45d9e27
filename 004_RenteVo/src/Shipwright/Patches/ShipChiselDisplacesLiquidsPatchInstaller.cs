/*
 * Applies the DisplacesLiquids postfix once per process through a single Harmony handle shared by
 * the server and client overloads. Whichever overload runs first does the patching, and any later
 * call returns early. Uninstall unpatches under the same id and allows a later reinstall.
 */
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Patches
{
    public static class ShipChiselDisplacesLiquidsPatchInstaller
    {
        private const string HarmonyId = "rentevo.shipwright.chiseldisplacesliquids";
        private static Harmony harmony;

        public static void Install(ICoreServerAPI sapi) => InstallShared();
        public static void Install(ICoreClientAPI capi) => InstallShared();

        private static void InstallShared()
        {
            if (harmony != null) return;
            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(ShipChiselDisplacesLiquidsPatch.DisplacesLiquidsPostfix)).Patch();
        }

        public static void Uninstall()
        {
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
