using System;
using RenteVo.Totem;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.SpiritJourney;

// Assigned animal: Spirhound (Ironfang). Journey: ironfang — "Hunter of the Hinterlands".
// Behavior: relentless, cunning pack hunter — ambush from shadows, sustain a
//           prolonged pursuit across the long hours of the night, regroup and
//           recover at a point of reflection, then press the hunt through a
//           frenzied turning of the world.
// Engine capability: stage condition stack (ruin adjacency, time of day,
//           moon phase, deep-underground elevation, temporal storms), accumulator
//           probes for kill-window counting, kill-to-sit transition tracking
//           for the kill-then-sit clause, melee-kill probe with direct-attacker gate.
// Reason: a stage ladder that climbs from a low-stakes warmup kill at any time,
//           through a cold-night melee kill, into the prolonged-chase mini-game
//           (4 melee kills within 60 real seconds), reaching
//           the capstone — a melee kill followed by a 20s sit during a temporal storm.
// Key design decisions:
//   - Stage 0: any melee kill credited to the player as direct attacker.
//   - Stages 1-2: a kill counts if the cached stage conditions are met, or if a
//     fresh evaluation at the moment of the kill passes.
//   - Stage 1: a melee kill while the stage conditions are met.
//   - Stage 2: 4 qualifying melee kills within 60 real-time seconds.
//   - Stage 3: kill-then-sit transition with 10s arming deadline and 15s continuous seat.
//
// IronfangJourneyStage3Probe and IronfangJourneyStage4Probe implement the
// "kill THEN sit" gate with a real-time arming deadline and a fresh 15s/20s continuous seat.

/// <summary>
/// Stage 0: player-only attacker authority + <see cref="SpiritJourneyStateProbe"/> scaffolding.
/// </summary>
internal static class IronfangMeleeHelper
{
    /// <summary>
    /// A kill is valid only for a non-player victim with loaded properties and a direct player
    /// attacker on its death damage source.
    /// </summary>
    public static bool IsValidMeleeKill(Entity victim)
    {
        if (victim is EntityPlayer) return false;
        if (victim.Properties == null) return false;
        return Compat.DamageAttribution.GetDirectPlayerAttacker(
            victim.DespawnReason?.DamageSourceForDeath, victim) != null;
    }
}

public class IronfangJourneyStage0Probe : SpiritJourneyStateProbe, IEntityKillProbe
{
    public IronfangJourneyStage0Probe() : base("ironfang", stage: 0, requiresTickSampling: false) { }

    public void OnEntityKilled(IServerPlayer player, Entity victim, ClueProbeState state)
    {
        if (!IronfangMeleeHelper.IsValidMeleeKill(victim)) return;

        SetThresholdMet(player.PlayerUID, state);
    }

    public override void OnTick(IServerPlayer player, ClueProbeState state,
        float deltaSeconds, double deltaGameHours) { }

    public override string GetProgressSummary(string playerUid, ClueProbeState state)
    {
        bool triggered = state.Get(playerUid, KEY_THRESHOLD_MET) >= 1.0;
        return triggered
            ? "threshold met (pending advancement)"
            : "awaiting any melee kill";
    }

    public override string GetTestRecipe() =>
        "Kill any hostile mob in melee combat (anywhere, any time).";
}

/// <summary>
/// Stage 1: melee kill in cold, sparse woodland at night.
/// </summary>
public class IronfangJourneyStage1Probe : SpiritJourneyStateProbe, IEntityKillProbe
{
    public IronfangJourneyStage1Probe() : base("ironfang", stage: 1, requiresTickSampling: false) { }

    public void OnEntityKilled(IServerPlayer player, Entity victim, ClueProbeState state)
    {
        if (!IronfangMeleeHelper.IsValidMeleeKill(victim)) return;

        // The cached flag is tried first. Because these stages do not tick, the flag may be stale,
        // so a fresh evaluation at the kill serves as a fallback.
        if (!AreConditionsMet(player.PlayerUID, state)
            && !EvaluateStageConditions(player.Entity, player.Entity.World).AllPassed) return;

        SetThresholdMet(player.PlayerUID, state);
    }

    public override void OnTick(IServerPlayer player, ClueProbeState state,
        float deltaSeconds, double deltaGameHours) { }

    public override string GetProgressSummary(string playerUid, ClueProbeState state)
    {
        bool triggered = state.Get(playerUid, KEY_THRESHOLD_MET) >= 1.0;
        return triggered
            ? "threshold met (pending advancement)"
            : "awaiting melee kill in cold sparse woodland at night";
    }

