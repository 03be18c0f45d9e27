/*
 * Tracks one rower's strokes against a shared cadence whose cycles are marked by an epoch value
 * and a phase from 0 to 1. TickWhileManned is called every tick. It detects presses and releases
 * of the forward key, records the catch phase, adds up how much of the drive span the key was
 * held, and grades the stroke on release, on a cycle boundary, or when a carried stroke drags. The
 * grade comes back as an OarStrokeTick. Static helpers turn that tick, or the running credit from
 * TakeDueCredit, into an impulse, scale it by crew size, and build HUD packets.
 */
using System;
using System.Numerics;
using RenteVo.Systems;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Fixtures;

public class OarStrokeCore
{
    public const float BaseImpulseForwardSpeed = 3.0f;

    public const long FullStrokeMasteryCredit = 100;

    public const double ShortCoverageThreshold = 0.5;

    public const double CleanCoverageThreshold = 0.85;

    public const double TogetherCoverageThreshold = 0.5;

    public const float CatchFactorClean = 1.0f;

    public const float CatchFactorLate = 0.85f;

    public const float CatchFactorCrab = 0.70f;

    public const float ReleaseFactorClean = 1.0f;

    public const float ReleaseFactorEarly = 0.90f;

    public const float ReleaseFactorDragged = 0.85f;

    public const float DragDampingFactor = 0.97f;

    public const int MissesBeforeWaiting = 2;

    public const double StrokePeriodSeconds = 2.0;

    public const double BarTotalSeconds = 2.5;

    public static readonly float[] ImpulseMultiplierByBand = { 1.0f, 1.1f, 1.25f, 1.4f };

    public static readonly float[] CrewSizeImpulseScale = { 2.6f, 2.6f, 2.4f, 2.2f, 2.0f };

    /// <summary>
    /// Zero or negative crews use the one-rower entry. One rower gives 2.6, two give 2.4, three
    /// give 2.2, and four or more stay at 2.0.
    /// </summary>
    public static float CrewSizeScaleFor(int activeRowers)
    {
        if (activeRowers <= 0) return CrewSizeImpulseScale[1];
        int idx = Math.Min(activeRowers, CrewSizeImpulseScale.Length - 1);
        return CrewSizeImpulseScale[idx];
    }

    private OarRowingHudPhase _hudPhase = OarRowingHudPhase.Hidden;
    private bool _previousForwardKey;
    private int _consecutiveMisses;
    private double _lastStrokeTimeSeconds;

    /// <summary>
    /// An epoch of 0 means none has been seen yet, so the next nonzero epoch does not count as a
    /// cycle boundary.
    /// </summary>
    private long _lastSeenEpoch;
    private double _lastPhaseSample;

    /// <summary>
    /// A catch or release phase of -1 means none has been recorded this cycle. _gradedThisCycle
    /// blocks a second grade until the accumulators are reset.
    /// </summary>
    private double _catchPhase = -1;
    private double _releasePhase = -1;
    private double _driveHeldPhase;
    private bool _gradedThisCycle;

    /// <summary>
    /// Set when the key is still held as an epoch ends. The stroke is then graded early in the next
    /// epoch instead of being closed at the boundary.
    /// </summary>
    private bool _carriedOpenStroke;

    /// <summary>
    /// Holds the part of DriveCreditSoFar that TakeDueCredit has already paid out. It is cleared
    /// together with the other cycle accumulators.
    /// </summary>
    private double _settledCredit;

    public OarRowingHudPhase Phase => _hudPhase;

    public double LastStrokeTimeSeconds
    {
        get => _lastStrokeTimeSeconds;
        set => _lastStrokeTimeSeconds = value;
    }

    /// <summary>
    /// Held drive phase divided by the 0.24-wide drive span, then clamped; for example, 0.12 held
    /// gives 0.5.
    /// </summary>
    public double CoverageSoFar => ClampCoverage(_driveHeldPhase / 0.24);

    public double DriveCreditSoFar => CoverageSoFar * CatchFactorFor(_catchPhase);

    public double SettledCredit => _settledCredit;

    /// <summary>
    /// Pays out only the credit earned since the last call: owed amounts of 0.4 and then 0.7 return
    /// 0.4 and then 0.3. If the owed amount drops, the call returns 0 and lowers the settled mark.
    /// </summary>
    public double TakeDueCredit()
    {
        double owed = DriveCreditSoFar;
        double due = owed - _settledCredit;
        _settledCredit = owed;
        return due > 0 ? due : 0;
    }

