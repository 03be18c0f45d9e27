using HarmonyLib;
using Vintagestory.API.Client;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Client installer, under its own Harmony id, of the forge, firepit and bloomery renderer anchor patches:
    /// ShipForgeContentsRendererAnchorPatch, ShipFirepitContentsRendererAnchorPatch, ShipBloomeryContentsRendererAnchorPatch.
    /// </summary>
    public static class ShipBeRendererAnchorE1Installer
    {
        private const string HarmonyId = "rentevo.shipwright.berendereranchor.e1";
        private static Harmony? harmony;

        public static void Install(ICoreClientAPI capi)
        {
            if (harmony != null) return;
            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(ShipForgeContentsRendererAnchorPatch)).Patch();
            harmony.CreateClassProcessor(typeof(ShipFirepitContentsRendererAnchorPatch)).Patch();
            harmony.CreateClassProcessor(typeof(ShipBloomeryContentsRendererAnchorPatch)).Patch();
        }

        public static void Uninstall()
        {
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
