using System;
using HarmonyLib;
using Vintagestory.API.Client;

namespace RenteVo.Shipwright.Patches
{
    public static class MiniDimStaleMeshDrawFixInstaller
    {
        // Distinct from the other shipwright patch ids so Harmony unpatch
        // lookups remain scoped.
        private const string HarmonyId = "rentevo.shipwright.minidimstalemesh";
        /// <summary>
        /// Null means not installed; Install leaves it null after a failure, so a later Install
        /// call retries.
        /// </summary>
        private static Harmony harmony;

        public static void Install(ICoreClientAPI capi)
        {
            // Guards against applying the prefix twice.
            if (harmony != null) return;
            try
            {
                harmony = new Harmony(HarmonyId);
                // CreateClassProcessor+Patch is used rather than
                // Harmony.PatchAll() so only this patch class is processed;
                // a missing target throws cleanly into the try/catch below
                // and leaves the patch un-installed without breaking any
                // other shipwright patches.
                harmony.CreateClassProcessor(typeof(MiniDimStaleMeshDrawFixPatch)).Patch();
                // This message is logged only after Patch() succeeds.
                capi.Logger.Notification(
                    "[shipwright] MeshDataPool.SetFullyVisible prefix installed. "
                    + "Mini-dimension chunk pools now honour the "
                    + "ModelDataPoolLocation.Hide flag, matching what "
                    + "FrustumCull already does for world chunks. Fixes "
                    + "ship glass double-accumulating in the OIT pass "
                    + "during the 3-frame deferred-removal window (the "
                    + "brighten/dim flicker). Watch SuppressedStaleDraws "
                    + "in /ra ship carry-counters: on a stationary ship "
                    + "it should stay flat.");
            }
            catch (Exception ex)
            {
                capi.Logger.Error(
                    "[shipwright] MeshDataPool.SetFullyVisible patch install "
                    + "failed -- ship glass will keep flickering: {0}\n{1}",
                    ex.Message, ex.StackTrace);
                // Leave harmony=null so Uninstall() doesn't try to remove a
                // patch that never landed.
                harmony = null;
            }
        }

        public static void Uninstall()
        {
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