    public void ResetOnDismount()
    {
        _hudPhase = OarRowingHudPhase.Hidden;
        _previousForwardKey = false;
        _consecutiveMisses = 0;
        _lastStrokeTimeSeconds = 0;
        _lastSeenEpoch = 0;
        _carriedOpenStroke = false;
        ResetCycleAccumulators();
        _lastPhaseSample = 0;
    }

    public OarStrokeTick TickWhileManned(
        bool controlsAvailable,
        bool forwardKey,
        double nowSeconds,
        long cadenceEpochMs,
        double cadencePhase)
    {
        // Forgetting the remembered key state means a key still held when controls return counts
        // as a fresh press.
        if (!controlsAvailable)
        {
            _previousForwardKey = false;
            return OarStrokeTick.Nothing;
        }

        bool wasForwardKey = _previousForwardKey;
        bool forwardKeyRisingEdge = forwardKey && !wasForwardKey;
        bool forwardKeyFallingEdge = !forwardKey && wasForwardKey;
        _previousForwardKey = forwardKey;

        if (_hudPhase == OarRowingHudPhase.Hidden)
        {
            _hudPhase = OarRowingHudPhase.Waiting;
        }

        // With no running cadence, a press enrols the rower with no catch and tells the caller to
        // start the cadence.
        if (cadenceEpochMs == 0 || cadencePhase < 0.0)
        {
            _lastSeenEpoch = 0;
            if (forwardKeyRisingEdge)
            {
                Enrol(-1.0);
                return OarStrokeTick.StartCadence();
            }
            return OarStrokeTick.Packet(OarStrokeQuality.None);
        }

        OarStrokeTick? broken = null;
        if (_lastSeenEpoch != cadenceEpochMs)
        {
            // The first epoch after none only records itself; a later change of epoch closes the
            // old cycle.
            bool boundary = _lastSeenEpoch != 0;
            _lastSeenEpoch = cadenceEpochMs;

            if (boundary)
            {
                // If the key was held into the boundary on an active, ungraded cycle, the
                // accumulators are kept, the drive overlap is added up to phase 1.0, and the
                // stroke is carried. Otherwise the cycle is closed and cleared.
                bool carry = _hudPhase == OarRowingHudPhase.Active
                             && !_gradedThisCycle
                             && wasForwardKey;
                if (carry)
                {
                    IntegrateHeld(_lastPhaseSample, 1.0);
                    _carriedOpenStroke = true;
                }
                else
                {
                    if (_hudPhase == OarRowingHudPhase.Active && !_gradedThisCycle)
                    {
                        broken = CloseUngradedCycle(nowSeconds);
                    }
                    ResetCycleAccumulators();
                }
            }
            _lastPhaseSample = 0.0;
        }

        if (_carriedOpenStroke)
        {
            // A carried stroke is graded when the key is released, or graded as dragged once the
            // new phase passes 0.10 with the key still held. Its accumulators are not reset, so
            // _gradedThisCycle stays true for the rest of this epoch.
            bool rolledOver = cadencePhase > 0.10;
            _lastPhaseSample = cadencePhase;
            if (forwardKeyFallingEdge || rolledOver)
            {
                _carriedOpenStroke = false;
                _releasePhase = 1.0;
                return GradeStroke(nowSeconds, dragged: rolledOver);
            }
            return OarStrokeTick.Packet(OarStrokeQuality.None);
        }

        bool strokeStartsNow = forwardKeyRisingEdge;
        // Holding the key as the phase rises into the range 0.54 to 0.68 also starts a stroke, so
        // pressing early and holding still catches in the window.
        if (!strokeStartsNow && forwardKey
            && _lastPhaseSample < 0.54
            && cadencePhase >= 0.54
            && cadencePhase < 0.6799999999999999)
        {
            strokeStartsNow = true;
        }

        if (strokeStartsNow)
        {
            // A waiting rower enrols on this press; an active rower only records the first catch
            // of the cycle.
            if (_hudPhase == OarRowingHudPhase.Waiting)
            {
                Enrol(cadencePhase);
            }
            else if (!_gradedThisCycle && _catchPhase < 0)
            {
                _catchPhase = cadencePhase;
            }
        }

        // Overlap is added between consecutive samples only while the key is held after a catch,
        // so time before the catch earns nothing.
        if (forwardKey && !_gradedThisCycle && _catchPhase >= 0)
        {
            IntegrateHeld(_lastPhaseSample, cadencePhase);
        }
        _lastPhaseSample = cadencePhase;

        if (forwardKeyFallingEdge && _hudPhase == OarRowingHudPhase.Active && !_gradedThisCycle)
        {
            // Letting go before any drive overlap and before about 0.68 cancels the catch, so a
            // later press can catch again in the same cycle.
            if (_driveHeldPhase <= 0.0 && cadencePhase < 0.6799999999999999)
            {
                _catchPhase = -1;
                _releasePhase = -1;
            }
            else
            {
                // A release at or after 0.82 is graded at once. An earlier release is kept and
                // later graded as early through CloseUngradedCycle when the epoch ends. A
                // broken-cycle tick from the same call is returned first.
                _releasePhase = cadencePhase;
                if (cadencePhase >= 0.82 && _catchPhase >= 0)
                {
                    OarStrokeTick graded = GradeStroke(nowSeconds, false);
                    return broken ?? graded;
                }
            }
        }

        if (broken.HasValue) return broken.Value;
        return OarStrokeTick.Packet(OarStrokeQuality.None);
    }

