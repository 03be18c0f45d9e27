/*
 * Developer commands that move a player's Spirit Journey forward or backward in time so hints and
 * stage actions can be tested without waiting or meeting conditions. hint and hintall rewrite the
 * stage start time through the manager so enough in-game hours appear to have passed for a hint
 * tier. Afterwards they push the updated journey state to the player's client. prime discovers the
 * totem if needed, forces the target stage and syncs clue state. It then asks each state probe for
 * that stage to prime its stored state. recipe prints a step-by-step test plan built from factory
 * condition texts and the probes' own test recipes.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using RenteVo.Systems;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using RenteVo.Totem;
using RenteVo.Systems.Probes;
using RenteVo.Systems.Probes.SpiritJourney;

namespace RenteVo.Commands {
    /// <summary>
    /// Hint-unlock and action-priming subcommands:
    /// /ra sj hint, /ra sj hintall, /ra sj prime, /ra sj recipe.
    /// </summary>
    public static class SpiritJourneyHintCommands
    {
        // ─── /ra sj hint ──────────────────────────────────────────────────────

        public static TextCommandResult HandleHint(TextCommandCallingArgs args)
        {
            var sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi == null) return CommandFeedback.Err(args, "Server API unavailable.", "sj/hint");

            var player = args.Caller.Player as IServerPlayer;
            if (player == null) return CommandFeedback.Err(args, "Must be run by a player.", "sj/hint");

            var manager = SpiritJourneyTestCommands.GetManager(args, "sj/hint", out var err);
            if (manager == null) return err;

            string totem = SpiritJourneyTestCommands.ResolveTotem(args, 0, out var totemErr);
            if (totem == null) return totemErr;

            // The stage argument is one-based as typed by the user; it is converted to the
            // zero-based index the manager uses.
            int stageNum = (int)args.Parsers[1].GetValue();
            int stageIdx = stageNum - 1;
            if (stageIdx < 0 || stageIdx >= 5)
                return CommandFeedback.Err(args, "Stage must be 1-5.", "sj/hint");

            int tier = (int)args.Parsers[2].GetValue();
            if (tier < 1 || tier > 3)
                return CommandFeedback.Err(args, "Hint tier must be 1 (Nudge), 2 (Direction), or 3 (Instruction).", "sj/hint");

            string uid = player.PlayerUID;
            // Current total in-game hours; stage start times and hint-tier thresholds are measured
            // against this clock.
            double hours = sapi.World?.Calendar?.TotalHours ?? 0;

            // Hints can only be unlocked on a discovered totem, so the player is pointed at /ra sj
            // advance instead.
            if (!manager.HasDiscovered(uid, totem))
                return CommandFeedback.Err(args,
                    $"Cannot unlock hints for stage {stageNum} -- {totem} not discovered. " +
                    "Use /ra sj advance first.", "sj/hint");

            int currentStage = manager.GetCurrentStage(uid, totem);
            // A stage beyond the player's current one is refused; an earlier or equal stage is
            // accepted and passed to ForceStage as given.
            if (stageIdx > currentStage)
                return CommandFeedback.Err(args,
                    $"Cannot unlock hints for stage {stageNum} -- " +
                    $"player is on stage {currentStage + 1}. " +
                    "Use /ra sj advance first.", "sj/hint");

            var cfg = RenteVoModSystem.Config?.SpiritJourney;
            // Hours a stage must have run before each tier appears, read from config with defaults
            // of 3, 7 and 14 when the config is missing.
            double tierHours = tier switch
            {
                1 => cfg?.HintTier1Hours ?? 3,
                2 => cfg?.HintTier2Hours ?? 7,
                _ => cfg?.HintTier3Hours ?? 14
            };
            // Backdates the stage start just past the tier threshold: at 100 total hours with tier
            // 2 (7 hours), the start becomes 92.9, so 7.1 hours appear elapsed.
            double fakeStageStart = hours - tierHours - 0.1;
            manager.ForceStage(uid, totem, stageIdx, fakeStageStart);

            // The client holds its own copy of the journey state, so it is resent to show the
            // newly unlocked hint.
            RenteVoModSystem.PushJourneyStateToPlayer(player);

            string[] tierNames = { "Nudge", "Direction", "Instruction" };
            return CommandFeedback.Ok(args,
                $"Unlocked {totem} stage {stageNum} hint tier {tier} " +
                $"({tierNames[tier - 1]}).", "sj/hint");
        }

        // ─── /ra sj hintall ───────────────────────────────────────────────────

        public static TextCommandResult HandleHintAll(TextCommandCallingArgs args)
        {
            var sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi == null) return CommandFeedback.Err(args, "Server API unavailable.", "sj/hintall");

            var player = args.Caller.Player as IServerPlayer;
            if (player == null) return CommandFeedback.Err(args, "Must be run by a player.", "sj/hintall");

            var mgr = SpiritJourneyTestCommands.GetManager(args, "sj/hintall", out var err);
            if (mgr == null) return err;

            string uid = player.PlayerUID;
            double hours = sapi.World?.Calendar?.TotalHours ?? 0;
            var cfg = RenteVoModSystem.Config?.SpiritJourney;
            double tier3Hours = cfg?.HintTier3Hours ?? 14;

            // Local helper sharing uid, hours and tier3Hours with the outer method; it forces the
            // player's current stage with a start old enough for every hint tier.
            void UnlockHintsForTotem(string t, StringBuilder sb)
            {
                if (!mgr.HasDiscovered(uid, t))
                {
                    sb.AppendLine($"  {t}: not discovered (skipped)");
                    return;
                }
                int current = mgr.GetCurrentStage(uid, t);
                // Backdating by the tier 3 threshold plus one hour also clears the lower tiers,
                // e.g. 200 hours with 14 gives a start of 185.
                double fakeStart = hours - tier3Hours - 1.0;
                mgr.ForceStage(uid, t, current, fakeStart);
                sb.AppendLine($"  {t}: unlocked all hints for stages 1-{current + 1}");
            }

            bool all;
            // When the argument means every totem, `all` is set and the totem error is not used;
            // otherwise singleTotem is null on failure.
            string singleTotem = SpiritJourneyTestCommands.ResolveTotemOrAll(args, 0, out all, out var totemErr);
            var sb = new StringBuilder();

            if (all)
            {
                // Undiscovered totems are reported as skipped rather than failing the whole
                // command.
                foreach (var t in SpiritJourneyDefinitionFactory.TotemTypes)
                    UnlockHintsForTotem(t, sb);
                RenteVoModSystem.PushJourneyStateToPlayer(player);
                return CommandFeedback.Ok(args,
                    $"Hint unlock results:\n{sb}", "sj/hintall");
            }
            else
            {
                if (singleTotem == null) return totemErr;
                UnlockHintsForTotem(singleTotem, sb);
                RenteVoModSystem.PushJourneyStateToPlayer(player);
                // Trimming drops the trailing newline from the single result line so the grimoire
                // note stays on the same line.
                return CommandFeedback.Ok(args,
                    sb.ToString().Trim() + " Open grimoire to review.", "sj/hintall");
            }
        }

        // ─── /ra sj prime ─────────────────────────────────────────────────────
        //
        // Moves the player to the target stage (discovering the totem if needed)
        // and primes that stage's state probes so the stage can be finished by
        // performing its action, bypassing the environmental gate at the
        // probe-state level.

        public static TextCommandResult HandlePrime(TextCommandCallingArgs args)
        {
            var sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi == null) return CommandFeedback.Err(args, "Server API unavailable.", "sj/prime");

            var player = args.Caller.Player as IServerPlayer;
            if (player == null) return CommandFeedback.Err(args, "Must be run by a player.", "sj/prime");

            var manager = SpiritJourneyTestCommands.GetManager(args, "sj/prime", out var err);
            if (manager == null) return err;

            string totem = SpiritJourneyTestCommands.ResolveTotem(args, 0, out var totemErr);
            if (totem == null) return totemErr;

            int stageNum = (int)args.Parsers[1].GetValue();
            int stageIdx = stageNum - 1;
            if (stageIdx < 0 || stageIdx >= 5)
                return CommandFeedback.Err(args,
                    "Stage must be 1-5. " +
                    $"Got: {stageNum}.", "sj/prime");

            string uid = player.PlayerUID;
            double hours = sapi.World?.Calendar?.TotalHours ?? 0;

            // Discovery must happen first; otherwise the manager has no journey to put on a stage.
            if (!manager.HasDiscovered(uid, totem))
                SpiritJourneyTestCommands.DiscoverSingleTotem(uid, manager, totem, hours);

            // ForceStage runs only when the stage differs, so re-priming the current stage keeps
            // its existing start time.
            if (manager.GetCurrentStage(uid, totem) != stageIdx)
                manager.ForceStage(uid, totem, stageIdx, hours);

            // Keeps the clue/action tracking aligned with the forced stage before the probes are
            // primed for it.
            SpiritJourneyTestCommands.SyncClueActionStage(uid, totem, stageIdx);
            var probeMessages = PrimeProbesForStage(totem, stageIdx, player);

            var out_ = new StringBuilder();
            out_.AppendLine($"Primed {totem} stage {stageNum} (index {stageIdx}).");
            // An empty list covers several cases that PrimeProbesForStage cannot tell apart, so
            // the message names all of them.
            if (probeMessages.Count == 0)
            {
                out_.AppendLine("  No stage-advancement probes found for this totem/stage." +
                                " The stage may be action-only (no state probe), the probe" +
                                " manager isn't initialised, or the probes haven't loaded.");
            }
            else
            {
                foreach (var m in probeMessages) out_.AppendLine($"  {m}");
            }

            // Condition texts come from the factory, not from the probe's stage definition, and
            // are listed only for reference.
            var conditions = SpiritJourneyDefinitionFactory.GetConditionDescriptions(totem, stageIdx);
            if (conditions.Count > 0)
            {
                out_.AppendLine("  Env gate (auto-bypassed by prime):");
                foreach (var c in conditions) out_.AppendLine($"    - {c}");
            }
            out_.AppendLine("  Use /ra sj evaluate to re-check live condition state.");

            return CommandFeedback.Ok(args, out_.ToString(), "sj/prime");
        }

        /// <summary>
        /// Returns one line per matching state probe, or an empty list when the probe manager or
        /// the probe list is missing.
        /// </summary>
        private static List<string> PrimeProbesForStage(string totem, int stageIdx,
            IServerPlayer player)
        {
            var results = new List<string>();
            var mgr = RenteVoModSystem.ProbeManager;
            if (mgr == null) return results;

            string mapKey = totem + "-journey";
            var probes = mgr.GetProbes(mapKey);
            if (probes == null || probes.Count == 0) return results;

            // Indexed loop because the probe state is looked up by the probe's position in the
            // list, not by the probe object.
            for (int i = 0; i < probes.Count; i++)
            {
                if (probes[i] is not SpiritJourneyStateProbe sj) continue;
                if (sj.StageNumber != stageIdx) continue;

                // A probe with no state store is reported and skipped, so one missing store does
                // not stop the others from being primed.
                var state = mgr.GetProbeState(mapKey, i);
                if (state == null)
                {
                    results.Add($"probe[{i}] {sj.GetType().Name}: state store missing.");
                    continue;
                }
                // The probe changes its own state for this player and returns a description of
                // what it did, which is shown to the caller.
                string msg = sj.PrimeForTest(player, state);
                results.Add($"probe[{i}] {sj.GetType().Name}: {msg}");
            }
            return results;
        }

        /// <summary>
        /// Collects every non-blank test recipe from state probes of the given stage, in probe
        /// order.
        /// </summary>
        private static List<string> GetProbeRecipesForStage(string totem, int stageIdx)
        {
            var results = new List<string>();
            var probeMgr = RenteVoModSystem.ProbeManager;
            if (probeMgr == null) return results;

            string mapKey = totem + "-journey";
            var probes = probeMgr.GetProbes(mapKey);
            if (probes == null || probes.Count == 0) return results;

            foreach (var probe in probes)
            {
                if (probe is not SpiritJourneyStateProbe sjStateForRecipe) continue;
                if (sjStateForRecipe.StageNumber != stageIdx) continue;
                string uniqueRecipe = sjStateForRecipe.GetTestRecipe();
                if (!string.IsNullOrWhiteSpace(uniqueRecipe))
                    results.Add(uniqueRecipe);
            }
            return results;
        }

        // ─── /ra sj recipe ────────────────────────────────────────────────────

        public static TextCommandResult HandleRecipe(TextCommandCallingArgs args)
        {
            string totem = SpiritJourneyTestCommands.ResolveTotem(args, 0, out var totemErr);
            if (totem == null) return totemErr;

            int stageNum = (int)args.Parsers[1].GetValue();
            int stageIdx = stageNum - 1;
            if (stageIdx < 0 || stageIdx >= 5)
                return CommandFeedback.Err(args, "Stage must be 1-5.", "sj/recipe");

            var sb = new StringBuilder();
            // Capitalises only the first letter for the heading, e.g. "bear" becomes "Bear".
            string totemDisplay = char.ToUpper(totem[0]) + totem.Substring(1);
            sb.AppendLine($"=== Testing Recipe: {totemDisplay} Stage {stageNum} ===");
            sb.AppendLine();

            sb.AppendLine("SETUP:");
            sb.AppendLine($"  /ra sj advance {totem} {stageNum}");

            var conditions = SpiritJourneyDefinitionFactory.GetConditionDescriptions(totem, stageIdx);
            sb.AppendLine();
            sb.AppendLine("ENVIRONMENT NEEDED:");
            if (conditions.Count == 0)
            {
                sb.AppendLine("  (none -- action-only stage)");
            }
            else
            {
                foreach (var c in conditions)
                    sb.AppendLine($"  - {c}");
            }

            sb.AppendLine();
            sb.AppendLine("VERIFY CONDITIONS:");
            sb.AppendLine($"  /ra sj evaluate {totem} {stageNum}");
            sb.AppendLine("  (all environmental conditions should show [PASS])");

            sb.AppendLine();
            sb.AppendLine("PERFORM ACTION:");
            // Probe recipes may span several lines; each line is indented on its own below.
            var probeRecipes = GetProbeRecipesForStage(totem, stageIdx);
            if (probeRecipes.Count == 0)
            {
                sb.AppendLine("  [No per-probe action hint registered for this stage. " +
                              "Probes can override SpiritJourneyStateProbe.GetTestRecipe() to " +
                              "contribute one. See stage conditions above.]");
            }
            else
            {
                foreach (var hint in probeRecipes)
                    foreach (var line in hint.Split('\n'))
                        sb.AppendLine($"  {line.TrimEnd()}");
            }

            sb.AppendLine();
            sb.AppendLine("VERIFY ADVANCEMENT:");
            sb.AppendLine($"  /ra sj status {totem}");
            // After advance and the action, the journey should move one stage past the one being
            // tested, hence stageNum + 1.
            sb.AppendLine($"  (should show: Current stage: {stageNum + 1})");

            sb.AppendLine();
            sb.AppendLine("SHORTCUT (skip environment):");
            // Alternative path: prime sets the probe state directly, so only the action remains to
            // be performed.
            sb.AppendLine($"  /ra sj prime {totem} {stageNum}");
            sb.AppendLine("  [perform action]");
            sb.AppendLine("  (prime bypasses the env gate at the probe-state level; for a " +
                          "config-wide bypass, use configset DevBypassConditions true)");

            return CommandFeedback.Ok(args, sb.ToString(), "sj/recipe");
        }
    }
}
