namespace RenteVo.Systems.Probes
{
    /// <summary>
    /// Detects a "propped" state: the player's own stability stays above the ambient stability by more
    /// than a tolerance gap for a whole detection window. A falling own stability re-arms the window.
    /// </summary>
    public static class StabilityPropDetector
    {
        public const double FallEpsilon = 0.003;

        public static bool Update(ref PropDetectorState state, double own, double ambientClamped, long nowMs, double toleranceGap, double detectWindowMs)
        {
            // Callers clamp ambient to at most 1.0 before passing it in.
            bool gapHigh = own > ambientClamped + toleranceGap;
            // FallEpsilon ignores jitter: a drop of 0.002 does not count as falling, a drop of
            // 0.004 does.
            bool falling = state.HasSample && own < state.LastOwn - FallEpsilon;

            if (!gapHigh)
            {
                // -1 marks that no gap-high run is in progress.
                state.GapHighSinceMs = -1L;
            }
            else if (falling || !state.HasSample)
            {
                // The window restarts on any real fall and on the very first sample, so only a gap
                // held without falling for the whole window reports propped.
                state.GapHighSinceMs = nowMs;
            }
            else if (state.GapHighSinceMs < 0L)
            {
                state.GapHighSinceMs = nowMs;
            }

            state.LastOwn = own;
            state.HasSample = true;
            // Example: with a 30 s window, propped first turns true on the first sample at least
            // 30000 ms after the run started.
            return state.GapHighSinceMs >= 0L && nowMs - state.GapHighSinceMs >= detectWindowMs;
        }
    }
}