    /// <summary>
    /// Marks the cycle graded, clears the miss streak, and stamps the stroke time. A dragged stroke
    /// always gets ReleaseFactorDragged, and CountsTogether needs coverage of at least 0.5.
    /// </summary>
    private OarStrokeTick GradeStroke(double nowSeconds, bool dragged)
    {
        _gradedThisCycle = true;
        _consecutiveMisses = 0;
        _lastStrokeTimeSeconds = nowSeconds;

        double coverage = ClampCoverage(_driveHeldPhase / 0.24);
        float catchFactor = CatchFactorFor(_catchPhase);
        float releaseFactor = dragged ? ReleaseFactorDragged : ReleaseFactorFor(_releasePhase);
        OarStrokeQuality quality = ClassifyStroke(coverage, dragged);

        return OarStrokeTick.Graded(quality, coverage, catchFactor, releaseFactor, dragged,
                                    countsTogether: coverage >= TogetherCoverageThreshold);
    }

    /// <summary>
    /// A cycle that ends with no catch counts as a miss. Two misses in a row send the rower back to
    /// Waiting and zero the stroke time. A cycle that has a catch is graded instead.
    /// </summary>
    private OarStrokeTick CloseUngradedCycle(double nowSeconds)
    {
        if (_catchPhase < 0)
        {
            _gradedThisCycle = true;
            _consecutiveMisses++;
            if (_consecutiveMisses >= MissesBeforeWaiting)
            {
                _hudPhase = OarRowingHudPhase.Waiting;
                _consecutiveMisses = 0;
                _lastStrokeTimeSeconds = 0.0;
            }
            return OarStrokeTick.Packet(OarStrokeQuality.Missed);
        }
        return GradeStroke(nowSeconds, dragged: false);
    }

    /// <summary>
    /// Checks in this order: dragged; a catch before 0.54 is Crab; coverage under 0.5 is Short.
    /// Clean needs coverage of 0.85 or more, a catch from 0.54 to 0.68 and a release from 0.82 to
    /// 1.0. Anything else is Good, such as a catch at 0.7 with full coverage.
    /// </summary>
    private OarStrokeQuality ClassifyStroke(double coverage, bool dragged)
    {
        if (dragged) return OarStrokeQuality.Dragged;

        if (_catchPhase >= 0 && _catchPhase < 0.54)
            return OarStrokeQuality.Crab;
        if (coverage < ShortCoverageThreshold)
            return OarStrokeQuality.Short;

        bool cleanCatch = IsCleanCatch(_catchPhase);
        bool cleanRelease = IsCleanRelease(_releasePhase);
        if (coverage >= CleanCoverageThreshold && cleanCatch && cleanRelease)
            return OarStrokeQuality.Clean;
        return OarStrokeQuality.Good;
    }

    private static bool IsCleanCatch(double catchPhase)
        => catchPhase >= 0.54 && catchPhase < 0.6799999999999999;

    private static bool IsCleanRelease(double releasePhase)
        => releasePhase >= 0.82 && releasePhase <= 1.0;

