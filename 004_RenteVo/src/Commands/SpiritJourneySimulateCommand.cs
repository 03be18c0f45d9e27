/*
 * Runs the `.sj simulate` test command. It checks the caller and the managers it needs, then reads
 * an optional second argument as either `trigger` or a stage number from 1 to 5, and sends control
 * to one of three simulations. A stage simulation finds the SpiritJourneyStateProbe for the totem
 * and stage, forces the player's clue progression to that stage, primes the probe and sets its
 * threshold flag. It then checks that the threshold is met and that one increment raises the
 * stage. The trigger simulation checks each initial-trigger probe of the totem's journey clue with
 * its triggered flag set. Every path resets probe progress, removes the clue discovery and resets
 * the journey afterwards, whatever the player's state was before.
 */
using System;
using System.Text;
using RenteVo.Config;
using RenteVo.Systems;
using RenteVo.Systems.Probes;
using RenteVo.Systems.Probes.SpiritJourney;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Commands;

/// <summary>
/// .sj simulate — Tests perception progress for Spirit Journey stage probes.
/// Three modes:
///   .sj simulate [totem] [stage]   — Test a specific stage threshold.
///   .sj simulate [totem] trigger   — Test initial trigger probes (awakening).
///   .sj simulate [totem]           — Test all 5 stages sequentially.
/// </summary>
public static class SpiritJourneySimulateCommand
{
    /// <summary>
    /// Outcome of one check: Report is the detail indented by two spaces with a trailing newline,
    /// used in single-stage output, while Detail holds the bare text for the all-stages listing.
    /// </summary>
    private struct SimResult
    {
        public bool Success;
        public string Report;
        public string Detail;

        /// <summary>
        /// Pass and Fail build identical text and differ only in the Success flag.
        /// </summary>
        public static SimResult Pass(string detail) => new SimResult
        {
            Success = true,
            Report = $"  {detail}\n",
            Detail = detail
        };

        public static SimResult Fail(string detail) => new SimResult
        {
            Success = false,
            Report = $"  {detail}\n",
            Detail = detail
        };
    }

    /// <summary>
    /// Per-player keys written into probe state with the value 1.0 before the threshold check: the
    /// first for stage probes, the second for initial-trigger probes.
    /// </summary>
    private const string KEY_THRESHOLD_MET = "threshold_met";
    private const string KEY_TRIGGERED = "triggered";

    /// <summary>
    /// The guards run in order and the first failure returns its error tagged "sj/simulate"; the
    /// totem comes from parser 0 and the mode from parser 1.
    /// </summary>
    public static TextCommandResult HandleSimulate(TextCommandCallingArgs args)
    {
        // ── Common guards ──
        var serverApi = args.Caller.Entity?.Api as ICoreServerAPI;
        // A caller with no entity also ends up here, because the null-conditional yields null.
        if (serverApi == null)
            return CommandFeedback.Err(args, "Server API unavailable.", "sj/simulate");

        if (args.Caller.Player is not IServerPlayer player)
            return CommandFeedback.Err(args, "Must be run by a player.", "sj/simulate");

        var probeMgr = RenteVoModSystem.ProbeManager;
        if (probeMgr == null)
            return CommandFeedback.Err(args, "ClueProbeManager not initialized.", "sj/simulate");

        // GetManager and ResolveTotem hand back a ready error result through their out parameter
        // whenever they return null.
        var journeyMgr = SpiritJourneyTestCommands.GetManager(args, "sj/simulate", out var managerErr);
        if (journeyMgr == null) return managerErr;

        string? totem = SpiritJourneyTestCommands.ResolveTotem(args, 0, out var totemErr);
        if (totem == null) return totemErr;

        // ── Parse second argument ──
        string? modeArg = args.Parsers[1].GetValue() as string;

        bool isTriggerMode = false;
        int? stageIndex = null;

        // A missing or empty second argument leaves both flags unset, which selects the all-stages
        // run.
        if (!string.IsNullOrEmpty(modeArg))
        {
            // The match ignores case, so "TRIGGER" also selects trigger mode.
            if (modeArg.Equals("trigger", StringComparison.OrdinalIgnoreCase))
            {
                isTriggerMode = true;
            }
            else if (int.TryParse(modeArg, out int stageNum))
            {
                // User stages are one-based: "3" becomes index 2, while "0" (index -1) and "6"
                // (index 5) are rejected; text that is neither "trigger" nor a number, such as
                // "two", falls through to the error below.
                int zeroIdx = stageNum - 1;
                if (zeroIdx < 0 || zeroIdx >= 5)
                    return CommandFeedback.Err(args, $"Stage must be 1-{5}. " +
                        $"Got: {stageNum}.", "sj/simulate");
                stageIndex = zeroIdx;
            }
            else
            {
                return CommandFeedback.Err(args,
                    $"Unexpected argument '{modeArg}'. Use a stage number (1-5) or 'trigger'.",
                    "sj/simulate");
            }
        }

        // ── Dispatch ──
        if (isTriggerMode)
            return SimulateInitialTrigger(args, serverApi, player, probeMgr, journeyMgr, totem);

        // Trigger mode is tested first, but the parsing never sets both options together.
        if (stageIndex.HasValue)
            return SimulateSingleStage(args, serverApi, player, probeMgr, journeyMgr, totem, stageIndex.Value);

        return SimulateAllStages(args, serverApi, player, probeMgr, journeyMgr, totem);
    }

