namespace RenteVo.Shipwright.Patches {
    using System;
    using System.Threading;
    using HarmonyLib;
    using Vintagestory.API.Common;
    using Vintagestory.API.Config;
    using Vintagestory.API.Datastructures;
    using Vintagestory.API.MathTools;
    using Vintagestory.API.Server;
    using Vintagestory.Common;
    /// <summary>
    /// Diagnostic: hooks ChunkIlluminator.PlaceBlockLight via
    /// Harmony postfix and reports (a) the touched-chunk count (the FastSetOfLongs
    /// returned from PlaceBlockLight) and (b) the lightHsv[2] value passed by the
    /// caller, for each mini-dim PlaceBlockLight invocation. Only the first
    /// LogCap invocations per session are logged.
    /// </summary>
    [HarmonyPatch(typeof(ChunkIlluminator), "PlaceBlockLight")]
    public static class ShipPlaceBlockLightDiagnosticPatch {
        const int MiniDimSubIdThreshold = 1000000;
        /// <summary>
        /// Separate from the block-light cell-write diagnostic's cap of 5, so this postfix can keep logging after that one goes
        /// quiet.
        /// </summary>
        const int LogCap = 10;

        static ILogger? Logger;
        static int fireCount;

        internal static void SetLogger(ILogger logger) => Logger = logger;

        [HarmonyPostfix]
        public static void Postfix(
                // PlaceBlockLight(byte[] lightHsv, int posX, int posY, int posZ) -> FastSetOfLongs __result
                byte[] lightHsv, int posX, int posY, int posZ,
                FastSetOfLongs __result) {
            var l = Logger;
            if (l == null) return;
            // Null results are skipped before the counter advances, so they do not use up the log
            // cap.
            if (__result == null) return;
            int subDimId = Dimensions.SubDimensionIdForPos(posX, posZ);
            if (subDimId < MiniDimSubIdThreshold) return;
            // Incremented before the cap test; only the first 10 mini-dim placements enumerate the
            // result set.
            var count = Interlocked.Increment(ref fireCount);
            if (count > LogCap) return;
            int touchCount = 0;
            foreach (var _ in __result) touchCount++;
            l.Notification("[shipwright M5.17-G PlaceBlockLight #{0}] pos=({1},{2},{3}) subDimId={4} lightHsv[2]={5} touchedChunks.count={6} (expected ~3-5 for a v=18 BFS spreading through ~17 air cells: lantern's chunk + 2-4 neighbors; if =1, BFS is clamped to lantern's chunk; if 6+, BFS is fully spreading and the limit is downstream).",
                count, posX, posY, posZ, subDimId, (int?) (lightHsv?[2] ?? -1), touchCount);
            // Logged once, on the tenth fire.
            if (count == LogCap) l.Notification("[shipwright M5.17-G] log cap ({0}) reached; further PlaceBlockLight fires silenced.", LogCap);
        }
    }
    /// <summary>
    /// Standalone installer for the PlaceBlockLight diagnostic patch.
    /// Idempotent: subsequent calls no-op (the Harmony instance is cached).
    /// </summary>
    public static class ShipPlaceBlockLightDiagnosticPatchInstaller {
        const string HarmonyId = "rentevo.shipwright.placeblocklightdiag";
        static Harmony? harmony;

        public static void Install(ICoreServerAPI sapi) {
            if (harmony != null) return;
            try {
                ShipPlaceBlockLightDiagnosticPatch.SetLogger(sapi.Logger);
                harmony = new Harmony(HarmonyId);
                harmony.CreateClassProcessor(typeof(ShipPlaceBlockLightDiagnosticPatch)).Patch();
                sapi.Logger.Notification(
                    "[shipwright M5.17-G install] PlaceBlockLight postfix installed. " +
                    "Each mini-dim block-light placement will log touchedChunks.count (throttled to first 10 per session). " +
                    "Pure diagnostic; no behavior change.");
            } catch (Exception ex) {
                sapi.Logger.Error("[shipwright M5.17-G] diagnostic patch failed to install: {0}\n{1}",
                    ex.Message, ex.StackTrace);
                harmony = null;
            }
        }

        public static void Uninstall() {
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
