using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.Common;

namespace RenteVo.Shipwright.Patches
{
    // Plugin-time installer for the ray-tracing postfix. Manual Harmony
    // CreateClassProcessor + Patch so only this patch class is applied.
    public static class RayTraceForSelectionPatchInstaller
    {
        private const string HarmonyId = "rentevo.shipwright.raytrace";
        private static Harmony harmony;

        public static void Install(ILogger logger = null)
        {
            // Harmony is created outside the try, so a failed patch still leaves it non-null and
            // later Install calls return here without retrying.
            if (harmony != null) return; // already installed
            harmony = new Harmony(HarmonyId);
            // Wire the logger BEFORE patching so the postfix has the
            // ILogger handle ready at the first invocation.
            RayTraceDiagnostics.Logger = logger;
            try
            {
                harmony.CreateClassProcessor(typeof(RayTraceForSelectionShipPatch)).Patch();

                // Count registered patches on this Harmony id for diagnostics.
                int patchCount = 0;
                // Counts only the methods patched under this Harmony id.
                foreach (var m in harmony.GetPatchedMethods())
                {
                    patchCount++;
                }

                if (logger != null)
                {
                    logger.Notification(
                        "[Shipwright] RayTraceForSelectionPatchInstaller: patched "
                        + "GameMain.RayTraceForSelection (postfix). "
                        + $"Total Harmony patched methods (this id): {patchCount}");
                }
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.Error(
                        "[Shipwright] RayTraceForSelectionPatchInstaller failed to "
                        + "apply patches: " + ex.Message + "\n" + ex.StackTrace);
                }
            }
        }

        public static void Uninstall()
        {
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
