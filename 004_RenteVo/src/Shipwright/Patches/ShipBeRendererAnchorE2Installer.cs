using HarmonyLib;
using Vintagestory.API.Client;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Client installer, under its own Harmony id, of the anvil, helve hammer and quern renderer anchor patches:
    /// ShipAnvilWorkItemRendererAnchorPatch, ShipHelveHammerRendererAnchorPatch, ShipQuernTopRendererAnchorPatch.
    /// </summary>
    public static class ShipBeRendererAnchorE2Installer
    {
        private const string HarmonyId = "rentevo.shipwright.berendereranchor.e2";
        private static Harmony? harmony;

        public static void Install(ICoreClientAPI capi)
        {
            if (harmony != null) return;
            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(ShipAnvilWorkItemRendererAnchorPatch)).Patch();
            harmony.CreateClassProcessor(typeof(ShipHelveHammerRendererAnchorPatch)).Patch();
            harmony.CreateClassProcessor(typeof(ShipQuernTopRendererAnchorPatch)).Patch();
        }

        public static void Uninstall()
        {
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
