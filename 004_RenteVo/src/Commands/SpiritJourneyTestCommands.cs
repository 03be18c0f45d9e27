/*
 * Registers the /ra sj chat command tree for testing spirit journeys, and implements the status,
 * advance, reset and discover handlers plus shared argument and formatting helpers. Registration
 * attaches each subcommand's argument parsers and a handler wrapped by CommandFeedback.Wrap with a
 * label such as "sj/status". Several handlers live in the hint, diagnostic, seek and simulate
 * command classes and reuse the internal helpers here. Handlers here fetch the
 * SpiritJourneyManager through GetManager, resolve the totem and optional stage, then change
 * journey, clue-progression and scroll-uniqueness state for the calling player. Handlers that
 * change state then push fresh journey, clue and idol state to that player's client. Each journey
 * is tied to a clue whose ID is the totem type plus "-journey", and discover, reset and advance
 * keep the manager and the clue records in step through that ID.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using System.Linq;
using System.Text;
using RenteVo.Config;
using RenteVo.Idol;
using RenteVo.Systems;
using RenteVo.Totem;

namespace RenteVo.Commands
{
    /// <summary>
    /// Holds no state of its own; everything it reads or changes lives on RenteVoModSystem's static
    /// services, the config and the SpiritJourneyManager.
    /// </summary>
    public static class SpiritJourneyTestCommands
    {
        /// <summary>
        /// Called with the server API; GetOrCreate reuses an existing /ra root if one is already
        /// registered, and the gamemode privilege is required on that root.
        /// </summary>
        public static void Register(ICoreServerAPI sapi)
        {
            // The order of parsers in each WithArgs call fixes the index a handler reads, so the
            // totem is always args.Parsers[0] and a stage, where present, is args.Parsers[1].
            var parsers = sapi.ChatCommands.Parsers;

            // The labels passed to Wrap are the same strings the handlers pass to
            // CommandFeedback.Ok and Err, while the shared resolve helpers report their errors
            // under plain "sj".
            sapi.ChatCommands
                .GetOrCreate("ra")
                .RequiresPrivilege(Privilege.gamemode)

                .BeginSubCommand("sj")
                    .WithDescription("Spirit journey testing commands.")

                    .BeginSubCommand("status")
                        .WithDescription("Show spirit journey status for one or all totems. Usage: /ra sj status [ironfang|stoneshear|timbersaw|fletchwind|barkskin]")
                        .WithArgs(parsers.OptionalWord("totem"))
                        .HandleWith(CommandFeedback.Wrap(HandleStatus, "sj/status"))
                    .EndSubCommand()

                    .BeginSubCommand("advance")
                        .WithDescription("Force-advance to a specific stage, or +1 if stage omitted. Auto-discovers if needed.  "
                            + "Resets hint timers. Usage: /ra sj advance <totem> [stage 1-5]")
                        .WithArgs(parsers.Word("totem"), parsers.OptionalInt("stage"))
                        .HandleWith(CommandFeedback.Wrap(HandleAdvance, "sj/advance"))
                    .EndSubCommand()

                    .BeginSubCommand("reset")
                        .WithDescription("Reset a totem journey to undiscovered state. Use 'all' to reset all 5. "
                            + "Usage: /ra sj reset <totem|all>")
                        .WithArgs(parsers.Word("totem"))
                        .HandleWith(CommandFeedback.Wrap(HandleReset, "sj/reset"))
                    .EndSubCommand()

                    .BeginSubCommand("discover")
                        .WithDescription("Grant discovery without scroll drop. Sets stage to 1 (index 0). "
                            + "Use 'all' for all 5. Usage: /ra sj discover <totem|all>")
                        .WithArgs(parsers.Word("totem"))
                        .HandleWith(CommandFeedback.Wrap(HandleDiscover, "sj/discover"))
                    .EndSubCommand()

                    .BeginSubCommand("prime")
                        .WithDescription("Set probe accumulator just below threshold. Auto-advances to target stage if needed. "
                            + "Usage: /ra sj prime <totem> <stage 1-5>")
                        .WithArgs(parsers.Word("totem"), parsers.Int("stage"))
                        .HandleWith(CommandFeedback.Wrap(SpiritJourneyHintCommands.HandlePrime, "sj/prime"))
                    .EndSubCommand()

                    .BeginSubCommand("evaluate")
                        .WithDescription("Run condition evaluator, show per-condition pass/fail with actual current values. "
                            + "Usage: /ra sj evaluate <totem> [stage 1-5]")
                        .WithArgs(parsers.Word("totem"), parsers.OptionalInt("stage"))
                        .HandleWith(CommandFeedback.Wrap(SpiritJourneyDiagnosticCommands.HandleEvaluate, "sj/evaluate"))
                    .EndSubCommand()

                    .BeginSubCommand("conditions")
                        .WithDescription("Print condition definitions for a stage (no eval). Omit stage to show current. "
                            + "Usage: /ra sj conditions <totem> [stage 1-5]")
                        .WithArgs(parsers.Word("totem"), parsers.OptionalInt("stage"))
                        .HandleWith(CommandFeedback.Wrap(SpiritJourneyDiagnosticCommands.HandleConditions, "sj/conditions"))
                    .EndSubCommand()

                    .BeginSubCommand("hint")
                        .WithDescription("Unlock a specific hint tier for a stage. Tier: 1=Nudge, 2=Direction, 3=Instruction. "
                            + "Usage: /ra sj hint <totem> <stage 1-5> <tier 1-3>")
                        .WithArgs(parsers.Word("totem"), parsers.Int("stage"), parsers.Int("tier"))
                        .HandleWith(CommandFeedback.Wrap(SpiritJourneyHintCommands.HandleHint, "sj/hint"))
                    .EndSubCommand()

                    .BeginSubCommand("hintall")
                        .WithDescription("Unlock all hint tiers for all completed + current stages. Use 'all' for all 5 totems. "
                            + "Usage: /ra sj hintall <totem|all>")
                        .WithArgs(parsers.Word("totem"))
                        .HandleWith(CommandFeedback.Wrap(SpiritJourneyHintCommands.HandleHintAll, "sj/hintall"))
                    .EndSubCommand()

                    .BeginSubCommand("env")
                        .WithDescription("Snapshot current environment at player position. "
                            + "Shows every value any spirit journey condition might check.")
                        .HandleWith(CommandFeedback.Wrap(SpiritJourneyDiagnosticCommands.HandleEnv, "sj/env"))
                    .EndSubCommand()

                    .BeginSubCommand("configset")
                        .WithDescription("Get/set SpiritJourneyConfig fields at runtime. No args = list all. "
                            + "Field only = show value. Usage: /ra sj configset [field] [value]")
                        .WithArgs(parsers.OptionalWord("field"), parsers.OptionalWord("value"))
                        .HandleWith(CommandFeedback.Wrap(SpiritJourneyDiagnosticCommands.HandleConfigSet, "sj/configset"))
                    .EndSubCommand()

                    .BeginSubCommand("recipe")
                        .WithDescription("Print the full testing recipe for a stage. "
                            + "Includes setup commands and what to do in-game. "
                            + "Usage: /ra sj recipe <totem> <stage 1-5>")
                        .WithArgs(parsers.Word("totem"), parsers.Int("stage"))
                        .HandleWith(CommandFeedback.Wrap(SpiritJourneyHintCommands.HandleRecipe, "sj/recipe"))
                    .EndSubCommand()

                    .BeginSubCommand("seek")
                        .WithDescription("Scan loaded map regions for a location matching a stage's climate/terrain conditions, then auto-teleport there. "
                            + "Usage: /ra sj seek <totem> [stage 1-5]")
                        .WithArgs(parsers.Word("totem"), parsers.OptionalInt("stage"))
                        .HandleWith(CommandFeedback.Wrap(SpiritJourneySeekCommand.HandleSeek, "sj/seek"))
                    .EndSubCommand()

                    .BeginSubCommand("simulate")
                        .WithDescription("End-to-end probe pipeline test. Primes a probe, sets threshold, verifies advancement fires. "
                            + "Omit stage to run all 5. Use 'trigger' to test initial A/B/C probes. "
                            + "Usage: /ra sj simulate <totem> [stage 1-5 | trigger]")
                        .WithArgs(parsers.Word("totem"), parsers.OptionalWord("stageOrTrigger"))
                        .HandleWith(CommandFeedback.Wrap(SpiritJourneySimulateCommand.HandleSimulate, "sj/simulate"))
                    .EndSubCommand()

                .EndSubCommand();
        }

        // =====================================================================
        // Shared helpers (used by split partial classes)
        // =====================================================================

        /// <summary>
        /// Resolve and validate the totem argument at the given parser index.
        /// Returns null if the totem type is invalid.
        /// </summary>
        internal static string ResolveTotem(TextCommandCallingArgs args, int parserIndex, out TextCommandResult errorResult)
        {
            // A missing word yields null, which the 'as string ?? ""' turns into an empty string
            // so it reaches the empty check instead of throwing; lowercasing and trimming make
            // "IronFang " and "ironfang" resolve alike.
            string totemType = (args.Parsers[parserIndex].GetValue() as string ?? "")
                .ToLowerInvariant().Trim();

            if (string.IsNullOrEmpty(totemType))
            {
                errorResult = CommandFeedback.Err(args, "Missing totem type. Valid types: ironfang, stoneshear, timbersaw, fletchwind, barkskin.", "sj");
                return null;
            }

            // Which names are accepted is decided by SpiritJourneyDefinitionFactory; the list of
            // names in the message text is fixed and not read from the factory.
            if (!SpiritJourneyDefinitionFactory.IsValidTotemType(totemType))
            {
                errorResult = CommandFeedback.Err(args,
                    $"Unknown totem type '{totemType}'. Valid types: ironfang, stoneshear, timbersaw, fletchwind, barkskin.", "sj");
                return null;
            }

            // On success errorResult is null, so callers only need to test the returned string for
            // null before returning errorResult.
            errorResult = null;
            return totemType;
        }

        /// <summary>
        /// Resolve totem argument, supporting the special value 'all'.
        /// Returns null totem if 'all' was specified (caller should handle each totem).
        /// </summary>
        internal static string ResolveTotemOrAll(TextCommandCallingArgs args, int parserIndex,
            out bool isAll, out TextCommandResult errorResult)
        {
            // Normalized the same way as in ResolveTotem, so "ALL" or " all " also select every
            // totem.
            string raw = (args.Parsers[parserIndex].GetValue() as string ?? "")
                .ToLowerInvariant().Trim();

            if (raw == "all")
            {
                // Returns a null totem with a null errorResult here, so callers must test isAll
                // before treating a null totem as a failure; HandleReset and HandleDiscover check
                // in that order.
                isAll = true;
                errorResult = null;
                return null;
            }

            // Any other word, including an empty one, goes through ResolveTotem, which supplies
            // the matching error.
            isAll = false;
            return ResolveTotem(args, parserIndex, out errorResult);
        }

        /// <summary>
        /// Get the SpiritJourneyManager, returning an error result if unavailable.
        /// </summary>
        internal static SpiritJourneyManager GetManager(TextCommandCallingArgs args,
            string command, out TextCommandResult errorResult)
        {
            // The manager is a static on the mod system; when it is null every command using this
            // helper stops with an error carrying that command's own label.
            var mgr = RenteVoModSystem.JourneyManager;
            if (mgr == null)
            {
                errorResult = CommandFeedback.Err(args, "SpiritJourneyManager is not initialized (server-side only).", command);
                return null;
            }

            errorResult = null;
            return mgr;
        }

        /// <summary>
        /// Resolve the stage argument: if provided, validate 1-5 and convert to 0-based.
        /// If not provided, query the player's current stage.
        /// </summary>
        internal static int ResolveStageArg(TextCommandCallingArgs args, int parserIndex,
            SpiritJourneyManager mgr, string playerUid, string totem,
            out TextCommandResult errorResult)
        {
            // The slot is tested by type, so the explicit-stage branch runs only when the parser
            // actually holds an int.
            var parserValue = args.Parsers[parserIndex].GetValue();

            // Stage was provided
            if (parserValue is int rawStage)
            {
                // Stages are typed 1-based and stored 0-based: stage 3 becomes index 2, and stage
                // 0 becomes -1, which fails the lower bound of the range check.
                int stageIdx = rawStage - 1; // Convert 1-5 to 0-4
                if (stageIdx < 0 || stageIdx >= SpiritJourneyDefinitionFactory.StagesPerJourney)
                {
                    errorResult = CommandFeedback.Err(args,
                        $"Stage must be 1-{SpiritJourneyDefinitionFactory.StagesPerJourney}. " +
                        $"Got: {rawStage}.", "sj");
                    // -1 is the failure marker; callers should rely on errorResult being non-null,
                    // since -1 is never a valid stage index.
                    return -1;
                }

                errorResult = null;
                return stageIdx;
            }

            // No stage provided; use current stage
            if (!mgr.HasDiscovered(playerUid, totem))
            {
                // Without an explicit stage the current stage is used, and that exists only once
                // the journey has been discovered.
                errorResult = CommandFeedback.Err(args,
                    $"Journey '{totem}' not discovered and no stage specified. " +
                    $"Either discover it first or specify a stage (1-5).", "sj");
                return -1;
            }

            // Returns the manager's 0-based current stage as is; this path applies no range check
            // of its own.
            errorResult = null;
            return mgr.GetCurrentStage(playerUid, totem);
        }

        // =====================================================================
        // Shared formatting helpers
        // =====================================================================

        internal static string FormatDuration(double gameHours)
        {
            // Negative durations clamp to "0h" instead of printing a negative value.
            if (gameHours < 0) return "0h";

            // Whole days are truncated and the remainder kept in hours: 50.5 game-hours gives 2
            // days and 2.5 hours, printed "2d 2.5h", while 7.5 prints "7.5h" with no day part.
            int days = (int)(gameHours / 24.0);
            double hours = gameHours - (days * 24.0);

            return days > 0
                ? $"{days}d {hours:F1}h"
                : $"{hours:F1}h";
        }

        /// <summary>
        /// Maps each moon phase to a display label; any value not listed falls back to the enum's
        /// own name.
        /// </summary>
        internal static string MoonPhaseName(EnumMoonPhase phase) => phase switch
        {
            EnumMoonPhase.New => "New (Empty)",
            EnumMoonPhase.WaxingCrescent => "Waxing Crescent",
            EnumMoonPhase.FirstQuarter => "First Quarter",
            EnumMoonPhase.WaxingGibbous => "Waxing Gibbous",
            EnumMoonPhase.Full => "Full",
            EnumMoonPhase.WaningGibbous => "Waning Gibbous",
            EnumMoonPhase.LastQuarter => "Last Quarter",
            EnumMoonPhase.WaningCrescent => "Waning Crescent",
            _ => phase.ToString()
        };

        // =====================================================================
        // COMMAND: /ra sj status [totem]
        // =====================================================================

        private static TextCommandResult HandleStatus(TextCommandCallingArgs args)
        {
            // The server API is reached through the caller's entity, so a caller with no entity
            // gets this error before the player check.
            var sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi == null)
                return CommandFeedback.Err(args, "Server API unavailable.", "sj/status");

            if (args.Caller.Player is not IServerPlayer player)
                return CommandFeedback.Err(args, "Must be run by a player.", "sj/status");

            var mgr = GetManager(args, "sj/status", out var err);
            if (mgr == null) return err;

            string uid = player.PlayerUID;
            // Current game time in hours is passed to the hint-tier lookup; it falls back to 0 if
            // the world or calendar is null.
            double currentHours = sapi.World?.Calendar?.TotalHours ?? 0;

            // Check whether a specific totem was requested
            string rawTotem = (args.Parsers[0].GetValue() as string)?.ToLowerInvariant().Trim();

            // Only a valid totem name selects the detailed view; an omitted or unrecognized name
            // falls through to the summary of all totems without an error.
            if (!string.IsNullOrEmpty(rawTotem) && SpiritJourneyDefinitionFactory.IsValidTotemType(rawTotem))
            {
                return ShowDetailedStatus(args, mgr, uid, rawTotem, currentHours, sapi);
            }

            // Show compact summary for all totems
            var sb = new StringBuilder();
            sb.AppendLine("=== Spirit Journey Status ===");

            // Iterates the factory's totem list, so the summary follows its order and its count.
            foreach (string totemType in SpiritJourneyDefinitionFactory.TotemTypes)
            {
                if (!mgr.HasDiscovered(uid, totemType))
                {
                    sb.AppendLine($"  {totemType}: not discovered");
                    continue;
                }

                // The stage index is 0-based and shown plus one, e.g. index 2 prints "stage 3/5".
                int stage = mgr.GetCurrentStage(uid, totemType);
                bool complete = mgr.IsJourneyComplete(uid, totemType);
                // Passing the current hours lets the manager work out the unlocked tier as of this
                // moment.
                int tier = mgr.GetUnlockedHintTier(uid, totemType, currentHours);

                // A finished journey prints a fixed "COMPLETE (5/5)" instead of its stage and hint
                // tier.
                if (complete)
                    sb.AppendLine($"  {totemType}: COMPLETE (5/5)");
                else
                    sb.AppendLine($"  {totemType}: stage {stage + 1}/5, " +
                                  $"hint tier {tier}/{SpiritJourneyDefinitionFactory.MaxHintTier}");
            }

            return CommandFeedback.Ok(args, sb.ToString(), "sj/status");
        }

        /// <summary>
        /// Builds the per-totem report; the totem has already passed IsValidTotemType, so it is
        /// non-empty and the first-letter indexing below cannot fail.
        /// </summary>
        private static TextCommandResult ShowDetailedStatus(TextCommandCallingArgs args,
            SpiritJourneyManager mgr, string uid, string totem,
            double currentHours, ICoreServerAPI sapi)
        {
            var sb = new StringBuilder();

            // Upper-cases only the first letter, e.g. "ironfang" becomes "Ironfang".
            string display = char.ToUpper(totem[0]) + totem.Substring(1);
            sb.AppendLine($"=== {display} Spirit Journey ===");

            // An undiscovered journey stops after the discovery line and still returns success.
            if (!mgr.HasDiscovered(uid, totem))
            {
                sb.AppendLine("  Discovery: NO (not yet discovered)");
                return CommandFeedback.Ok(args, sb.ToString(), "sj/status");
            }

            int stage = mgr.GetCurrentStage(uid, totem);
            bool complete = mgr.IsJourneyComplete(uid, totem);
            int tier = mgr.GetUnlockedHintTier(uid, totem, currentHours);
            // Time on stage is the current game hour minus the hour this stage was reached, e.g.
            // reached at 100.0 and now 130.0 gives 30 hours.
            double reachedAt = mgr.Progression.GetStageReachedTime(uid, totem);
            double timeOnStage = currentHours - reachedAt;

            sb.AppendLine($"  Discovery: YES");
            sb.AppendLine($"  Current stage: {stage + 1} of {SpiritJourneyDefinitionFactory.StagesPerJourney}  (index {stage})"
                + (complete ? "  COMPLETE" : ""));
            sb.AppendLine($"  Reached at: {reachedAt:F1} game-hours");
            sb.AppendLine($"  Time on stage: {FormatDuration(timeOnStage)}");
            sb.AppendLine($"  Hint tiers unlocked: {tier}/{SpiritJourneyDefinitionFactory.MaxHintTier}");

            // Show next hint timing if not fully unlocked
            if (tier < SpiritJourneyDefinitionFactory.MaxHintTier)
            {
                // The countdown is skipped entirely when the config or its SpiritJourney section
                // is absent.
                var config = RenteVoModSystem.Config?.SpiritJourney;
                if (config != null)
                {
                    // Picks the threshold of the next tier to unlock: tier 0 waits for
                    // HintTier1Hours, tier 1 for HintTier2Hours, and any higher tier for
                    // HintTier3Hours.
                    double threshold = tier switch
                    {
                        0 => config.HintTier1Hours,
                        1 => config.HintTier2Hours,
                        _ => config.HintTier3Hours
                    };

                    // Example: tier 1 with HintTier2Hours of 48 and 30 hours on stage leaves 18,
                    // printed "18.0h"; once the threshold has passed nothing is printed.
                    double remaining = threshold - timeOnStage;
                    if (remaining > 0)
                    {
                        sb.AppendLine($"  Next hint in: {FormatDuration(remaining)}");
                    }
                }
            }

            // Show condition summary
            if (!complete)
            {
                // Conditions are listed only while the journey is unfinished, and only for the
                // 0-based current stage.
                sb.AppendLine("  Conditions:");
                var descriptions = SpiritJourneyDefinitionFactory.GetConditionDescriptions(totem, stage);
                // An empty description list is reported as an action-only stage rather than as
                // missing data.
                if (descriptions.Count == 0)
                {
                    sb.AppendLine("    (none -- action-only stage)");
                }
                else
                {
                    foreach (var desc in descriptions)
                    {
                        sb.AppendLine($"    - {desc}");
                    }
                }
            }

            return CommandFeedback.Ok(args, sb.ToString(), "sj/status");
        }

        // =====================================================================
        // COMMAND: /ra sj advance <totem> [stage 1-5]
        // =====================================================================

        private static TextCommandResult HandleAdvance(TextCommandCallingArgs args)
        {
            var sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi == null)
                return CommandFeedback.Err(args, "Server API unavailable.", "sj/advance");

            if (args.Caller.Player is not IServerPlayer player)
                return CommandFeedback.Err(args, "Must be run by a player.", "sj/advance");

            var mgr = GetManager(args, "sj/advance", out var err);
            if (mgr == null) return err;

            // The totem is resolved after the manager, so a missing manager takes precedence over
            // a bad totem name in the reported error.
            string totem = ResolveTotem(args, 0, out err);
            if (totem == null) return err;

            string uid = player.PlayerUID;
            double currentHours = sapi.World?.Calendar?.TotalHours ?? 0;

            // The optional stage in slot 1 picks between two modes: jump to an explicit stage, or
            // step forward by one.
            var parserValue = args.Parsers[1].GetValue();

            // If stage is explicitly specified, behave like /force-stage
            if (parserValue is int rawStage)
            {
                // Repeats ResolveStageArg's range rule but reports under "sj/advance"; that helper
                // is not used because an omitted stage here means +1, not the current stage.
                int targetIdx = rawStage - 1; // Convert 1-5 to 0-4
                if (targetIdx < 0 || targetIdx >= SpiritJourneyDefinitionFactory.StagesPerJourney)
                {
                    return CommandFeedback.Err(args,
                        $"Stage must be 1-{SpiritJourneyDefinitionFactory.StagesPerJourney}. " +
                        $"Got: {rawStage}.", "sj/advance");
                }

                // Auto-discover if needed
                if (!mgr.HasDiscovered(uid, totem))
                {
                    // Forcing a stage on an undiscovered journey first records discovery in the
                    // manager, clue progression and scroll uniqueness, so the forced stage lands
                    // on a started journey.
                    DiscoverSingleTotem(uid, mgr, totem, currentHours);
                }

                // The old stage is read before ForceStage so the message can tell regression from
                // advancement.
                int oldStage = mgr.GetCurrentStage(uid, totem);
                mgr.ForceStage(uid, totem, targetIdx, currentHours);
                bool nowComplete = mgr.IsJourneyComplete(uid, totem);
                // Clue action-probe stages are moved to the same index so clue progression matches
                // the forced journey stage; the client push comes after both changes so it carries
                // them.
                SyncClueActionStage(uid, totem, targetIdx);
                PushAllClientState(player);

                string desc;
                // Only a lower target counts as regression; forcing the current stage again is
                // reported as advancing, and both messages say hint timers were reset.
                if (targetIdx < oldStage)
                    desc = $"Regressed {totem} from stage {oldStage + 1} " +
                           $"to stage {rawStage}. Hint timers reset.";
                else
                    desc = $"Advanced {totem} to stage {rawStage}" +
                           (nowComplete ? " (COMPLETE)" : "") + ". Hint timers reset.";

                return CommandFeedback.Ok(args, desc, "sj/advance");
            }

            // No stage specified: behave like /grant-stage (advance +1)
            if (!mgr.HasDiscovered(uid, totem))
            {
                // In +1 mode an undiscovered journey is only discovered and left at index 0; it
                // does not also advance, so a second call is needed to reach stage 2.
                DiscoverSingleTotem(uid, mgr, totem, currentHours);
                PushAllClientState(player);
                return CommandFeedback.Ok(args,
                    $"Discovered {totem}. Current stage: 1 (index 0).", "sj/advance");
            }

            // Completed journeys are refused in +1 mode, whereas the explicit-stage branch above
            // has no such check.
            if (mgr.IsJourneyComplete(uid, totem))
            {
                return CommandFeedback.Err(args,
                    $"Journey '{totem}' is already complete (5/5).", "sj/advance");
            }

            // AdvanceStage returns the new 0-based index, which drives the clue sync and is shown
            // plus one.
            int newStage = mgr.AdvanceStage(uid, totem, currentHours);
            bool completed = mgr.IsJourneyComplete(uid, totem);
            SyncClueActionStage(uid, totem, newStage);
            PushAllClientState(player);

            return CommandFeedback.Ok(args,
                $"Advanced {totem} to stage {newStage + 1}/5" +
                (completed ? ". Journey COMPLETE!" : "."), "sj/advance");
        }

        // =====================================================================
        // COMMAND: /ra sj reset <totem|all>
        // =====================================================================

        private static TextCommandResult HandleReset(TextCommandCallingArgs args)
        {
            // Unlike the other handlers here, reset needs neither the server API nor the game
            // time.
            if (args.Caller.Player is not IServerPlayer player)
                return CommandFeedback.Err(args, "Must be run by a player.", "sj/reset");

            var mgr = GetManager(args, "sj/reset", out var err);
            if (mgr == null) return err;

            string uid = player.PlayerUID;
            // The isAll branch must run before the null-totem check, because "all" returns a null
            // totem with no error.
            string totem = ResolveTotemOrAll(args, 0, out bool isAll, out err);

            if (isAll)
            {
                // Each totem is reset whether or not it was discovered, unlike the single-totem
                // path, which requires discovery.
                foreach (string t in SpiritJourneyDefinitionFactory.TotemTypes)
                {
                    ResetSingleTotemState(uid, mgr, t);
                }
                // Idol mastery and idol patterns are reset only in the "all" path, and only when
                // idol templates are loaded.
                var idolTpl = RenteVoModSystem.IdolTemplates;
                if (idolTpl != null)
                    IdolMasteryTracker.ResetAll(player, idolTpl);
                if (idolTpl != null)
                    IdolPatternRewardOutcome.RevokeAllPatterns(player, idolTpl);
                PushAllClientState(player);
                return CommandFeedback.Ok(args,
                    "Reset all 5 spirit journeys, clue progression, scroll uniqueness, idol mastery, and idol patterns. Player must re-discover to begin.", "sj/reset");
            }

            // Reached with a null totem only for a missing or invalid name, where err holds the
            // ResolveTotem message.
            if (totem == null) return err;

            if (!mgr.HasDiscovered(uid, totem))
            {
                return CommandFeedback.Err(args,
                    $"Journey '{totem}' is not discovered -- nothing to reset.", "sj/reset");
            }

            // Resets only this totem's journey, clue and scroll records; idol state is left as it
            // is.
            ResetSingleTotemState(uid, mgr, totem);
            PushAllClientState(player);

            return CommandFeedback.Ok(args,
                $"Reset {totem} journey, clue progression, and scroll uniqueness. Player must re-discover to begin.", "sj/reset");
        }

        /// <summary>
        /// Reset both the SpiritJourneyManager and ClueProgression for a single totem.
        /// </summary>
        private static void ResetSingleTotemState(string uid, SpiritJourneyManager mgr, string totemType)
        {
            // Clue IDs are the totem type plus "-journey", e.g. "ironfang-journey", the same form
            // used for discovery, clue sync and scroll creation.
            string clueId = totemType + "-journey";
            // Clears the manager journey, the clue discovery and the scroll seen-flag, undoing the
            // three records DiscoverSingleTotem writes.
            mgr.ResetJourney(uid, totemType);
            RenteVoModSystem.ClueProgression.RemoveDiscovery(uid, clueId);
            RenteVoModSystem.ScrollUniqueness.MarkUnseen(uid, clueId);
        }

        // =====================================================================
        // ACTION-PROBE STAGE SYNC
        // =====================================================================

        /// <summary>
        /// Sync the journey clue's action-probe stages to the given 0-based
        /// journey stage index.
        /// </summary>
        internal static void SyncClueActionStage(string uid, string totemType, int journeyStageIdx)
        {
            // Passes the 0-based journey stage straight to ClueProgression, so the clue's action
            // stages follow the journey index.
            string clueId = totemType + "-journey";
            RenteVoModSystem.ClueProgression.SetActionStages(uid, clueId, journeyStageIdx);
        }


        /// <summary>
        /// Sends journey state, clue state and idol state to one player, in that order; handlers
        /// call it after changing state so the client view matches the server.
        /// </summary>
        private static void PushAllClientState(IServerPlayer player)
        {
            RenteVoModSystem.PushJourneyStateToPlayer(player);
            var sapi = player?.Entity?.Api as Vintagestory.API.Server.ICoreServerAPI;
            if (sapi != null)
            {
                // Include the current game time so the client receives
                // up-to-date clue timestamps.
                double now = sapi.World.Calendar.TotalHours;
                // The clue packet is stamped with the current game time and is built even when
                // RitualNet is null, in which case the ?. skips the send.
                var cluePacket = RenteVoModSystem.BuildClueStateSyncPacket(player.PlayerUID, now);
                RenteVoModSystem.RitualNet?.SendClueStateTo(player, cluePacket);
            }
            RenteVoModSystem.PushIdolStateToPlayer(player);
        }

        // =====================================================================
        // COMMAND: /ra sj discover <totem|all>
        // =====================================================================

        private static TextCommandResult HandleDiscover(TextCommandCallingArgs args)
        {
            var sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi == null)
                return CommandFeedback.Err(args, "Server API unavailable.", "sj/discover");

            if (args.Caller.Player is not IServerPlayer player)
                return CommandFeedback.Err(args, "Must be run by a player.", "sj/discover");

            var mgr = GetManager(args, "sj/discover", out var err);
            if (mgr == null) return err;

            string uid = player.PlayerUID;
            // This handler records no discovery itself; it only gives scroll items, so journey
            // state is unchanged until something else acts on the scroll.
            string totem = ResolveTotemOrAll(args, 0, out bool isAll, out err);

            if (isAll)
            {
                int discovered = 0;
                foreach (string t in SpiritJourneyDefinitionFactory.TotemTypes)
                {
                    // Already discovered totems are skipped, and only successful scroll grants are
                    // counted toward the reported number.
                    if (mgr.HasDiscovered(uid, t)) continue;
                    if (GiveJourneyScroll(sapi, player, t)) discovered++;
                }
                return CommandFeedback.Ok(args,
                    discovered > 0
                        ? $"Granted {discovered} journey scroll(s). Read them to trigger discovery."
                        : "All journeys already discovered. No scrolls granted.", "sj/discover");
            }

            if (totem == null) return err;

            // An already discovered journey returns success with its current 1-based stage and
            // grants no scroll.
            if (mgr.HasDiscovered(uid, totem))
            {
                int currentStage = mgr.GetCurrentStage(uid, totem);
                return CommandFeedback.Ok(args,
                    $"{totem} already discovered (stage {currentStage + 1}). No change.", "sj/discover");
            }

            // Fails only when the scroll item cannot be resolved; the detail is in the server log
            // written by GiveJourneyScroll.
            if (!GiveJourneyScroll(sapi, player, totem))
                return CommandFeedback.Err(args, $"Failed to create scroll for '{totem}'. Check server log.", "sj/discover");

            return CommandFeedback.Ok(args,
                $"Granted {totem} journey scroll. Read it to trigger discovery.", "sj/discover");
        }

        /// <summary>
        /// Create and give a ritual scroll (rentevo:ritual-scroll) with
        /// the journey's clue ID embedded. Reading it triggers discovery.
        /// Drops the scroll at the player's feet if the inventory is full.
        /// </summary>
        private static bool GiveJourneyScroll(ICoreServerAPI sapi, IServerPlayer player, string totemType)
        {
            // The clue ID is stored on the stack under the "ritualClueId" attribute, which is what
            // ties the scroll to this journey.
            string clueId = totemType + "-journey";
            var item = sapi.World.GetItem(new Vintagestory.API.Common.AssetLocation("rentevo", "ritual-scroll"));
            // Returns false only when the item is not registered, and that case is logged.
            if (item == null)
            {
                sapi.Logger.Error("[RenteVo] GiveJourneyScroll: could not resolve item 'rentevo:ritual-scroll'.");
                return false;
            }
            var stack = new ItemStack(item);
            stack.Attributes.SetString("ritualClueId", clueId);

            // A full inventory does not fail the grant: the stack is spawned as an item entity at
            // the player's position, and true is returned either way.
            if (!player.InventoryManager.TryGiveItemstack(stack))
                sapi.World.SpawnItemEntity(stack, player.Entity.Pos.XYZ);

            return true;
        }

        // =====================================================================
        // DISCOVERY HELPER
        // =====================================================================

        /// <summary>
        /// Single source of truth for granting clue-based discovery of a tester totem.
        /// Used by /ra sj advance (auto-discover path).
        /// </summary>
        internal static void DiscoverSingleTotem(string uid, SpiritJourneyManager mgr,
            string totemType, double currentGameHours)
        {
            // Writes the manager and clue-progression discovery at the given game hour and marks
            // the scroll seen, the same three records ResetSingleTotemState removes.
            string clueId = totemType + "-journey";

            mgr.RecordDiscovery(uid, totemType, currentGameHours);
            RenteVoModSystem.ClueProgression.RecordDiscovery(uid, clueId, currentGameHours);
            RenteVoModSystem.ScrollUniqueness.MarkSeen(uid, clueId);
        }
    }
}