    public override string GetTestRecipe() =>
        "Kill a hostile mob in melee while conditions are met.";
}

/// <summary>
/// Stage 2: four qualifying melee kills within 60 real-time seconds
/// fire the threshold.
/// </summary>
public class IronfangJourneyStage2Probe : SpiritJourneyStateProbe, IEntityKillProbe
{
    private const int REQUIRED_KILLS = 4;
    private const double WINDOW_SECONDS = 60.0;

    /// <summary>
    /// The "s2_" prefix keeps this accumulator's keys separate from other per-player entries in the
    /// same state.
    /// </summary>
    private readonly KillCountInWindowAccumulator _killAccum =
        new KillCountInWindowAccumulator("s2_");

    public IronfangJourneyStage2Probe() : base("ironfang", stage: 2, requiresTickSampling: false) { }

    public void OnEntityKilled(IServerPlayer player, Entity victim, ClueProbeState state)
    {
        if (!IronfangMeleeHelper.IsValidMeleeKill(victim)) return;

        if (!AreConditionsMet(player.PlayerUID, state)
            && !EvaluateStageConditions(player.Entity, player.Entity.World).AllPassed) return;

        // TickCount64 is machine uptime in milliseconds. It gives a monotonic real-time clock, so
        // the 60s window ignores game-time speed and sleeping; 65000 ms becomes 65.0 s.
        double now = System.Environment.TickCount64 / 1000.0;
        // Only kills that already passed the melee and condition checks are recorded in the
        // window.
        var killCount = _killAccum.RecordKill(now, WINDOW_SECONDS, player.PlayerUID, state);
        if (killCount >= REQUIRED_KILLS)
            SetThresholdMet(player.PlayerUID, state);
    }

    public override void OnTick(IServerPlayer player, ClueProbeState state,
        float deltaSeconds, double deltaGameHours) { }

    public override void ResetProgress(string playerUid, ClueProbeState state)
    {
        // The accumulator entries are cleared before the base reset so a restarted stage cannot
        // count old kills.
        _killAccum.Clear(playerUid, state);
        base.ResetProgress(playerUid, state);
    }

    public override string GetProgressSummary(string playerUid, ClueProbeState state)
    {
        if (state.Get(playerUid, KEY_THRESHOLD_MET) >= 1.0)
            return "threshold met (pending advancement)";

        // The count uses the same clock and window as recording, so the summary matches what a
        // kill would see.
        double now = System.Environment.TickCount64 / 1000.0;
        int count = _killAccum.GetCountInWindow(now, WINDOW_SECONDS, playerUid, state);
        return $"{count}/{REQUIRED_KILLS} kills in last 60s "
             + "(deep underground, new moon required)";
    }

    public override string GetTestRecipe() =>
        $"Kill {REQUIRED_KILLS} hostile mobs in melee within 60 real-time seconds.";
}

/// <summary>
/// Stage 3: melee kill followed by a 10s arming deadline and 15s continuous seat.
/// Conditions are evaluated each tick; a kill is only recorded while they hold,
/// and the seat only completes the stage while they still hold.
/// </summary>
public class IronfangJourneyStage3Probe : SpiritJourneyStateProbe, IEntityKillProbe
{
    private const double SIT_DEADLINE_REAL_SECONDS = 10.0;
    private const double REQUIRED_SIT_SECONDS = 15.0;
    private readonly KillToSitTransitionTracker _kst = new();

    public IronfangJourneyStage3Probe() : base("ironfang", stage: 3, requiresTickSampling: true) { }

    public override void OnTick(IServerPlayer player, ClueProbeState state,
        float deltaSeconds, double deltaGameHours)
    {
        var uid = player.PlayerUID;
        // Re-evaluating conditions every tick refreshes the cached flag that OnEntityKilled reads.
        bool conditionsMet = EvaluateAndSetFlag(player, state);

        // The tracker is advanced every tick even when conditions fail, so the kill and sit timers
        // keep running. Only the completion check requires the conditions to hold.
        bool sitting = SpiritJourneyEvaluator.IsSeated(player.Entity);
        double worldTotalHours = player.Entity.World.Calendar.TotalHours;
        var calendar = player.Entity.World.Calendar!;
        double scale = calendar.SpeedOfTime * calendar.CalendarSpeedMul;
        // This turns the real-seconds deadline into game hours. With scale 60, 10 real s becomes
        // 10*60/3600 = 0.1667 game hours.
        double deadlineHours = SIT_DEADLINE_REAL_SECONDS * scale / 3600.0;
        if (_kst.OnTick(sitting, worldTotalHours, deltaSeconds, deadlineHours,
            REQUIRED_SIT_SECONDS, uid, state) && conditionsMet)
        {
            SetThresholdMet(uid, state);
        }
    }