    /// <summary>
    /// No catch (-1) or a catch before 0.54 gives 0.70, a catch inside the window gives 1.0, and a
    /// catch at about 0.68 or later gives 0.85.
    /// </summary>
    private static float CatchFactorFor(double catchPhase)
    {
        if (catchPhase < 0) return CatchFactorCrab;
        if (catchPhase < 0.54) return CatchFactorCrab;
        if (catchPhase < 0.6799999999999999) return CatchFactorClean;
        return CatchFactorLate;
    }

    private static float ReleaseFactorFor(double releasePhase)
        => IsCleanRelease(releasePhase) ? ReleaseFactorClean : ReleaseFactorEarly;

    private void IntegrateHeld(double fromPhase, double toPhase)
    {
        _driveHeldPhase += OarCadence.DriveOverlap(fromPhase, toPhase);
    }

    /// <summary>
    /// Enrolling before 0.54 leaves the catch to the held-key crossing in TickWhileManned.
    /// Enrolling inside the window catches at once. Enrolling past the window marks the cycle
    /// graded, so the rower sits it out.
    /// </summary>
    private void Enrol(double cadencePhase)
    {
        _hudPhase = OarRowingHudPhase.Active;
        _consecutiveMisses = 0;
        _carriedOpenStroke = false;
        ResetCycleAccumulators();
        if (cadencePhase < 0.0) return;
        if (cadencePhase < 0.54) return;
        if (cadencePhase < 0.6799999999999999) _catchPhase = cadencePhase;
        else _gradedThisCycle = true;
    }

    private void ResetCycleAccumulators()
    {
        _driveHeldPhase = 0;
        _catchPhase = -1;
        _releasePhase = -1;
        _gradedThisCycle = false;
        _settledCredit = 0;
    }

    private static double ClampCoverage(double v) => Math.Clamp(v, 0.0, 1.0);

    /// <summary>
    /// Multiplies 3.0 by the band multiplier, the clamped coverage and both factors. Band 2 with
    /// full coverage and clean factors gives 3.0 * 1.25 = 3.75, and bands outside 0 to 3 use the
    /// nearest end.
    /// </summary>
    public static float ImpulseMagnitude(
        int playerBand,
        double coverage,
        float catchFactor,
        float releaseFactor)
    {
        int bandIdx = Math.Clamp(playerBand, 0, ImpulseMultiplierByBand.Length - 1);
        float bandMultiplier = ImpulseMultiplierByBand[bandIdx];
        double clampedCoverage = ClampCoverage(coverage);
        return (float)(BaseImpulseForwardSpeed * bandMultiplier
                       * clampedCoverage * catchFactor * releaseFactor);
    }

    public static float ImpulseMagnitude(int playerBand, in OarStrokeTick tick)
        => ImpulseMagnitude(playerBand, tick.Coverage, tick.CatchFactor, tick.ReleaseFactor);

    /// <summary>
    /// For example, 3.75 with two active rowers gives 3.75 * 2.4 = 9.0.
    /// </summary>
    public static float CrewScaledImpulse(int playerBand, in OarStrokeTick tick, int activeRowers)
        => ImpulseMagnitude(playerBand, tick) * CrewSizeScaleFor(activeRowers);

    /// <summary>
    /// Applies no catch or release factor, because credit from TakeDueCredit already includes the
    /// catch factor. Band 0, a delta of 0.2 and one rower give 3.0 * 1.0 * 0.2 * 2.6 = 1.56.
    /// </summary>
    public static float DriveImpulseIncrement(int playerBand, double creditDelta, int activeRowers)
    {
        if (creditDelta <= 0) return 0f;
        int bandIdx = Math.Clamp(playerBand, 0, ImpulseMultiplierByBand.Length - 1);
        return (float)(BaseImpulseForwardSpeed * ImpulseMultiplierByBand[bandIdx]
                       * Math.Clamp(creditDelta, 0.0, 1.0) * CrewSizeScaleFor(activeRowers));
    }

    /// <summary>
    /// Coverage of 0.734 gives round(73.4) = 73.
    /// </summary>
    public static long MasteryCredit(double coverage)
        => (long)Math.Round(FullStrokeMasteryCredit * ClampCoverage(coverage));

