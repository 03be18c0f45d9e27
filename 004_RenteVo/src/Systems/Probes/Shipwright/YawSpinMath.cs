using System;

namespace RenteVo.Systems.Probes.Shipwright
{
    /// <summary>
    /// Pure-static yaw-continuity math for rotation gestures. Extracted so the tricky wrap and
    /// reversal-tolerance logic lives in one place.
    /// 
    /// Two patterns this helper closes for every gesture probe:
    ///   (1) Wrap-around delta math — 350° → 5° must produce +15° forward, not -345°.
    ///       Without this helper the naive subtraction jumps at the seam.
    ///   (2) Reversal tolerance — a player who briefly turns the wrong way should not silently
    ///       wipe their progress. The tolerance is a rad-budget; the accumulator clears ONLY
    ///       when the budget has been exceeded.
    /// </summary>
    public static class YawSpinMath
    {
        /// <summary>
        /// Normalises a raw yaw delta into the shortest-arc range [-π, π]. Callers pass
        /// `currentYaw - prevYaw` and get back the signed shortest arc from the previous yaw.
        /// </summary>
        public static float WrapDelta(float rawDelta)
        {
            // WHY the double-mod form: subtracting two angles in [-π, π] can reach [-2π, 2π],
            // and C#'s % keeps the sign of the dividend, so `((x + π) % 2π + 2π) % 2π - π`
            // keeps the result centered on zero regardless of input sign.
            const float TWO_PI = (float)(Math.PI * 2.0);
            // Example: 5° - 350° = -345° (about -6.02 rad). Adding π, taking a double mod and
            // subtracting π gives +15° (about +0.26 rad).
            return ((rawDelta + (float)Math.PI) % TWO_PI + TWO_PI) % TWO_PI - (float)Math.PI;
        }

        /// <summary>
        /// Advances a rotation probe's accumulator for one watch-tick. The probe owns the
        /// persistence and parameter selection; this helper owns the wrap-correct sign extraction
        /// and the reversal-tolerance trip semantics.
        /// </summary>
        /// <param name="currentYaw">Yaw reading this tick (radians) — observation.</param>
        /// <param name="prevYaw">Last-tick yaw; pass float.NaN on tick 0 to let helper init.</param>
        /// <param name="currentAccumRad">Probe's persisted accumulator entering this tick.</param>
        /// <param name="direction">-1 counts positive yaw deltas toward the spin, +1 counts negative yaw deltas.</param>
        /// <param name="reversalToleranceRad">Budget before the accumulator clears.</param>
        /// <param name="newPrevYaw">Value to persist forward into the next tick — equals currentYaw
        /// on every tick.</param>
        /// <param name="currentWrongBudgetRad">Persisted running counter for consecutive wrong-arc ticks.</param>
        /// <param name="newWrongBudgetRad">Updated budget persisted back. Zero when tick was correct-arc.</param>
        /// <param name="deltaSeconds">Elapsed seconds since the previous tick.</param>
        /// <param name="budgetDecayRadPerSec">Passive drain of the wrong-budget; zero disables it.</param>
        /// <param name="wrapFlipThresholdRad">Wrong-way deltas beyond this magnitude are treated as wrap noise.</param>
        /// <returns>Updated accumulator to persist — may be 0 if budget tripped past tolerance.</returns>
        public static float TickAccumulator(
            float currentYaw,
            float prevYaw,
            float currentAccumRad,
            int direction,
            float reversalToleranceRad,
            out float newPrevYaw,
            float currentWrongBudgetRad,
            out float newWrongBudgetRad,
            float deltaSeconds,
            float budgetDecayRadPerSec,
            float wrapFlipThresholdRad)
        {
            // NaN marks a tick with no baseline yet. The accumulator passes through unchanged and
            // the wrong-way budget resets.
            if (float.IsNaN(prevYaw))
            {
                // First tick: only establish the baseline.
                newPrevYaw = currentYaw;
                newWrongBudgetRad = 0f;
                return currentAccumRad;
            }

            var rawDelta = WrapDelta(currentYaw - prevYaw);

            // Flip-wrap suppression: a wrong-way delta larger than the threshold is taken as a
            // seam artefact and shifted by a full turn into the intended direction. Deltas
            // inside the threshold band pass through unchanged.
            if (direction == -1 && rawDelta < -wrapFlipThresholdRad)
                rawDelta += (float)(Math.PI * 2.0);
            else if (direction == +1 && rawDelta > wrapFlipThresholdRad)
                rawDelta -= (float)(Math.PI * 2.0);
            // Sign-normalise: negate unless direction is -1, so the branch below is always
            // "positive arc counts toward the intended spin direction."
            var spinArc = (direction == -1) ? rawDelta : -rawDelta;

            var acc = currentAccumRad;
            var wrong = currentWrongBudgetRad;

            // Passive decay of the wrong-budget, scaled by the real elapsed time, so a player who
            // pauses after turning the wrong way can recover instead of staying stuck near tolerance.
            // Clamped at zero: a soft recovery path, not a hard reset.
            if (budgetDecayRadPerSec > 0 && wrong > 0f)
                wrong = Math.Max(0f, wrong - budgetDecayRadPerSec * deltaSeconds);

            if (spinArc > 0f)
            {
                acc += spinArc;
                // Any forward tick clears the whole wrong-way budget, so only unbroken runs of
                // reversal can trip it.
                wrong = 0f;
            }
            else if (spinArc < 0f)
            {
                // Example: with a tolerance of 0.5, reversals of 0.3 and then 0.3 reach 0.6, and
                // the accumulator drops to 0.
                wrong += -spinArc;
                // The `>` (not `>=`) matters — exactly reaching tolerance does not yet clear.
                if (wrong > reversalToleranceRad)
                {
                    acc = 0f;
                    wrong = 0f;
                }
            }
            // spinArc == 0 is left as a no-op; callers who need "stationary-tick" accounting
            // should layer it on top rather than coupling it into the helper.

            newPrevYaw = currentYaw;
            newWrongBudgetRad = wrong;
            return acc;
        }
    }
}