    // ============================================================
    //  SINGLE STAGE SIMULATION
    // ============================================================

    private static TextCommandResult SimulateSingleStage(
        TextCommandCallingArgs args, ICoreServerAPI sapi, IServerPlayer player,
        ClueProbeManager probeMgr, SpiritJourneyManager journeyMgr,
        string totem, int stageIndex)
    {
        // Output is a header, the indented report line and a final PASS or FAIL verdict.
        var result = RunStageSimulation(sapi, player, probeMgr, journeyMgr, totem, stageIndex);

        var sb = new StringBuilder();
        sb.AppendLine($"=== Simulate {totem} Stage {stageIndex + 1} ===");
        sb.Append(result.Report);
        sb.AppendLine($"Result: {(result.Success ? "PASS" : "FAIL")}");

        return CommandFeedback.Ok(args, sb.ToString(), "sj/simulate");
    }

    // ============================================================
    //  ALL STAGES SEQUENTIAL SIMULATION
    // ============================================================

    private static TextCommandResult SimulateAllStages(
        TextCommandCallingArgs args, ICoreServerAPI sapi, IServerPlayer player,
        ClueProbeManager probeMgr, SpiritJourneyManager journeyMgr, string totem)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"=== Simulate {totem} — All Stages ===");

        int passed = 0;
        // The count of 5 matches the loop bound and the 1-5 range accepted by HandleSimulate.
        int totalStages = 5;
        // Each stage is set up and cleaned up inside RunStageSimulation, so one failed stage does
        // not stop the loop or affect the next stage's starting point.
        for (int s = 0; s < 5; s++)
        {
            var stageResult = RunStageSimulation(sapi, player, probeMgr, journeyMgr, totem, s);
            string status = stageResult.Success ? "PASS" : "FAIL";
            sb.AppendLine($"Stage {s + 1}: {status}");
            if (!string.IsNullOrEmpty(stageResult.Detail))
                sb.AppendLine($"  {stageResult.Detail}");
            if (stageResult.Success) passed++;
        }

        // For example, four passes print "4/5 passed, 1/5 failed."
        int failed = totalStages - passed;
        sb.AppendLine($"Summary: {passed}/{totalStages} passed, {failed}/{totalStages} failed.");
        return CommandFeedback.Ok(args, sb.ToString(), "sj/simulate");
    }

    // ============================================================
    //  CORE SIMULATION LOGIC
    // ============================================================

    private static SimResult RunStageSimulation(
        ICoreServerAPI sapi, IServerPlayer player,
        ClueProbeManager probeMgr, SpiritJourneyManager journeyMgr,
        string totem, int stageIndex)
    {
        // For a totem "x", the clue id is "x-journey" and the ritual id is "totem-journey-x".
        string uid = player.PlayerUID;
        string clueId = totem + "-journey";
        string ritualId = "totem-journey-" + totem;
        // The in-game calendar time in total hours stamps both the discovery and the ritual
        // advancement.
        double now = sapi.World.Calendar.TotalHours;

        var progression = RenteVoModSystem.ClueProgression;

        // The probe is searched for by totem and stage across every registered clue, not only
        // clueId, so its own ClueId is used when fetching state below.
        var probe = FindStageProbe(probeMgr, totem, stageIndex);
        if (probe == null)
        {
            return SimResult.Fail($"No registered probe for {totem} stage {stageIndex + 1}.");
        }

        // Probe state is looked up by clue id plus position in that clue's list, so the position
        // has to be recovered from the instance.
        int probeIndex = FindProbeIndex(probeMgr, probe);
        if (probeIndex < 0)
        {
            return SimResult.Fail($"Probe found but index lookup failed for {totem} stage {stageIndex + 1}.");
        }

        // Ensure discovery + action stages set to this stage index
        if (!progression.HasDiscovered(uid, clueId))
            progression.RecordDiscovery(uid, clueId, now);
        // The zero-based index becomes the action-stage count, so user stage 3 starts from 2
        // completed stages; the ritual cooldown is also cleared before the attempt.
        progression.SetActionStages(uid, clueId, stageIndex);
        progression.ClearRitualCooldown(uid, ritualId);

        // The count is re-read from the tracker instead of trusting stageIndex, so the later
        // comparison uses what the tracker actually holds (0 if no record exists).
        int actionStages = GetActionStages(progression, uid, clueId);

        // Fresh probe state
        var state = probeMgr.GetProbeState(probe.ClueId, probeIndex);
        if (state == null)
        {
            return SimResult.Fail($"No probe state for {totem} stage {stageIndex + 1}.");
        }

        // Reset progress counters (stale data from prior runs would cause false FAIL)
        probe.ResetProgress(uid, state);

        // Prime probe-specific pending state for the test.
        string primeSummary = probe.PrimeForTest(player, state);

        // Determine probe type for reporting
        string probeType =
            probe is IEntityKillProbe ? "kill" :
            probe is IBlockEventProbe ? "block" :
            probe is IDamageTakenProbe ? "damage" : "tick-only";

        // Set the threshold flag on top of primed state
        state.Set(uid, KEY_THRESHOLD_MET, 1.0);

        // Run the actual threshold check — NO fallback. If this fails, the probe
        // correctly reports INCOMPLETE and the report shows FAIL.
        bool thresholdMet = probe.IsThresholdMet(player, state, actionStages);

        // The failure path resets the probe and cleans up exactly as success does, so neither
        // outcome leaves test state behind.
        if (!thresholdMet)
        {
            probe.ResetProgress(uid, state);
            CleanUp(progression, journeyMgr, uid, clueId, totem);
            return SimResult.Fail($"Threshold NOT met after prime+set. " +
                $"Type: {probeType}. Prime: {primeSummary}");
        }

        // Real threshold met — mimic SpawnOnNextStage
        progression.IncrementActionStage(uid, clueId);
        // The advancement is stamped with the same time taken at the start of this run.
        progression.RecordRitualAdvancement(uid, ritualId, now);

        // This is read before CleanUp, which removes the discovery for this clue.
        int finalStage = GetActionStages(progression, uid, clueId);

        // Reset counters immediately after test to leave probe in clean state
        probe.ResetProgress(uid, state);

        CleanUp(progression, journeyMgr, uid, clueId, totem);

        // A pass needs a strict increase: starting at 2, a final value of 3 reports "2 → 3".
        if (finalStage <= actionStages)
        {
            return SimResult.Fail($"Threshold met but stages unchanged: {actionStages}. " +
                $"Type: {probeType}.");
        }

        return SimResult.Pass($"{actionStages} → {finalStage} ({probeType} probe).");
    }

    // ============================================================
    //  INITIAL TRIGGER SIMULATION
    // ============================================================

    private static TextCommandResult SimulateInitialTrigger(
        TextCommandCallingArgs args, ICoreServerAPI sapi, IServerPlayer player,
        ClueProbeManager probeMgr, SpiritJourneyManager journeyMgr,
        string totem)
    {
        // Unlike stage mode, trigger mode uses the totem's journey clue directly rather than
        // searching all clues.
        string uid = player.PlayerUID;
        string clueId = totem + "-journey";
        var progression = RenteVoModSystem.ClueProgression;

        var sb = new StringBuilder();
        sb.AppendLine($"=== Simulate {totem} Initial Triggers ===");

        // ── Force guaranteed discovery drops for the duration of the test ──
        var config = RenteVoModSystem.Config;
        // The original flag is saved here and restored in finally, so it reverts even on the early
        // return below or an exception.
        bool oldGuarantee = config.SpiritJourney.DevGuaranteeDiscoveryDrops;
        config.SpiritJourney.DevGuaranteeDiscoveryDrops = true;

        try
        {
            // The first pass only counts trigger probes, giving the header count and the summary
            // denominator.
            var probes = probeMgr.GetProbes(clueId);
            int triggerCount = 0;
            for (int i = 0; i < probes.Count; i++)
            {
                if (probes[i].IsInitialTrigger) triggerCount++;
            }

            // Having no trigger probes is reported as FAIL text but still returned as a successful
            // command result.
            if (triggerCount == 0)
            {
                sb.AppendLine($"FAIL: No initial-trigger probes found for clue '{clueId}'.");
                return CommandFeedback.Ok(args, sb.ToString(), "sj/simulate");
            }

            sb.AppendLine($"Found {triggerCount} initial-trigger probe(s).");

            int passCount = 0;
            int failCount = 0;

            for (int p = 0; p < probes.Count; p++)
            {
                var probe = probes[p];
                if (!probe.IsInitialTrigger) continue;

                // Here p is the probe's position in this clue's list, which matches how
                // GetProbeState is keyed.
                var state = probeMgr.GetProbeState(clueId, p);
                if (state == null)
                {
                    sb.AppendLine($"  {probe.GetType().Name}: FAIL — no probe state.");
                    failCount++;
                    continue;
                }

                // Each trigger probe starts from a reset journey, no discovery and cleared
                // progress, so earlier probes in the loop cannot affect its result.
                journeyMgr.ResetJourney(uid, totem);
                progression.RemoveDiscovery(uid, clueId);
                probe.ResetProgress(uid, state);

                // Prime triggered flag as if the deferred completion already fired
                state.Set(uid, KEY_TRIGGERED, 1.0);

                // Trigger probes are checked with an action-stage count of 0.
                bool theMet = probe.IsThresholdMet(player, state, 0);
                string typeName = probe.GetType().Name;

                if (theMet)
                {
                    sb.AppendLine($"  {typeName}: PASS — threshold met.");
                    passCount++;
                }
                else
                {
                    sb.AppendLine($"  {typeName}: FAIL — threshold NOT met after setting triggered flag.");
                    failCount++;
                }

                // Progress is cleared after every probe, pass or fail.
                probe.ResetProgress(uid, state);
            }

            // Every trigger probe adds to exactly one counter, so the pass and fail counts sum to
            // triggerCount.
            sb.AppendLine($"Summary: {passCount}/{triggerCount} passed, {failCount}/{triggerCount} failed.");
        }
        finally
        {
            config.SpiritJourney.DevGuaranteeDiscoveryDrops = oldGuarantee;
        }

        return CommandFeedback.Ok(args, sb.ToString(), "sj/simulate");
    }

    // ============================================================
    //  HELPERS
    // ============================================================

    private static SpiritJourneyStateProbe? FindStageProbe(
        ClueProbeManager probeMgr, string totem, int stageIndex)
    {
        // The first match wins, in the order of RegisteredClueIds; StageNumber is compared with
        // the zero-based index, so user stage 1 matches StageNumber 0. Returns null when nothing
        // matches.
        foreach (var clueId in probeMgr.RegisteredClueIds)
        {
            var probes = probeMgr.GetProbes(clueId);
            for (int i = 0; i < probes.Count; i++)
            {
                if (probes[i] is SpiritJourneyStateProbe sp &&
                    sp.TotemType == totem &&
                    sp.StageNumber == stageIndex)
                {
                    return sp;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Matching is by reference, so only the exact instance returned by FindStageProbe is found; -1
    /// means it is not in its clue's list.
    /// </summary>
    private static int FindProbeIndex(ClueProbeManager probeMgr,
        SpiritJourneyStateProbe target)
    {
        var probes = probeMgr.GetProbes(target.ClueId);
        for (int i = 0; i < probes.Count; i++)
        {
            if (ReferenceEquals(probes[i], target)) return i;
        }
        return -1;
    }

    private static int GetActionStages(
        ClueProgressionTracker progression, string uid, string clueId)
    {
        // Returns 0 when the player has no progress record for the clue.
        if (progression.TryGetProgress(uid, clueId, out var prog))
            return prog.ActionStages;
        return 0;
    }

    /// <summary>
    /// Removes the discovery and resets the journey unconditionally, including for a player who had
    /// discovered the clue before the test.
    /// </summary>
    private static void CleanUp(
        ClueProgressionTracker progression, SpiritJourneyManager journeyMgr,
        string uid, string clueId, string totem)
    {
        progression.RemoveDiscovery(uid, clueId);
        journeyMgr.ResetJourney(uid, totem);
    }
}
