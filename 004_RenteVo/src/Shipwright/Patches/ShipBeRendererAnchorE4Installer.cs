using HarmonyLib;
using Vintagestory.API.Client;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Client installer of the wave E4 block-entity renderer anchor patches, in the shape of waves E1 to E3.
    /// Every renderer anchor patch the part holds belongs to waves E1 to E3, so this wave's Harmony id patches nothing yet.
    /// </summary>
    public static class ShipBeRendererAnchorE4Installer
    {
        private const string HarmonyId = "rentevo.shipwright.berendereranchor.e4";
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