    public void OnEntityKilled(IServerPlayer player, Entity victim, ClueProbeState state)
    {
        if (!IronfangMeleeHelper.IsValidMeleeKill(victim)) return;
        var uid = player.PlayerUID;
        // Only the cached flag from the last tick is checked here, with no fresh evaluation, so a
        // kill in the first tick after conditions start holding is not armed.
        if (!AreConditionsMet(uid, state)) return;
        double worldTotalHours = player.Entity.World.Calendar.TotalHours;
        _kst.OnKill(worldTotalHours, uid, state);
    }

    public override void ResetProgress(string playerUid, ClueProbeState state)
    {
        // The tracker keys are cleared before the base reset, the same order used in Stage 2.
        _kst.Reset(playerUid, state);
        base.ResetProgress(playerUid, state);
    }

    public override string GetProgressSummary(string playerUid, ClueProbeState state)
    {
        bool thresholdMet = state.Get(playerUid, KEY_THRESHOLD_MET) >= 1.0;
        if (thresholdMet) return "threshold met (pending advancement)";

        bool condMet = AreConditionsMet(playerUid, state);
        var subState = _kst.GetSummary(playerUid, state);
        return $"conditions {(condMet ? "met" : "NOT met")}; {subState} "
             + "(near ruins, dusk, waning crescent)";
    }

    public override string GetTestRecipe() =>
        "Melee-kill a hostile mob, then sit within 10s and hold for 15s.";
}

/// <summary>
/// Stage 4: the same kill-then-sit double gate as Stage 3, scoped to a temporal storm.
///
/// Sit: 120s arming deadline, then 20s continuous seat after a valid kill.
/// </summary>
public class IronfangJourneyStage4Probe : SpiritJourneyStateProbe, IEntityKillProbe
{
    private const double SIT_DEADLINE_REAL_SECONDS = 120.0;
    private const double REQUIRED_SIT_SECONDS = 20.0;
    private readonly KillToSitTransitionTracker _kst = new();

    public IronfangJourneyStage4Probe() : base("ironfang", stage: 4, requiresTickSampling: true) { }

    public override void OnTick(IServerPlayer player, ClueProbeState state,
        float deltaSeconds, double deltaGameHours)
    {
        var uid = player.PlayerUID;
        bool conditionsMet = EvaluateAndSetFlag(player, state);

        bool sitting = SpiritJourneyEvaluator.IsSeated(player.Entity);
        double worldTotalHours = player.Entity.World.Calendar.TotalHours;
        var calendar = player.Entity.World.Calendar!;
        double scale = calendar.SpeedOfTime * calendar.CalendarSpeedMul;
        // With scale 60, 120 real s becomes 2 game hours of arming time.
        double deadlineHours = SIT_DEADLINE_REAL_SECONDS * scale / 3600.0;
        if (_kst.OnTick(sitting, worldTotalHours, deltaSeconds, deadlineHours,
            REQUIRED_SIT_SECONDS, uid, state) && conditionsMet)
        {
            SetThresholdMet(uid, state);
        }
    }

    public void OnEntityKilled(IServerPlayer player, Entity victim, ClueProbeState state)
    {
        if (!IronfangMeleeHelper.IsValidMeleeKill(victim)) return;
        var uid = player.PlayerUID;
        // This uses the tick-cached storm flag only; kills before the first tick that sees the
        // storm are ignored.
        if (!AreConditionsMet(uid, state)) return;
        double worldTotalHours = player.Entity.World.Calendar.TotalHours;
        _kst.OnKill(worldTotalHours, uid, state);
    }

    public override void ResetProgress(string playerUid, ClueProbeState state)
    {
        _kst.Reset(playerUid, state);
        base.ResetProgress(playerUid, state);
    }

    public override string GetProgressSummary(string playerUid, ClueProbeState state)
    {
        bool thresholdMet = state.Get(playerUid, KEY_THRESHOLD_MET) >= 1.0;
        if (thresholdMet) return "threshold met (pending advancement)";

        bool condMet = AreConditionsMet(playerUid, state);
        var subState = _kst.GetSummary(playerUid, state);
        return $"conditions {(condMet ? "met" : "NOT met")}; {subState} "
             + "(temporal storm required)";
    }

    public override string GetTestRecipe() =>
        "Melee-kill a hostile mob during the storm, then sit 20s.";
}
