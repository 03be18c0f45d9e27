/*
 * Provides server chat-command handlers for testing clue probes. Each handler resolves the calling
 * player and the shared ClueProbeManager, writes its outcome to the server log through
 * CommandLogHelper, and returns a TestOutput result. Priming writes values into a probe's
 * per-player state just below that probe's configured trigger, and the status views read the same
 * keys back. Reset passes the work to the probe itself, trace toggles the static traced-clue set
 * on ClueProbeManager, and setcluestage writes action stages into the progression tracker. The
 * handlers read RenteVoModSystem's static Config, ScrollClues and ClueProgression with
 * null-forgiving access, so those must be set before any command runs.
 */
using System;
using System.Linq;
using System.Text;
using RenteVo.Systems.Probes;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Commands
{
    /// <summary>
    /// Every member is static, and the class keeps no mutable state of its own: it holds only the
    /// key-name constants and the shipwright id list declared at the end.
    /// </summary>
    public static class ProbeTestCommands
    {
        /// <summary>
        /// Runs its checks in order (calling player, manager, registered probe, discovered clue),
        /// then clears the ritual cooldown and dispatches on the clue id to one of the Prime
        /// methods. Each failed check logs and returns an error before any state is touched.
        /// </summary>
        public static TextCommandResult HandleProbePrime(TextCommandCallingArgs args)
        {
            // This is null when the caller has no entity, for example a console caller, and it is
            // only passed on to the log helper.
            ICoreServerAPI? sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            // The id is used exactly as typed: unlike the trace command, it is not lowercased, so
            // the switch below only matches lowercase ids.
            string clueId = (string)args.Parsers[0].GetValue();

            IServerPlayer? player = args.Caller.Player as IServerPlayer;
            if (player == null)
            {
                string msg = "probe prime: could not resolve calling player.";
                CommandLogHelper.DumpToServerLog(sapi, "probe/prime", msg);
                return TestOutput.Error(msg);
            }

            ClueProbeManager? manager = RenteVoModSystem.ProbeManager;
            if (manager == null)
            {
                string msg = "probe prime: ProbeManager is not initialized.";
                CommandLogHelper.DumpToServerLog(sapi, "probe/prime", msg);
                return TestOutput.Error(msg);
            }

            // Every handler in this class looks probe state up at index 0.
            ClueProbeState? probeState = manager.GetProbeState(clueId, 0);
            if (probeState == null)
            {
                string msg = $"probe prime: no probe registered for clue '{clueId}'.";
                CommandLogHelper.DumpToServerLog(sapi, "probe/prime", msg);
                return TestOutput.Error(msg);
            }

            // Read before the discovery check so the Prime methods can use thresholds from the
            // same config.
            var config = RenteVoModSystem.Config!;

            // Ensure the clue is discovered, otherwise the probe won't fire
            string uid = player.PlayerUID;
            var tracker = RenteVoModSystem.ClueProgression!;
            if (!tracker.HasDiscovered(uid, clueId))
            {
                string msg = $"probe prime: you haven't discovered '{clueId}' yet. " +
                              $"Use /ra givescroll {clueId} first.";
                CommandLogHelper.DumpToServerLog(sapi, "probe/prime", msg);
                return TestOutput.Error(msg);
            }

            // Reset ritual cooldown for this clue so rituals can fire immediately
            var clueDefString = RenteVoModSystem.ScrollClues!.Get(clueId);
            if (clueDefString != null)
            {
                // The cooldown is cleared by the clue's RitualId rather than by its clue id, so
                // the cooldown reset is the one for the ritual the clue belongs to. A clue id
                // missing from the scroll registry skips this step without raising an error.
                tracker.ClearRitualCooldown(uid, clueDefString.RitualId);
            }

            // --- Bootstrap the probe state to just short of the trigger ---
            string? message = clueId switch
            {
                "madness-purpose" => PrimeStabilityDecay(uid, probeState, config),
                "madness-environment" => PrimeDeepDwell(uid, probeState, config),
                "madness-chamber" => PrimeDeepMining(uid, probeState, config),
                "madness-items" => PrimeDrifterLoot(uid, probeState, config),
                "madness-outcome" => PrimeRiftExposure(uid, probeState, config),
                "madness-actions" => PrimeReadWhileEndangered(uid, probeState, config),
                "madness-stage2" => PrimeKnowledgeGate(uid, probeState, config),
                _ => null
            };

            // Only ids outside the switch produce null, because every Prime method returns a
            // non-null message. By this point the cooldown has already been cleared.
            if (message == null)
            {
                string msg = $"probe prime: no priming logic defined for '{clueId}'. " +
                              $"Known probes: madness-purpose, madness-environment, madness-chamber, " +
                              $"madness-items, madness-outcome, madness-actions, madness-stage2.";
                CommandLogHelper.DumpToServerLog(sapi, "probe/prime", msg);
                return TestOutput.Error(msg);
            }

            // The priming message lines begin with two spaces so they sit indented under this
            // header.
            string result = $"Primed probe for {clueId}.\n{message}";
            CommandLogHelper.DumpToServerLog(sapi, "probe/prime", result);
            return TestOutput.Success(result);
        }

        /// <summary>
        /// The clue-id argument is optional. With an id, the handler returns a detailed multi-line
        /// view of that one probe. Without one, it lists a compact line for every registered probe.
        /// </summary>
        public static TextCommandResult HandleProbeStatus(TextCommandCallingArgs args)
        {
            ICoreServerAPI? sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            // Cast as nullable because the parser may yield no value; an empty string is treated
            // the same as a missing argument.
            string? clueId = (string?)args.Parsers[0].GetValue();

            IServerPlayer? player = args.Caller.Player as IServerPlayer;
            if (player == null)
            {
                string msg = "probe status: could not resolve calling player.";
                CommandLogHelper.DumpToServerLog(sapi, "probe/status", msg);
                return TestOutput.Error(msg);
            }

            ClueProbeManager? manager = RenteVoModSystem.ProbeManager;
            if (manager == null)
            {
                string msg = "probe status: ProbeManager is not initialized.";
                CommandLogHelper.DumpToServerLog(sapi, "probe/status", msg);
                return TestOutput.Error(msg);
            }

            string uid = player.PlayerUID;
            var config = RenteVoModSystem.Config!;

            if (!string.IsNullOrEmpty(clueId))
            {
                // Single probe status
                var result = ShowSingleProbeStatus(uid, clueId, manager, config);
                // The single-probe result is logged the same way whether it is a success or an
                // error.
                string statusMsg = result.StatusMessage;
                CommandLogHelper.DumpToServerLog(sapi, "probe/status", statusMsg);
                return result;
            }

            // Show all registered probes
            var sb = new StringBuilder();
            sb.AppendLine("--- Probe Status ---");
            // States that come back null are skipped silently, so a registered id without state
            // does not appear in the list at all.
            foreach (var id in manager.RegisteredClueIds)
            {
                var state = manager.GetProbeState(id, 0);
                if (state == null) continue;

                // madness-stage2 gets fixed text because its status depends on sibling clues
                // rather than on its own accumulators. Any registered id without a case here shows
                // as unknown.
                string info = id switch
                {
                    "madness-purpose" => FormatStabDecayStatus(uid, state, config),
                    "madness-environment" => FormatDeepDwellStatus(uid, state, config),
                    "madness-chamber" => FormatDeepMiningStatus(uid, state, config),
                    "madness-items" => FormatDrifterLootStatus(uid, state, config),
                    "madness-outcome" => FormatRiftExposureStatus(uid, state, config),
                    "madness-actions" => FormatReadEndangeredStatus(uid, state, config),
                    "madness-stage2" => "meta-probe (checks sibling clue completion)",
                    _ => "unknown probe type",
                };
                sb.AppendLine($"  {id}: {info}");
            }
            string message = sb.ToString();
            CommandLogHelper.DumpToServerLog(sapi, "probe/status", message);
            return TestOutput.Success(message);
        }

        /// <summary>
        /// Resets a probe's accumulators to zero so it starts counting
        /// from scratch. Useful for re-testing after partial priming.
        /// </summary>
        public static TextCommandResult HandleProbeReset(TextCommandCallingArgs args)
        {
            ICoreServerAPI? sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            string clueId = (string)args.Parsers[0].GetValue();

            IServerPlayer? player = args.Caller.Player as IServerPlayer;
            if (player == null)
            {
                string msg = "probe reset: could not resolve calling player.";
                CommandLogHelper.DumpToServerLog(sapi, "probe/reset", msg);
                return TestOutput.Error(msg);
            }

            ClueProbeManager? manager = RenteVoModSystem.ProbeManager;
            if (manager == null)
            {
                string msg = "probe reset: ProbeManager is not initialized.";
                CommandLogHelper.DumpToServerLog(sapi, "probe/reset", msg);
                return TestOutput.Error(msg);
            }

            // Both objects are required, because the probe performs the reset on the state object
            // passed to it.
            var probe = manager.GetProbe(clueId, 0);
            var state = manager.GetProbeState(clueId, 0);

            if (probe == null || state == null)
            {
                string msg = $"probe reset: no probe registered for '{clueId}'.";
                CommandLogHelper.DumpToServerLog(sapi, "probe/reset", msg);
                return TestOutput.Error(msg);
            }

            // What the reset actually clears is decided by the probe's ResetProgress, and it
            // applies only to the calling player's uid.
            probe.ResetProgress(player.PlayerUID, state);
            string result = $"Reset probe accumulator for {clueId}. " +
                            $"Progress is now zero.";
            CommandLogHelper.DumpToServerLog(sapi, "probe/reset", result);
            return TestOutput.Success(result);
        }

        /// <summary>
        /// Checks run in a fixed order: no argument reports the trace state, "off" clears every
        /// trace, "shipwright" toggles the group, and anything else toggles one clue. Because of
        /// that order, a clue whose id is exactly "off" or "shipwright" cannot be traced on its
        /// own.
        /// </summary>
        public static TextCommandResult HandleProbeTrace(TextCommandCallingArgs args)
        {
            ICoreServerAPI? sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            string? clueId = (string?)args.Parsers[0].GetValue();

            // No-arg form: report current state only, no mutation. Lets operators
            // confirm trace state without accidentally toggling.
            if (string.IsNullOrEmpty(clueId))
            {
                return ReportTraceState();
            }

            // Lowercasing means "Madness-Purpose" and "madness-purpose" toggle the same entry, and
            // the lowercase form is what gets stored.
            string clueIdLower = clueId.ToLowerInvariant();

            // Group-turn-off shortcut. Works even when the individual clues
            // weren't individually traced (e.g. player ran group-on then group-off).
            if (clueIdLower == "off")
            {
                ClueProbeManager.ClearTracedClues();
                string clearedMsg = "Probe trace: cleared. Hot path is back to zero-cost null compare.";
                CommandLogHelper.DumpToServerLog(sapi, "probe/trace", clearedMsg);
                return TestOutput.Success(clearedMsg);
            }

            // Named group toggle. Spreads to each shipwright member clue so the
            // on/off state lives in the same traced-clue set the per-clue
            // toggle uses. If any member is currently traced, the whole group
            // is turned off; otherwise every member is turned on.
            if (clueIdLower == "shipwright")
            {
                // For example, if only shipwright-oars is traced, the group command turns all five
                // members off rather than turning on the other four.
                bool anyMemberTraced = false;
                foreach (var scId in SHIPWRIGHT_CLUE_IDS)
                {
                    if (ClueProbeManager.ActiveTraceClueIds.Contains(scId))
                    {
                        anyMemberTraced = true;
                        break;
                    }
                }

                if (anyMemberTraced)
                {
                    foreach (var scId in SHIPWRIGHT_CLUE_IDS)
                    {
                        ClueProbeManager.RemoveTracedClue(scId);
                    }
                    string offMsg = $"Probe trace: shipwright group OFF. " +
                                     $"Active traces: {DescribeActive()}";
                    CommandLogHelper.DumpToServerLog(sapi, "probe/trace", offMsg);
                    return TestOutput.Success(offMsg);
                }

                foreach (var scId in SHIPWRIGHT_CLUE_IDS)
                {
                    ClueProbeManager.AddTracedClue(scId);
                }
                string onMsg = $"Probe trace: shipwright group ON " +
                                $"({SHIPWRIGHT_CLUE_IDS.Length} clues). " +
                                $"Tail server-main.log for [RA:probe/trace]. " +
                                $"Active traces: {DescribeActive()}";
                CommandLogHelper.DumpToServerLog(sapi, "probe/trace", onMsg);
                return TestOutput.Success(onMsg);
            }

            // Named-clue toggle. Idempotent per clue; group state not involved.
            if (ClueProbeManager.ActiveTraceClueIds.Contains(clueIdLower))
            {
                ClueProbeManager.RemoveTracedClue(clueIdLower);
                string offMsg = $"Probe trace: {clueIdLower} OFF. " +
                                 $"Active traces: {DescribeActive()}";
                CommandLogHelper.DumpToServerLog(sapi, "probe/trace", offMsg);
                return TestOutput.Success(offMsg);
            }

            // The id is not checked against the registered probes, so any string can be added to
            // the traced set.
            ClueProbeManager.AddTracedClue(clueIdLower);
            string onSingleMsg = $"Probe trace: {clueIdLower} ON. " +
                                  $"Tail server-main.log for [RA:probe/trace]. " +
                                  $"Active traces: {DescribeActive()}";
            CommandLogHelper.DumpToServerLog(sapi, "probe/trace", onSingleMsg);
            return TestOutput.Success(onSingleMsg);
        }

        /// <summary>
        /// Returns "(none)" for an empty set; otherwise it joins the ids with commas in the set's
        /// enumeration order.
        /// </summary>
        private static string DescribeActive()
        {
            var ids = ClueProbeManager.ActiveTraceClueIds;
            return ids.Count == 0 ? "(none)" : string.Join(", ", ids);
        }

        /// <summary>
        /// Read-only status query: reports the current trace set without
        /// mutating it. Keeps operators from accidentally toggling when they
        /// only meant to check state.
        /// </summary>
        private static TextCommandResult ReportTraceState()
        {
            if (!ClueProbeManager.IsTraceActive)
            {
                return TestOutput.Success(
                    "Probe trace: off. Use /ra probe trace <clueId|shipwright> to enable.");
            }

            return TestOutput.Success(
                $"Probe trace: active. " +
                $"Clues: {DescribeActive()}. " +
                $"Tail server-main.log for [RA:probe/trace] entries. " +
                $"Use /ra probe trace off to clear.");
        }

        /// <summary>
        /// Validates that the clue exists in the scroll registry, that the stage lies within 0 to
        /// Stages.Count - 1, and that the player has discovered the clue, and only then writes the
        /// action stage. For example, a clue with four stages accepts 0 through 3, while a clue
        /// with no stages gives a maxStage of -1 and rejects every value.
        /// </summary>
        public static TextCommandResult HandleSetClueStage(TextCommandCallingArgs args)
        {
            ICoreServerAPI? sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            string clueId = (string)args.Parsers[0].GetValue();
            // The second parser's value is cast directly to int.
            int stage = (int)args.Parsers[1].GetValue();

            IServerPlayer? player = args.Caller.Player as IServerPlayer;
            if (player == null)
            {
                string msg = "setcluestage: could not resolve calling player.";
                CommandLogHelper.DumpToServerLog(sapi, "setcluestage", msg);
                return TestOutput.Error(msg);
            }

            var clueDef = RenteVoModSystem.ScrollClues!.Get(clueId);
            if (clueDef == null)
            {
                string msg = $"setcluestage: unknown clue ID '{clueId}'.";
                CommandLogHelper.DumpToServerLog(sapi, "setcluestage", msg);
                return TestOutput.Error(msg);
            }

            int maxStage = clueDef.Stages.Count - 1;
            if (stage < 0 || stage > maxStage)
            {
                string msg = $"setcluestage: stage must be between 0 and {maxStage} for '{clueId}'.";
                CommandLogHelper.DumpToServerLog(sapi, "setcluestage", msg);
                return TestOutput.Error(msg);
            }

            var tracker = RenteVoModSystem.ClueProgression!;
            string uid = player.PlayerUID;

            if (!tracker.HasDiscovered(uid, clueId))
            {
                string msg = $"setcluestage: you haven't discovered '{clueId}' yet. " +
                              $"Use /ra givescroll {clueId} first.";
                CommandLogHelper.DumpToServerLog(sapi, "setcluestage", msg);
                return TestOutput.Error(msg);
            }

            // The requested value is written as the clue's action stages; this is not the
            // displayed stage itself.
            tracker.SetActionStages(uid, clueId, stage);

            // Compute the resulting current stage to show the player
            double nowHours = player.Entity.World.Calendar.TotalHours;
            var config = RenteVoModSystem.Config!;
            int computedStage = tracker.ComputeCurrentStage(uid, clueId, nowHours,
                config.PassiveDecodeHours, maxStage);

            string result = $"Set {clueId} to stage {computedStage}/{maxStage}. " +
                            $"(Action stages set to {stage}.) Look at the scroll to verify.";
            CommandLogHelper.DumpToServerLog(sapi, "setcluestage", result);
            return TestOutput.Success(result);
        }

        // =====================================================================
        // Per-probe priming methods — set accumulators just short of the trigger
        // =====================================================================

        private static string PrimeStabilityDecay(string uid, ClueProbeState state,
            RenteVo.Config.RitualConfig config)
        {
            // Starts the accumulator two in-game hours below the step. For example, a per-step
            // value of 24 gives 22.0, which leaves a 2h gap.
            double gap = 2.0;
            double primedHours = config.StabilityDecayHoursPerStep - gap;
            state.Set(uid, KEY_HOURS, primedHours);
            // Also set last stability below threshold so the trigger condition is met
            // when the next probe tick fires.
            state.Set(uid, KEY_LAST_STAB, config.StabilityDecayThreshold - 0.01);

            // F1 prints one decimal place, and F0 prints the gap as a whole number.
            return $"  Hours set to {primedHours:F1} / {config.StabilityDecayHoursPerStep:F1} ({gap:F0}h gap).\n" +
                    $"  To trigger: Go where stability < {config.StabilityDecayThreshold} " +
                    $"and actively decreasing, then speed up time as needed.";
        }

        private static string PrimeDeepDwell(string uid, ClueProbeState state,
            RenteVo.Config.RitualConfig config)
        {
            double gap = 2.0;
            // Uses the same two-hour gap as stability decay, written to the same hours key but in
            // this probe's own state object.
            double primedHours = config.DeepDwellHoursPerStep - gap;
            state.Set(uid, KEY_HOURS, primedHours);

            return $"  Hours set to {primedHours:F1} / {config.DeepDwellHoursPerStep:F1} ({gap:F0}h gap).\n" +
                    $"  To trigger: Stand at Y <= {config.DeepDwellBedrockOffset}, then speed up time as needed.";
        }

        private static string PrimeDeepMining(string uid, ClueProbeState state,
            RenteVo.Config.RitualConfig config)
        {
            // Starts one block short, so one more qualifying block reaches the step. For example,
            // a per-step value of 50 gives 49.
            double primedBlocks = config.DeepMiningBlocksPerStep - 1;
            state.Set(uid, KEY_BLOCKS, primedBlocks);

            return $"  Blocks set to {primedBlocks:F0} / {config.DeepMiningBlocksPerStep}.\n" +
                    $"  To trigger: Mine 1 block at Y <= {config.DeepMiningBedrockOffset}.";
        }

        private static string PrimeDrifterLoot(string uid, ClueProbeState state,
            RenteVo.Config.RitualConfig config)
        {
            // Starts one pickup short of the step, and the stamp below opens the kill window at
            // the moment of priming.
            double primedPickups = config.DrifterLootPickupsPerStep - 1;
            state.Set(uid, KEY_PICKUPS, primedPickups);
            // Use TickCount64 (monotonic ms since process start) rather than
            // Calendar.TotalHours, which is the in-game calendar clock; the
            // kill window is measured in wall-clock milliseconds.
            state.Set(uid, KEY_LAST_KILL_MS, Environment.TickCount64);

            return $"  Pickups set to {primedPickups:F0} / {config.DrifterLootPickupsPerStep}.\n" +
                    $"  Kill window stamped to NOW ({config.DrifterLootKillWindowSeconds}s window).\n" +
                    $"  To trigger: Kill a drifter and pick up a gear/rusty drop within {config.DrifterLootKillWindowSeconds}s.";
        }

        /// <summary>
        /// Picks the threshold from the player's current action stages for madness-outcome: 0, or
        /// no progress record, uses the first-step seconds, and any other value uses the
        /// second-step seconds. The accumulator is then set 0.1 seconds below that threshold, so
        /// for example a 30-second first step primes 29.9.
        /// </summary>
        private static string PrimeRiftExposure(string uid, ClueProbeState state,
            RenteVo.Config.RitualConfig config)
        {
            // Determine current action stage to pick the right threshold
            var tracker = RenteVoModSystem.ClueProgression!;
            int actionStages = 0;
            if (tracker.TryGetProgress(uid, "madness-outcome", out var p))
            {
                actionStages = p.ActionStages;
            }

            float threshold = actionStages == 0
                ? config.RiftExposureFirstStepSeconds
                : config.RiftExposureSecondStepSeconds;

            double primedSeconds = threshold - 0.1;
            state.Set(uid, KEY_CONT_SECONDS, primedSeconds);

            return $"  Continuous seconds set to {primedSeconds:F1} / {threshold:F1} " +
                    $"(step {actionStages + 1}).\n" +
                    $"  To trigger: Stand within {config.RiftExposureProximityBlocks} blocks " +
                    $"of a rift at stability <= 0.05 for ~0.1 more seconds.\n" +
                    $"  ⚠ Resets if you break either condition!";
        }

        private static string PrimeReadWhileEndangered(string uid, ClueProbeState state,
            RenteVo.Config.RitualConfig config)
        {
            // This probe's threshold is a single qualifying read, so priming resets the count to
            // zero instead of setting it one short.
            state.Set(uid, KEY_READS, 0d);

            return $"  Reads reset to 0 / 1 (threshold is 1 qualifying read).\n" +
                    $"  To trigger: Right-click the actions scroll while:\n" +
                    $"    • Stability <= {config.ReadEndangeredStabilityThreshold}\n" +
                    $"    • Y <= {config.ReadEndangeredBedrockOffset} (deep underground)";
        }

        /// <summary>
        /// Primes by writing to the progression tracker rather than to probe state. It takes clues
        /// of the madness-consecration ritual, skips madness-stage2 itself, and sets each
        /// discovered multi-stage sibling to its highest stage until the required count is reached.
        /// For example, with 3 required and siblings A (undiscovered), B, C and D, it maxes B, C
        /// and D.
        /// </summary>
        private static string PrimeKnowledgeGate(string uid, ClueProbeState state,
            RenteVo.Config.RitualConfig config)
        {
            var registry = RenteVoModSystem.ScrollClues!;
            var tracker = RenteVoModSystem.ClueProgression!;

            var siblings = registry.GetByRitual("madness-consecration");
            int maxed = 0;
            int required = config.KnowledgeGateRequiredClues;
            var maxedIds = new System.Collections.Generic.List<string>();

            foreach (var clue in siblings)
            {
                if (clue.ClueId == "madness-stage2") continue;
                // Checked before each clue is processed, so no more than the required number of
                // siblings are ever maxed.
                if (maxed >= required) break;

                int maxStage = clue.Stages.Count - 1;
                // A maxStage of 0 means the clue has only a single stage, so it cannot count
                // toward the gate and is skipped.
                if (maxStage > 0 && tracker.HasDiscovered(uid, clue.ClueId))
                {
                    tracker.SetActionStages(uid, clue.ClueId, maxStage);
                    maxedIds.Add(clue.ClueId);
                    maxed++;
                }
            }

            // Siblings already maxed in this pass stay maxed even when the total falls short; the
            // message reports the partial count.
            if (maxed < required)
            {
                return $"  Could only max {maxed}/{required} sibling clues.\n" +
                        $"  Discover more clues with /ra givescroll first.";
            }

            string idsMsg = string.Join(", ", maxedIds);
            return $"  Maxed {maxed} sibling clues: {idsMsg}.\n" +
                    $"  To trigger: Wait for the next probe tick (~2s). " +
                    $"The gate should detect {required} completed clues.";
        }

        // =====================================================================
        // Per-probe detailed status view
        // =====================================================================

        private static TextCommandResult ShowSingleProbeStatus(string uid, string clueId,
            ClueProbeManager manager, RenteVo.Config.RitualConfig config)
        {
            var state = manager.GetProbeState(clueId, 0);
            if (state == null)
            {
                return TestOutput.Error($"probe status: no probe registered for '{clueId}'.");
            }

            var sb = new StringBuilder();
            sb.AppendLine($"--- Probe: {clueId} ---");

            switch (clueId)
            {
                case "madness-purpose":
                {
                    double hours = state.Get(uid, KEY_HOURS, 0d);
                    // Defaults to 1.0 when no stability has been recorded yet.
                    double lastStab = state.Get(uid, KEY_LAST_STAB, 1.0);
                    sb.AppendLine($"  Accumulated hours: {hours:F2} / {config.StabilityDecayHoursPerStep:F1}");
                    sb.AppendLine($"  Last recorded stability: {lastStab:F3} (threshold: < {config.StabilityDecayThreshold})");
                    break;
                }
                case "madness-environment":
                {
                    double hours = state.Get(uid, KEY_HOURS, 0d);
                    sb.AppendLine($"  Accumulated hours: {hours:F2} / {config.DeepDwellHoursPerStep:F1}");
                    sb.AppendLine($"  Depth threshold: Y <= {config.DeepDwellBedrockOffset}");
                    break;
                }
                case "madness-chamber":
                {
                    double blocks = state.Get(uid, KEY_BLOCKS, 0d);
                    sb.AppendLine($"  Blocks mined: {blocks:F0} / {config.DeepMiningBlocksPerStep}");
                    sb.AppendLine($"  Depth threshold: Y <= {config.DeepMiningBedrockOffset}");
                    break;
                }
                case "madness-items":
                {
                    double pickups = state.Get(uid, KEY_PICKUPS, 0d);
                    double lastKillMs = state.Get(uid, KEY_LAST_KILL_MS, 0d);
                    // Wall-clock (Environment.TickCount64) elapsed since last kill.
                    double secondsSinceKill = lastKillMs > 0
                        ? (Environment.TickCount64 - lastKillMs) / 1000.0
                        : -1;
                    sb.AppendLine($"  Qualifying pickups: {pickups:F0} / {config.DrifterLootPickupsPerStep}");
                    sb.AppendLine(secondsSinceKill >= 0
                        ? $"  Last drifter kill: {secondsSinceKill:F1}s ago (window: {config.DrifterLootKillWindowSeconds}s)"
                        : $"  Last drifter kill: none");
                    break;
                }
                case "madness-outcome":
                {
                    double contSeconds = state.Get(uid, KEY_CONT_SECONDS, 0d);
                    var tracker = RenteVoModSystem.ClueProgression!;
                    int maxStage = 0;
                    // Despite its name, maxStage holds the player's action stages for this clue.
                    // It picks the threshold the same way PrimeRiftExposure does.
                    if (tracker.TryGetProgress(uid, clueId, out var p))
                        maxStage = p.ActionStages;
                    float threshold = maxStage == 0
                        ? config.RiftExposureFirstStepSeconds
                        : config.RiftExposureSecondStepSeconds;
                    sb.AppendLine($"  Continuous seconds: {contSeconds:F1} / {threshold:F1} (step {maxStage + 1})");
                    sb.AppendLine($"  Resets if conditions break");
                    break;
                }
                case "madness-actions":
                {
                    double reads = state.Get(uid, KEY_READS, 0d);
                    // The denominator of 1 is fixed text, matching the single-read threshold used
                    // in priming.
                    sb.AppendLine($"  Qualifying reads: {reads:F0} / 1");
                    sb.AppendLine($"  Conditions: stability <= {config.ReadEndangeredStabilityThreshold}, Y <= {config.ReadEndangeredBedrockOffset}");
                    break;
                }
                case "madness-stage2":
                {
                    // No state is read for this probe; only the configured count is shown.
                    sb.AppendLine($"  Meta-probe: requires {config.KnowledgeGateRequiredClues} sibling clues at max stage.");
                    sb.AppendLine($"  Use /ra probe status (no args) for sibling status.");
                    break;
                }
                default:
                    sb.AppendLine($"  No detailed view available for this probe type.");
                    break;
            }

            return TestOutput.Success(sb.ToString());
        }

        // Compact one-line formatters reused by the all-probes summary view.

        private static string FormatStabDecayStatus(string uid, ClueProbeState state,
            RenteVo.Config.RitualConfig config)
        {
            double hours = state.Get(uid, KEY_HOURS, 0d);
            return $"{hours:F1} / {config.StabilityDecayHoursPerStep:F1} hours";
        }

        private static string FormatDeepDwellStatus(string uid, ClueProbeState state,
            RenteVo.Config.RitualConfig config)
        {
            double hours = state.Get(uid, KEY_HOURS, 0d);
            return $"{hours:F1} / {config.DeepDwellHoursPerStep:F1} hours";
        }

        private static string FormatDeepMiningStatus(string uid, ClueProbeState state,
            RenteVo.Config.RitualConfig config)
        {
            double blocks = state.Get(uid, KEY_BLOCKS, 0d);
            return $"{blocks:F0} / {config.DeepMiningBlocksPerStep} blocks";
        }

        private static string FormatDrifterLootStatus(string uid, ClueProbeState state,
            RenteVo.Config.RitualConfig config)
        {
            double pickups = state.Get(uid, KEY_PICKUPS, 0d);
            return $"{pickups:F0} / {config.DrifterLootPickupsPerStep} pickups";
        }

        private static string FormatRiftExposureStatus(string uid, ClueProbeState state,
            RenteVo.Config.RitualConfig config)
        {
            double contSeconds = state.Get(uid, KEY_CONT_SECONDS, 0d);
            // Unlike the other formatters, this one shows no threshold, since the threshold
            // depends on the player's action stage.
            return $"{contSeconds:F1}s continuous (resets on break)";
        }

        private static string FormatReadEndangeredStatus(string uid, ClueProbeState state,
            RenteVo.Config.RitualConfig config)
        {
            double reads = state.Get(uid, KEY_READS, 0d);
            // The denominator of 1 is fixed text, as in the detailed view.
            return $"{reads:F0} / 1 qualifying reads";
        }

        /// <summary>
        /// Per-player slot names inside a probe's ClueProbeState. Priming writes to these names and
        /// the status views read from them, so renaming one here changes both sides together.
        /// KEY_HOURS is shared by the stability-decay and deep-dwell probes, each of which writes
        /// it in its own state object.
        /// </summary>
        private const string KEY_HOURS = "hours";
        private const string KEY_LAST_STAB = "lastStab";
        private const string KEY_BLOCKS = "blocks";
        private const string KEY_PICKUPS = "pickups";
        private const string KEY_LAST_KILL_MS = "lastKillMs";
        private const string KEY_CONT_SECONDS = "contSeconds";
        private const string KEY_READS = "reads";

        /// <summary>
        /// The five clue ids that the "shipwright" trace argument toggles together; the array's
        /// Length appears in the group-on message.
        /// </summary>
        private static readonly string[] SHIPWRIGHT_CLUE_IDS = new[]
        {
            "shipwright-wheel",
            "shipwright-sails",
            "shipwright-oars",
            "shipwright-sanctification",
            "shipwright-rules"
        };
    }
}
