using System;
using RenteVo.Config;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.Shipwright;

/// <summary>
/// Detects the player spinning the wheel counterclockwise (left, -1 sign convention).
/// Reads player yaw and accumulates angular change, with wrap-crossing correction and
/// a reversal budget that tolerates small jiggles while rejecting wrong-direction spinning.
///
/// <para>
/// The accumulation is driven by <see cref="IFastTickProbe.OnFastTick"/>, NOT by the
/// per-second <see cref="OnTick"/> lifecycle, so the rotation is sampled often enough
/// to follow the player's motion.
/// </para>
/// </summary>
public class ShipwrightWheelLeftSpinProbe : IClueProbe, IFastTickProbe, IAdvancementCooldownOverride
{
    private readonly RitualConfig config;

    public string ClueId => "shipwright-wheel";
    public string RitualId => "shipwright-ritual";
    public bool IsInitialTrigger => false;
    public bool RequiresTick => true;
    public float CooldownHoursOverride => 0f;

    /// <summary>
    /// Sign convention for this probe. Left-spin (counterclockwise looking down) = -1.
    /// Subclasses overriding this to +1 become right-spin probes.
    /// </summary>
    protected virtual int Direction => -1;

    /// <summary>
    /// Action-stage value this probe is intended to fire on. Used by the IsThresholdMet
    /// guard so the probe only completes when the previous stage has been reached.
    /// </summary>
    protected virtual int IntendedActionStage => 1;

    public ShipwrightWheelLeftSpinProbe(RitualConfig config)
    {
        this.config = config;
    }

    /// <summary>
    /// Per-second lifecycle hook is a no-op for the spin probes — all sampling lives in
    /// <see cref="OnFastTick"/>.
    /// </summary>
    public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours)
    {
    }

    public void OnFastTick(IServerPlayer player, ClueProbeState state, float deltaSeconds)
    {
        var entity = player.Entity;

        float currentYaw = entity.Pos.Yaw;
        // Progress and the previous yaw are kept per player in the probe state, so one probe
        // instance can track several players at once.
        float accum = (float)state.Get(player.PlayerUID, KEY_ACCUM, 0.0);
        // NaN marks "no previous sample yet"; the first tick after a reset therefore has nothing
        // to diff against and only seeds the previous yaw.
        double? prev = state.Get(player.PlayerUID, KEY_PREV_YAW, double.NaN);
        float prevYaw = double.IsNaN(prev.Value) ? float.NaN : (float)prev.Value;
        float budget = (float)state.Get(player.PlayerUID, KEY_WRONG_BUDGET, 0.0);

        // Config values are in degrees but yaw is in radians, so every angle is converted before
        // reaching the accumulator; for example, 30° becomes about 0.524 rad.
        float tolerance = config.WheelSpinReversalToleranceDegrees * MathF.PI / 180f;
        float decayPerSec = config.WheelSpinReversalBudgetDecayDegreesPerSec * MathF.PI / 180f;
        float wrapFlipThreshold = config.WheelSpinWrapFlipThresholdDegrees * MathF.PI / 180f;

        accum = YawSpinMath.TickAccumulator(
            currentYaw, prevYaw, accum, Direction, tolerance,
            out var newPrev, budget, out var newBudget,
            deltaSeconds, decayPerSec, wrapFlipThreshold);

        // All three values are written back on every fast tick, so the next sample diffs against
        // this tick's yaw and budget.
        state.Set(player.PlayerUID, KEY_ACCUM, accum);
        state.Set(player.PlayerUID, KEY_PREV_YAW, newPrev);
        state.Set(player.PlayerUID, KEY_WRONG_BUDGET, newBudget);
    }

    public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
    {
        // Fires only when the ritual sits exactly one stage before this probe's stage, so left
        // (stage 1) must finish before right (stage 2) can count.
        if (currentActionStages != IntendedActionStage - 1) return false;
        double accum = state.Get(player.PlayerUID, KEY_ACCUM, 0.0);
        // Target is in radians; for example, 4 revolutions needs 4 × 2π ≈ 25.13 rad of accumulated
        // spin.
        double target = config.WheelSpinRevolutionsPerStep * 2 * Math.PI;
        return accum >= target;
    }

    public void ResetProgress(string playerUid, ClueProbeState state)
    {
        // Clears every key for this player, including the previous yaw, so the next tick starts
        // fresh.
        state.ResetPlayer(playerUid);
    }

    public virtual string GetProgressSummary(string playerUid, ClueProbeState state)
    {
        // Converts radians back to revolutions for display; for example, 12.57 rad shows as 2.0.
        double accum = state.Get(playerUid, KEY_ACCUM, 0.0) / (2 * Math.PI);
        double budget = state.Get(playerUid, KEY_WRONG_BUDGET, 0.0) * 180.0 / Math.PI;
        return $"{accum:F1}/{config.WheelSpinRevolutionsPerStep} rev (left), budget={budget:F0}°";
    }

    private const string KEY_ACCUM = "yawAccumRad";
    private const string KEY_PREV_YAW = "prevYaw";
    private const string KEY_WRONG_BUDGET = "wrongDirBudgetRad";
}

/// <summary>
/// Right-spin (clockwise, +1) sibling of <see cref="ShipwrightWheelLeftSpinProbe"/>.
/// Reuses all the accumulation/decay/wrap logic via sign-direction inversion.
/// </summary>
public class ShipwrightWheelRightSpinProbe : ShipwrightWheelLeftSpinProbe
{
    protected override int Direction => +1;
    protected override int IntendedActionStage => 2;

    public ShipwrightWheelRightSpinProbe(RitualConfig config) : base(config) { }

    public override string GetProgressSummary(string playerUid, ClueProbeState state)
    {
        // These keys must stay equal to the base class's private constants, or the summary reads
        // keys that are never written.
        double accum = state.Get(playerUid, "yawAccumRad", 0.0) / (2 * Math.PI);
        double budget = state.Get(playerUid, "wrongDirBudgetRad", 0.0) * 180.0 / Math.PI;
        // The target here is the literal 4 rather than the configured revolutions per step.
        return $"{accum:F1}/4 rev (right), budget={budget:F0}°";
    }
}
