/*
 * Patches the entity renderer once, handing the patch the client API before any postfix can run,
 * and later removes every patch under its Harmony id.
 */
using HarmonyLib;
using Vintagestory.API.Client;

namespace RenteVo.Shipwright.Patches
{
    public static class EntityShapeRendererShipOffsetPatchInstaller
    {
        private const string HarmonyId = "rentevo.shipwright.shapeofset";

        private static Harmony harmony;

        public static void Install(ICoreClientAPI capi)
        {
            // Repeat calls return here, so the first capi passed stays in use.
            if (harmony is not null) return;
            harmony = new Harmony(HarmonyId);
            EntityShapeRendererShipOffsetPatch.Capi = capi;
            harmony.CreateClassProcessor(typeof(EntityShapeRendererShipOffsetPatch)).Patch();
        }

        public static void Uninstall()
        {
            harmony?.UnpatchAll(HarmonyId);
            // Clearing the field lets a later Install patch again.
            harmony = null;
        }
    }
}
