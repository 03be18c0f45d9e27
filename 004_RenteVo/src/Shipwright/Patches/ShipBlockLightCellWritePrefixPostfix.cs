namespace RenteVo.Shipwright.Patches {
    using HarmonyLib;
    using Vintagestory.API.Config;
    using Vintagestory.API.Datastructures;
    using Vintagestory.API.MathTools;
    using Vintagestory.Common;
    /// <summary>
    /// Prefix + Postfix to hook ChunkIlluminator.PlaceBlockLight with mini-dim
    /// sub-dim detection and cell count reporting via the returned FastSetOfLongs.
    /// </summary>
    [HarmonyPatch(typeof(ChunkIlluminator), "PlaceBlockLight")]
    public static class ShipBlockLightCellWritePrefixPostfix {
        /// <summary>
        /// Same threshold as the RecalcBlockLightAtPos counter; both must agree or runs are flagged
        /// and summarised inconsistently.
        /// </summary>
        const int MiniDimSubIdThreshold = 1000000;
        [HarmonyPrefix]
        public static void Prefix(byte[] lightHsv, int posX, int posY, int posZ) {
            // Reset the per-call run counters shared with the diagnostic patch's
            // LogRunSummary before the vanilla PlaceBlockLight body executes.
            var subDimId = Dimensions.SubDimensionIdForPos(posX, posZ);
            // Runs for every position, world-dim too, so a world placement clears the mini-dim
            // flag and stale tallies cannot leak into the next summary.
            ShipBlockLightCellWriteDiagnosticPatch.ResetForRun(subDimId >= MiniDimSubIdThreshold);
        }
        [HarmonyPostfix]
        public static void Postfix(
                byte[] lightHsv
                , int posX, int posY, int posZ
                , FastSetOfLongs __result
        ) {
            var subDimId = Dimensions.SubDimensionIdForPos(posX, posZ);
            // Only mini-dim placements are summarised; the position is re-derived because the
            // prefix keeps no state for this.
            if (subDimId < MiniDimSubIdThreshold) return;
            int cellCount = 0;
            if (__result != null) {
                // The chunk count is taken by enumeration; a null result reports 0 touched chunks.
                foreach (var _ in __result) cellCount++;
            }
            ShipBlockLightCellWriteDiagnosticPatch.LogRunSummary(
                    posX, posY, posZ, subDimId, lightHsv?[2] ?? -1, cellCount);
        }
    }
}
