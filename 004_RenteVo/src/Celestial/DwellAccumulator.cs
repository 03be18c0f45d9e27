using System;

namespace RenteVo.Celestial;

/// <summary>
/// <para>
/// A forgiving dwell timer: counts up while the gaze stays in the cone, holds during a short look away,
/// and drains to zero once a look away outlasts the grace period.
/// </para>
/// <para>Deterministic in delta-time.</para>
/// </summary>
/// <remarks>
/// This struct takes the caller's <c>dt</c> at face value — no clamp here; any clamp belongs to the
/// tick caller.
/// </remarks>
public struct DwellAccumulator
{
    /// <summary>
    /// Dwell required to complete, in seconds.
    /// </summary>
    private readonly double ta;

    /// <summary>The grace quantum, in seconds.</summary>
    private readonly double tb;

    private double _dwellSeconds;
    private double _graceDebtSeconds;

    /// <summary>The dwell target length ("Ta") this accumulator was built with.</summary>
    public readonly double DwellTargetSeconds => ta;

    /// <summary>The grace quantum ("Tb") this accumulator was built with, in seconds.</summary>
    public readonly double GraceSeconds => tb;

    /// <summary>
    /// Builds an empty accumulator for one dwell.
    /// </summary>
    /// <param name="dwellTargetSeconds">Dwell required to complete ("Ta"); clamped to a 0.05 s floor so a Ta of zero is not complete from the start.</param>
    /// <param name="graceSeconds">Grace quantum ("Tb") in seconds; negatives clamp to zero (every look-away resets).</param>
    public DwellAccumulator(double dwellTargetSeconds, double graceSeconds)
    {
        // The 0.05 s floor also keeps the division in Progress01 away from zero.
        ta = Math.Max(0.05, dwellTargetSeconds);
        tb = Math.Max(0d, graceSeconds);
        _dwellSeconds = 0d;
        _graceDebtSeconds = 0d;
    }

    /// <summary>How much dwell has accumulated so far, in seconds.</summary>
    public double DwellSeconds => _dwellSeconds;

    /// <summary>Accumulated dwell as a 0–1 share of the Ta target, clamped at 1.</summary>
    public double Progress01 => Math.Min(1d, _dwellSeconds / DwellTargetSeconds);

    /// <summary>
    /// Whether accumulated dwell has reached the Ta target.
    /// </summary>
    public bool Completed => _dwellSeconds >= DwellTargetSeconds;

    /// <summary>Whether no dwell has accumulated — true at construction and after every drain or reset.</summary>
    public bool IsIdle => _dwellSeconds <= 0d;

    /// <summary>
    /// The look lands inside the cone: adds <paramref name="dtSeconds"/> to the dwell and clears the
    /// grace debt. Non-positive <paramref name="dtSeconds"/> is ignored.
    /// </summary>
    public void AddInCone(double dtSeconds)
    {
        if (dtSeconds <= 0)
            return;
        _dwellSeconds += dtSeconds;
        // Any in-cone look wipes the whole grace debt, so separate short look-aways never add up.
        _graceDebtSeconds = 0d;
    }

    /// <summary>
    /// The look lands outside the cone. While dwell exists, the look-away time is added to a grace
    /// debt; once that debt exceeds <see cref="GraceSeconds"/>, the dwell and the debt drop to zero.
    /// No-op at idle or for non-positive <paramref name="dtSeconds"/>.
    /// </summary>
    public void AddOutOfCone(double dtSeconds)
    {
        if (dtSeconds <= 0)
            return;
        // At idle there is no dwell to protect, so a look-away is not counted as debt.
        if (_dwellSeconds <= 0)
            return;
        _graceDebtSeconds += dtSeconds;
        // The debt must strictly exceed the grace. For example, with tb = 1 s, two 0.6 s
        // look-aways make 1.2 s and drain; a total of exactly 1.0 s keeps the dwell.
        if (_graceDebtSeconds > GraceSeconds)
        {
            // After draining, the dwell starts over from zero, and Completed does not latch.
            _dwellSeconds = 0d;
            _graceDebtSeconds = 0d;
        }
    }

    /// <summary>Drops all accumulated dwell and grace debt, the same as constructing a fresh instance.</summary>
    public void Reset()
    {
        _dwellSeconds = 0d;
        _graceDebtSeconds = 0d;
    }
}
