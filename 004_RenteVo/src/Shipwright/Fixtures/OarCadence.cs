using System;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>
    /// The oar cycle's phase indexing. RA authors 2.5 s cycles; other packs may author
    /// a different length and the wire does not record which, so this is a convention
    /// rather than a protocol.
    /// </summary>
    public static class OarCadence
    {
        public const double CycleSeconds = 2.5;

        // The edges every RA oar animation is authored to, so the carve and the
        // auto-rowing share one set of edges instead of repeating the literals.
        public const double CatchStartSeconds = 1.35;
        /// <summary>
        /// Catch 1.35 s, drive 1.70 s, drive end 2.30 s of 2.5 s give phases 0.54, 0.68 and 0.92;
        /// each edge must stay above the one before it.
        /// </summary>
        public const double DriveStartSeconds = 1.70;
        public const double DriveEndSeconds = 2.30;
        public const double ReleaseEndSeconds = CycleSeconds;

        // Derived, not stated: the drive is the span between the two edges above.
        public const double DriveSpanSeconds = DriveEndSeconds - DriveStartSeconds;
        /// <summary>
        /// Shared with DragGraceSeconds, so both graces move together: 0.25 s is a phase of 0.1.
        /// </summary>
        public const double ReleaseGraceSeconds = 0.25;

        /// <summary>
        /// How long after the drive a reading still counts as the stroke in progress.
        /// </summary>
        public const double DragGraceSeconds = ReleaseGraceSeconds;
        /// <summary>
        /// 0.25 / 2.5 = 0.1 of a cycle.
        /// </summary>
        public const double DragGracePhase = DragGraceSeconds / CycleSeconds;

        /// <summary>Start of the release window: the drag grace before the drive's end.</summary>
        public const double ReleaseWindowStartSeconds = DriveEndSeconds - DragGraceSeconds;

        /// <summary>
        /// 2.5 s becomes 2500 ms; the cast truncates, so a cycle length with fractional
        /// milliseconds would lose them.
        /// </summary>
        public const long CycleMilliseconds = (long)(CycleSeconds * 1000);
        public const double CatchStart = CatchStartSeconds / CycleSeconds;
        public const double DriveStart = DriveStartSeconds / CycleSeconds;
        public const double DriveEnd = DriveEndSeconds / CycleSeconds;
        public const double ReleaseEnd = ReleaseEndSeconds / CycleSeconds;
        public const double DriveSpan = DriveSpanSeconds / CycleSeconds;
        /// <summary>
        /// (2.30 - 0.25) / 2.5 = 0.82, which sits inside the drive that runs from 0.68 to 0.92.
        /// </summary>
        public const double ReleaseWindowStart = ReleaseWindowStartSeconds / CycleSeconds;

        /// <summary>
        /// Cycle phase in [0, 1) from elapsed seconds.
        /// </summary>
        public static double PhaseFromElapsed(double elapsedSeconds)
        {
            // CycleSeconds, not a literal second: a 1 s wrap would mis-phase every
            // stroke of a 2.5 s oar animation.
            double elapsed = elapsedSeconds % CycleSeconds;
            // C# % keeps the sign of the dividend, so a reading from before the epoch gives a
            // negative remainder; e.g. -0.5 s becomes 2.0 s, phase 0.8.
            if (elapsed < 0)
            {
                elapsed += CycleSeconds;
            }
            return elapsed / CycleSeconds;
        }

        /// <summary>
        /// Phase from wall-clock time against the cycle epoch a client last received.
        /// </summary>
        public static double PhaseFromEpoch(long nowMs, long epochMs)
        {
            // A negative difference, from an epoch ahead of the local clock, still maps into [0,
            // 1) through PhaseFromElapsed.
            return PhaseFromElapsed((nowMs - epochMs) / 1000.0);
        }

        /// <summary>
        /// Whether the phase is inside the RA oar drive. The high edge is excluded.
        /// </summary>
        public static bool IsInDrive(double phase)
        {
            return phase >= DriveStart && phase < DriveEnd;
        }

        /// <summary>
        /// Phase span of [from, to) that falls inside the drive, for a linear sweep.
        /// </summary>
        public static double DriveOverlap(double fromPhase, double toPhase)
        {
            // Clamps the sweep to the drive; it assumes fromPhase <= toPhase, so a sweep that
            // wraps past 1 has to be split by the caller.
            double start = Math.Max(fromPhase, DriveStart);
            double end = Math.Min(toPhase, DriveEnd);
            // A sweep entirely outside the drive gives 0, never a negative span.
            return end > start ? end - start : 0;
        }
    }
}
