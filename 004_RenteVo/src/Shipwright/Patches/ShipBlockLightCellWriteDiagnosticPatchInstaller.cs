namespace RenteVo.Shipwright.Patches {
    using System;
    using HarmonyLib;
    using Vintagestory.API.Server;
    /// <summary>
    /// Installer for the block-light cell-write diagnostic (ShipBlockLightCellWriteDiagnosticPatch).
    /// 
    /// Patches ChunkIlluminator.RecalcBlockLightAtPos (a postfix that counts written
    /// cells via LightStabilityAndBrightness reflection field access) and
    /// ChunkIlluminator.PlaceBlockLight (prefix + postfix).
    /// 
    /// The counting is gated on subDimId >= 1M.
    /// </summary>
    public static class ShipBlockLightCellWriteDiagnosticPatchInstaller {
        const string HarmonyId = "rentevo.shipwright.blocklightcellwritediag";
        static Harmony? harmony;

        public static void Install(ICoreServerAPI sapi) {
            // Idempotent: a live Harmony instance means both classes are already patched.
            if (harmony != null) return;
            try {
                // The logger is set before patching so the first counted run can already log.
                ShipBlockLightCellWriteDiagnosticPatch.SetLogger(sapi.Logger);
                harmony = new Harmony(HarmonyId);
                // The ShipBlockLightCellWriteDiagnosticPatch already has a
                // [HarmonyPatch(typeof(ChunkIlluminator), "RecalcBlockLightAtPos")]
                // postfix attribute; Patch() will auto-bind it.
                harmony.CreateClassProcessor(typeof(ShipBlockLightCellWriteDiagnosticPatch)).Patch();
                // Both classes share one Harmony id, so Uninstall removes the counter and the
                // prefix/postfix together.
                harmony.CreateClassProcessor(typeof(ShipBlockLightCellWritePrefixPostfix)).Patch();
                sapi.Logger.Notification(
                    "[shipwright M5.17-J install] RecalcBlockLightAtPos counter + PlaceBlockLight pre/post installed. "
                    + "Each mini-dim PlaceBlockLight will log CELLS_WRITTEN (the actual BFS reach). "
                    + "Throttled to first 5 placements per session.");
            } catch (Exception ex) {
                sapi.Logger.Error("[shipwright M5.17-J] install failed: {0}\n{1}",
                    ex.Message, ex.StackTrace);
                // Clearing harmony lets a later Install retry, but any class processor that
                // already succeeded stays patched under this id.
                harmony = null;
            }
        }
        public static void Uninstall() {
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
