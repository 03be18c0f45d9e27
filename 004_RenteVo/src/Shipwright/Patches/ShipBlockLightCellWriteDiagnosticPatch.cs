namespace RenteVo.Shipwright.Patches {
    using System.Threading;
    using HarmonyLib;
    using Vintagestory.API.Common;
    using Vintagestory.API.Config;
    using Vintagestory.API.MathTools;
    using Vintagestory.Common;
    /// <summary>
    /// Diagnostic. Counts the cells written by ChunkIlluminator.RecalcBlockLightAtPos
    /// during a mini-dim PlaceBlockLight call and tracks the maximum and total brightness
    /// read from each cell's light data. The first 5 mini-dim PlaceBlockLight calls
    /// per session log CELLS_WRITTEN; subsequent placements log nothing.
    /// </summary>
    [HarmonyPatch(typeof(ChunkIlluminator), "RecalcBlockLightAtPos")]
    public static class ShipBlockLightCellWriteDiagnosticPatch {
        /// <summary>
        /// Mini-dim sub-dim id threshold (subDimId &gt;= 1,000,000).
        /// </summary>
        const int MiniDimSubIdThreshold = 1000000;

        /// <summary>
        /// These counters are static and shared, so only one PlaceBlockLight run can be measured at
        /// a time; they assume the prefix resets them before RecalcBlockLightAtPos fires.
        /// </summary>
        static ILogger? Logger;
        static int currentRunCellCount;
        static int currentRunMaxBright;
        static int currentRunTotalBright;
        // Run state: the PlaceBlockLight prefix resets these; the postfix reads them.
        static bool currentRunIsMiniDim;

        internal static void SetLogger(ILogger logger) => Logger = logger;
        /// <summary>
        /// Called from the PlaceBlockLight prefix before each placement; it zeroes the tallies and
        /// records whether this run counts at all.
        /// </summary>
        internal static void ResetForRun(bool isMiniDim) {
            currentRunCellCount = 0;
            currentRunMaxBright = 0;
            currentRunTotalBright = 0;
            currentRunIsMiniDim = isMiniDim;
        }

        [HarmonyPostfix]
        public static void Postfix(
                Vec3i pos
                , object lsab
        ) {
            // Outside a mini-dim run the postfix does nothing, so world-dim lighting is neither
            // counted nor reflected over.
            if (!currentRunIsMiniDim) return;
            // The cell is counted before the null check, so CELLS_WRITTEN includes cells whose
            // light data could not be read.
            Interlocked.Increment(ref currentRunCellCount);
            if (lsab == null) return;
            try {
                var t = lsab.GetType();
                var fLightCount = AccessTools.Field(t, "lightCount");
                var fLightHsvs = AccessTools.Field(t, "lightHsvs");
                // Both fields are looked up by name on every call; if either is absent the cell
                // adds nothing to the brightness totals.
                if (fLightCount == null || fLightHsvs == null) return;
                var lightCount = (int) (fLightCount.GetValue(lsab) ?? 0);
                var hsvs = fLightHsvs.GetValue(lsab) as byte[];
                if (hsvs == null) return;
                int maxBright = 0;
                // Iterate over the lightCount-valid entries and find the max value.
                for (int i = 0; i < lightCount; i++) {
                    // Entries are 3 bytes each; index by i*3 + 2 for the lightHsv[2] slot.
                    int idx = i * 3 + 2;
                    // Guards against a lightCount larger than the array holds; for example,
                    // lightCount 4 needs index 11, so a 9-byte array stops after three entries.
                    if (idx >= hsvs.Length) break;
                    int v = hsvs[idx];
                    if (v > maxBright) maxBright = v;
                }
                // This max update is not atomic, unlike the two counters; concurrent writers may
                // lose a higher value.
                if (maxBright > currentRunMaxBright) currentRunMaxBright = maxBright;
                Interlocked.Add(ref currentRunTotalBright, maxBright);
            } catch {
                // Reflection failures (e.g. lsab not the expected struct type)
                // -- silently skip.
            }
        }

        /// <summary>
        /// Logs the BFS-reach data for a single mini-dim PlaceBlockLight call.
        /// Throttled to the first PlacementLogCap calls per session.
        /// </summary>
        internal static void LogRunSummary(int posX, int posY, int posZ, int subDimId, int lightHsv2, int touchedChunkCount) {
            // A summary is only produced for a run the prefix flagged as mini-dim.
            if (!currentRunIsMiniDim) return;
            var l = Logger;
            if (l == null) return;
            // The counter advances before the cap test, so it keeps counting past the cap while
            // logging stays silent.
            int count = Interlocked.Increment(ref placementCount);
            if (count > PlacementLogCap) return;
            // Average over all counted cells, including unreadable ones; for example, total 90
            // over 10 cells gives 9.0, and zero cells give 0 rather than a division by zero.
            float avgBright = currentRunCellCount > 0
                ? (float) currentRunTotalBright / currentRunCellCount
                : 0f;
            l.Notification("[shipwright M5.17-J placement #{0}] pos=({1},{2},{3}) subDimId={4} lightHsv[2]={5} touchedChunks={6} CELLS_WRITTEN={7} maxBright={8} avgBright={9:F1} (cells_written is the actual BFS reach -- if low (~30), BFS bails early; if high (~500+), BFS spreads fine and the visible-clamp is downstream).",
                count, posX, posY, posZ, subDimId, lightHsv2, touchedChunkCount, currentRunCellCount, currentRunMaxBright, avgBright);
        }
        static int placementCount;
        const int PlacementLogCap = 5;
    }
}
