using HarmonyLib;
using Vintagestory.API.Client;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Client installer of block-entity renderer anchor patches, in the shape of ShipBeRendererAnchorE1Installer to E3.
    /// Those three install every renderer anchor patch the part holds, so this Harmony id patches nothing yet.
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