    public OarRowingHudPacket BuildHudPacket(
        double cadencePhase,
        bool isFunctional,
        OarStrokeQuality strokeQuality,
        int togetherCount = 0)
    {
        // Phase is scaled onto the 2.5 s bar, so phase 0.5 shows 1.25 s. The markers at 1.35, 1.7
        // and 2.3 s fall at phases 0.54, 0.68 and 0.92, which are the catch window and the end of
        // the 0.24-wide drive.
        double elapsed = cadencePhase >= 0.0
            ? Math.Clamp(cadencePhase, 0.0, 1.0) * BarTotalSeconds
            : 0.0;

        return new OarRowingHudPacket
        {
            Phase = (byte)_hudPhase,
            ElapsedSinceStrokeSeconds = elapsed,
            BarTotalSeconds = BarTotalSeconds,
            YellowEarlyStartSeconds = 1.35,
            GreenStartSeconds = 1.7,
            GreenEndSeconds = 2.3,
            YellowLateEndSeconds = BarTotalSeconds,
            IsFunctional = isFunctional,
            LastStrokeQuality = (byte)strokeQuality,
            TogetherCount = (byte)Math.Clamp(togetherCount, 0, 255)
        };
    }

    /// <summary>
    /// Leaves elapsed time, quality and count unset, and keeps the same bar markers as
    /// BuildHudPacket.
    /// </summary>
    public static OarRowingHudPacket BuildHiddenPacket() => new OarRowingHudPacket
    {
        Phase = (byte)OarRowingHudPhase.Hidden,
        BarTotalSeconds = BarTotalSeconds,
        YellowEarlyStartSeconds = 1.35,
        GreenStartSeconds = 1.7,
        GreenEndSeconds = 2.3,
        YellowLateEndSeconds = BarTotalSeconds
    };
}

/// <summary>
/// Holds the immutable result of one TickWhileManned call. It is built only through the factories
/// below, and its factors stay at 1 unless a grade fired.
/// </summary>
public readonly struct OarStrokeTick
{
    public readonly bool SendPacket;
    public readonly OarStrokeQuality PacketQuality;
    public readonly bool HitFired;
    public readonly double Coverage;
    public readonly float CatchFactor;
    public readonly float ReleaseFactor;
    public readonly bool Dragged;
    public readonly bool CountsTogether;
    public readonly bool StartsCadence;

    private OarStrokeTick(bool sendPacket, OarStrokeQuality quality,
                          bool hitFired, double coverage,
                          float catchFactor, float releaseFactor, bool dragged,
                          bool countsTogether, bool startsCadence)
    {
        SendPacket = sendPacket;
        PacketQuality = quality;
        HitFired = hitFired;
        Coverage = coverage;
        CatchFactor = catchFactor;
        ReleaseFactor = releaseFactor;
        Dragged = dragged;
        CountsTogether = countsTogether;
        StartsCadence = startsCadence;
    }

    /// <summary>
    /// Nothing is the only kind with SendPacket false; only Graded sets HitFired.
    /// </summary>
    public static OarStrokeTick Nothing => new OarStrokeTick(false,
        OarStrokeQuality.None, false, 0.0, 1f, 1f, false, false, false);

    public static OarStrokeTick Packet(OarStrokeQuality quality)
        => new OarStrokeTick(true, quality, false, 0.0, 1f, 1f, false, false, false);

    public static OarStrokeTick StartCadence()
        => new OarStrokeTick(true, OarStrokeQuality.None, false, 0.0, 1f, 1f, false,
                             false, true);

    public static OarStrokeTick Graded(
        OarStrokeQuality quality,
        double coverage,
        float catchFactor,
        float releaseFactor,
        bool dragged,
        bool countsTogether)
        => new OarStrokeTick(true, quality, true, coverage,
                             catchFactor, releaseFactor, dragged, countsTogether, false);
}

/// <summary>
/// Holds the outcome of an oar water probe. Dry sets all three fields to -1, and a reach of 0 also
/// counts as not wet.
/// </summary>
public readonly struct OarWaterProbeResult
{
    public static readonly OarWaterProbeResult Dry = new(-1, -1, -1);

    public readonly int Reach;

    public readonly int DirIndex;

    public readonly int RayIndex;

    public OarWaterProbeResult(int reach, int dirIndex, int rayIndex)
    {
        Reach = reach;
        DirIndex = dirIndex;
        RayIndex = rayIndex;
    }

    public bool IsWet => Reach > 0;
}
