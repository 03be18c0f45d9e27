using HarmonyLib;
using Vintagestory.API.Client;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Client installer of the wave E5 block-entity renderer anchor patches, in the shape of waves E1 to E3.
    /// Every renderer anchor patch the part holds belongs to waves E1 to E3, so this wave's Harmony id patches nothing yet.
    /// </summary>
    public static class ShipBeRendererAnchorE5Installer
    {
        private const string HarmonyId = "rentevo.shipwright.berendereranchor.e5";
        private static Harmony? harmony;

        public static void Install(ICoreClientAPI capi)
        {
            if (harmony != null) return;
            harmony = new Harmony(HarmonyId);
        }

        public static void Uninstall()
        {
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
