using HarmonyLib;
using Vintagestory.API.Client;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Client installer, under its own Harmony id, of the fruit press, ingot mold and tool mold renderer anchor patches:
    /// ShipFruitpressContentsRendererAnchorPatch, ShipIngotMoldRendererAnchorPatch, ShipToolMoldRendererAnchorPatch.
    /// </summary>
    public static class ShipBeRendererAnchorE3Installer
    {
        private const string HarmonyId = "rentevo.shipwright.berendereranchor.e3";
        private static Harmony? harmony;

        public static void Install(ICoreClientAPI capi)
        {
            if (harmony != null) return;
            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(ShipFruitpressContentsRendererAnchorPatch)).Patch();
            harmony.CreateClassProcessor(typeof(ShipIngotMoldRendererAnchorPatch)).Patch();
            harmony.CreateClassProcessor(typeof(ShipToolMoldRendererAnchorPatch)).Patch();
        }

        public static void Uninstall()
        {
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
