/*
 * Debug chat-command handlers for the ritual clue system. Each handler reads its arguments from
 * args.Parsers by position and resolves the caller as an IServerPlayer. Most handlers check the
 * clue id against RenteVoModSystem.ScrollClues before they read or change shared static state on
 * RenteVoModSystem: the ClueProgression tracker, ProbeManager, ScrollUniqueness, ClueCooldown, the
 * multiblock manifests and Config. Most outcome texts, successes and errors alike, go to the
 * server log through CommandLogHelper.DumpToServerLog under a "clue/..." tag and are returned
 * through TestOutput. The givescroll, resetprogression and syncclues handlers then build a clue
 * state packet for the player and send it over RitualNet when RitualNet is not null.
 */
using System;
using System.Linq;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using RenteVo.Systems;
using RenteVo.Systems.Probes;

namespace RenteVo.Commands
{
    /// <summary>
    /// Holds no state of its own. Every handler works only on the static registries, trackers and
    /// config exposed by RenteVoModSystem, so calls from different players share that state.
    /// </summary>
    public static class RitualClueCommands
    {
        /// <summary>
        /// Looks up the clue, builds one ritual-scroll stack tagged with the clue id, gives it to
        /// the caller, records the discovery at the current calendar hour and then syncs the
        /// client. The discovery is written only after the give succeeds, so a failed give leaves
        /// the progression unchanged.
        /// </summary>
        public static TextCommandResult HandleGiveScroll(TextCommandCallingArgs args)
        {
            // This is null when the caller has no entity or that entity's Api is not a server API.
            // It is passed to DumpToServerLog as it is.
            var sapi = args.Caller.Entity?.Api as ICoreServerAPI;

            string clueId = (string)args.Parsers[0].GetValue();

            // A null result means the id is not registered. The error reply then lists every
            // registered clue so the caller can pick a valid one.
            var definition = RenteVoModSystem.ScrollClues.Get(clueId);
            if (definition == null)
            {
                var sb = new StringBuilder();
                sb.AppendLine($"givescroll: unknown clue ID '{clueId}'. Available clues:");
                // Sorting by RitualId first puts all clues of one ritual next to each other, and
                // SortOrder orders them within the ritual. This lets the loop below print each
                // ritual header exactly once.
                var ordered = RenteVoModSystem.ScrollClues.AllDefinitions
                    .OrderBy(d => d.RitualId)
                    .ThenBy(d => d.SortOrder)
                    .ToList();
                string currentRitual = "";
                foreach (var d in ordered)
                {
                    // A header prints whenever the ritual changes from the previous row. For
                    // example, sorted rituals A, A, B produce headers A and B, with two clue lines
                    // under A.
                    if (d.RitualId != currentRitual)
                    {
                        sb.AppendLine($"  {d.RitualId}:");
                        currentRitual = d.RitualId;
                    }
                    sb.AppendLine($"    {d.ClueId} -- {d.Title}");
                }
                string errBody = sb.ToString();
                CommandLogHelper.DumpToServerLog(sapi, "clue/givescroll", errBody);
                return TestOutput.Error(errBody);
            }

            // Resolves the item type by domain "rentevo" and path "ritual-scroll". A null result
            // means no item with that code is registered in the world.
            var scrollItem = args.Caller.Player.Entity.World.GetItem(
                new AssetLocation("rentevo", "ritual-scroll"));
            if (scrollItem == null)
            {
                const string missingItem =
                    "givescroll: could not resolve item 'rentevo:ritual-scroll'. Is the itemtype JSON loaded?";
                CommandLogHelper.DumpToServerLog(sapi, "clue/givescroll", missingItem);
                return TestOutput.Error(missingItem);
            }
            var scrollStack = new ItemStack(scrollItem, 1);
            // The clue id is stored in the stack's attribute tree under "ritualClueId". It is the
            // only clue-specific data the scroll carries.
            scrollStack.Attributes.SetString("ritualClueId", clueId);

            IServerPlayer? player = args.Caller.Player as IServerPlayer;
            if (player == null)
            {
                const string noPlayer = "givescroll: could not resolve calling player.";
                CommandLogHelper.DumpToServerLog(sapi, "clue/givescroll", noPlayer);
                return TestOutput.Error(noPlayer);
            }

            // TryGiveItemstack returns false when the stack could not be placed. The handler then
            // returns before the discovery is recorded or any packet is sent.
            if (!player.InventoryManager.TryGiveItemstack(scrollStack))
            {
                const string invFull = "givescroll: player inventory is full. Could not give the scroll.";
                CommandLogHelper.DumpToServerLog(sapi, "clue/givescroll", invFull);
                return TestOutput.Error(invFull);
            }

            // The in-game calendar's total hours serve both as the discovery timestamp and as the
            // time the sync packet is built for. The two therefore agree exactly.
            double totalHours = args.Caller.Player.Entity.World.Calendar.TotalHours;
            RenteVoModSystem.ClueProgression.RecordDiscovery(player.PlayerUID, clueId, totalHours);

            var net = RenteVoModSystem.RitualNet;
            // The sync is skipped when RitualNet is null. The discovery is still recorded, and the
            // client sees it only on a later sync.
            if (net != null)
            {
                var packet = RenteVoModSystem.BuildClueStateSyncPacket(player.PlayerUID, totalHours);
                net.SendClueStateTo(player, packet);
            }

            string body = $"Gave scroll {clueId} ('{definition.Title}'). Right-click to read.";
            CommandLogHelper.DumpToServerLog(sapi, "clue/givescroll", body);
            return TestOutput.Success(body);
        }

        /// <summary>
        /// Prints every registered clue grouped by ritual, using the same RitualId then SortOrder
        /// ordering as the givescroll error text. Each clue line shows its stage count and its drop
        /// tags.
        /// </summary>
        public static TextCommandResult HandleListClues(TextCommandCallingArgs args)
        {
            var sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            var registry = RenteVoModSystem.ScrollClues;

            // An empty registry is reported as a success with a short message, not as an error.
            if (registry.Count == 0)
            {
                const string empty = "No scroll clue definitions registered.";
                CommandLogHelper.DumpToServerLog(sapi, "clue/listclues", empty);
                return TestOutput.Success(empty);
            }

            var sb = new StringBuilder();
            sb.AppendLine($"Registered scroll clues ({registry.Count}):");

            var ordered = registry.AllDefinitions
                .OrderBy(d => d.RitualId)
                .ThenBy(d => d.SortOrder)
                .ToList();

            string currentRitual = "";
            foreach (var definition in ordered)
            {
                if (definition.RitualId != currentRitual)
                {
                    // The leading newline puts a blank line before each ritual header, so the
                    // groups are visually separated.
                    sb.AppendLine($"\n  {definition.RitualId}:");
                    currentRitual = definition.RitualId;
                }
                // Drop tags are comma-joined. An empty tag list prints "(none)" so the bracket
                // never looks blank.
                string dropTags = definition.DropTags.Count > 0
                    ? string.Join(", ", definition.DropTags)
                    : "(none)";
                sb.AppendLine($"    {definition.ClueId}. {definition.Title} " +
                              $"[{definition.Stages.Count} stage(s), tags: {dropTags}]");
            }

            string body = sb.ToString();
            CommandLogHelper.DumpToServerLog(sapi, "clue/listclues", body);
            return TestOutput.Success(body);
        }

        // Debug surface for the progression tracker. With no clueId, prints a
        // one-line summary per discovered clue plus per-ritual advancement cooldown
        // status. With a clueId, dumps the full progression snapshot.
        public static TextCommandResult HandleClueProgress(TextCommandCallingArgs args)
        {
            var sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            // The cast is nullable because the argument is optional. A null or empty value
            // switches the handler to summary mode.
            var clueArg = (string?)args.Parsers[0].GetValue();

            var player = args.Caller.Player as IServerPlayer;
            if (player == null)
            {
                const string noPlayer = "clueprogress: could not resolve calling player.";
                CommandLogHelper.DumpToServerLog(sapi, "clue/progress", noPlayer);
                return TestOutput.Error(noPlayer);
            }

            // An empty clueId means "summary mode".
            if (string.IsNullOrEmpty(clueArg))
            {
                return HandleClueProgressSummary(player);
            }

            var definition = RenteVoModSystem.ScrollClues.Get(clueArg);
            if (definition == null)
            {
                string msg = $"clueprogress: unknown clue ID '{clueArg}'.";
                CommandLogHelper.DumpToServerLog(sapi, "clue/progress", msg);
                return TestOutput.Error(msg);
            }

            var tracker = RenteVoModSystem.ClueProgression;
            string playerUid = player.PlayerUID;
            double now = player.Entity.World.Calendar.TotalHours;
            // This is the highest valid stage index. A clue with 4 stages gives 3, and a clue with
            // no stages gives -1.
            int maxIndex = definition.Stages.Count - 1;
            var config = RenteVoModSystem.Config;

            // A missing snapshot is reported as a success, because having no data is a normal
            // state before the scroll is given.
            if (!tracker.TryGetProgress(playerUid, clueArg, out var snapshot))
            {
                string noData = $"{clueArg}: No progression data yet. Give yourself the scroll first.";
                CommandLogHelper.DumpToServerLog(sapi, "clue/progress", noData);
                return TestOutput.Success(noData);
            }

            // The stage position is measured from the start of the current confirmed passive
            // stage, not from discovery. For example, with 24 hours per stage, discovery at 100,
            // now at 190 and ConfirmedPassiveStage 3: elapsed is 90, the anchor is 72, 18 hours
            // fall into the stage, and the percentage is 75.
            double elapsed = now - snapshot.DiscoveredAtHours;
            int computedStage = tracker.ComputeCurrentStage(
                playerUid, clueArg, now, config.PassiveDecodeHours, maxIndex);
            double anchorHour = snapshot.ConfirmedPassiveStage * (double)config.PassiveDecodeHours;
            // The Max clamps to zero whenever the anchor lies past the elapsed time, so the
            // progress line never shows negative hours.
            double hoursIntoCurrentStage = Math.Max(0.0, elapsed - anchorHour);
            // When PassiveDecodeHours is zero or negative, the percentage is forced to 0 instead
            // of dividing by it.
            double percentIntoStage = config.PassiveDecodeHours > 0f
                ? (hoursIntoCurrentStage / config.PassiveDecodeHours) * 100.0
                : 0.0;

            string ritualId = definition.RitualId;
            // The tracker reports this per ritual, not per clue. A negative value is rendered as
            // "none" in the cooldown line below.
            double lastAdvanceHour = tracker.GetLastAdvancementHour(playerUid, ritualId);
            double cooldownHours = config.ClueAdvancementCooldownHours;
            // The ACTIVE/clear flag comes from the tracker's own check against now and the
            // configured cooldown. It is not recomputed from lastAdvanceHour here.
            bool onCooldown = tracker.IsRitualOnCooldown(playerUid, ritualId, now, cooldownHours);

            var sb = new StringBuilder();
            sb.AppendLine($"Progression for {clueArg}:");
            sb.AppendLine($"  Discovered at:     {snapshot.DiscoveredAtHours:F1} hours");
            sb.AppendLine($"  Current time:      {now:F1} hours");
            sb.AppendLine($"  Elapsed:           {elapsed:F1} hours");
            sb.AppendLine($"  Hours/stage:       {config.PassiveDecodeHours}");
            sb.AppendLine($"  Confirmed passive: {snapshot.ConfirmedPassiveStage}");
            sb.AppendLine($"  Action stages:     {snapshot.ActionStages}");
            sb.AppendLine($"  Computed stage:    {computedStage} / {maxIndex}");
            sb.AppendLine($"  Last seen:         {snapshot.LastSeenStage}");
            sb.AppendLine($"  Next-stage progress: {hoursIntoCurrentStage:F1} / {config.PassiveDecodeHours} hrs ({percentIntoStage:F1}%)");
            sb.AppendLine($"  Ritual cooldown:   {(onCooldown ? "ACTIVE" : "clear")} (last adv: {(lastAdvanceHour >= 0 ? $"{lastAdvanceHour:F1}h" : "none")})");

            string body = sb.ToString();
            CommandLogHelper.DumpToServerLog(sapi, "clue/progress", body);
            return TestOutput.Success(body);
        }

        // Debug surface. Dumps the situational readings for whatever survey stage
        // the player currently holds for the clue. No mutation.
        public static TextCommandResult HandleClueSurvey(TextCommandCallingArgs args)
        {
            // Reads the survey stage and the situational rows that ProbeManager returns for the
            // caller and clue. It only reads; nothing is written.
            var sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            string clueArg = (string)args.Parsers[0].GetValue();
            var player = args.Caller.Player as IServerPlayer;
            if (player == null)
            {
                const string noPlayer = "cluesurvey: could not resolve calling player.";
                CommandLogHelper.DumpToServerLog(sapi, "clue/survey", noPlayer);
                return TestOutput.Error(noPlayer);
            }

            // This check runs after the player check. Unlike the other errors, the usage error
            // here is returned without being logged.
            if (string.IsNullOrEmpty(clueArg))
            {
                return TestOutput.Error("cluesurvey: usage /ra cluesurvey <clueId>.");
            }

            if (RenteVoModSystem.ScrollClues.Get(clueArg) == null)
            {
                string msg = $"cluesurvey: unknown clue ID '{clueArg}'.";
                CommandLogHelper.DumpToServerLog(sapi, "clue/survey", msg);
                return TestOutput.Error(msg);
            }

            var manager = RenteVoModSystem.ProbeManager;
            if (manager == null)
            {
                const string notInit = "cluesurvey: ProbeManager is not initialized.";
                CommandLogHelper.DumpToServerLog(sapi, "clue/survey", notInit);
                return TestOutput.Error(notInit);
            }

            // The stage is nullable, and the header prints "none" when the manager returns no
            // value.
            int? stage = manager.GetSurveyStage(player, clueArg);
            var rows = manager.GetSurveyRows(player, clueArg);

            var sb = new StringBuilder();
            sb.AppendLine($"Survey for {clueArg} (stage {(stage.HasValue ? stage.Value.ToString() : "none")}):");
            if (rows.Count == 0)
            {
                sb.AppendLine("  (no situational readings at this stage)");
            }
            else
            {
                foreach (var row in rows)
                {
                    // Lang.Get formats the row's lang key with the row value as its argument. Each
                    // output line shows the raw key, the value with up to three decimals, and the
                    // localized text, so a key can be checked against its translation.
                    string localized = Lang.Get(row.LangKey, row.Value);
                    sb.AppendLine($"  {row.LangKey} = {row.Value:0.###}   \"{localized}\"");
                }
            }

            string body = sb.ToString();
            CommandLogHelper.DumpToServerLog(sapi, "clue/survey", body);
            return TestOutput.Success(body);
        }

        // No-arg summary mode of HandleClueProgress.
        // Lists every discovered clue with its computed stage and percent progress
        // toward the next stage, plus per-ritual advancement cooldown status.
        private static TextCommandResult HandleClueProgressSummary(IServerPlayer player)
        {
            // The server API is taken from the player's entity, because this helper receives only
            // the player and not the command args.
            var sapi = (player.Entity as Entity)?.Api as ICoreServerAPI;
            var tracker = RenteVoModSystem.ClueProgression;
            var config = RenteVoModSystem.Config;
            string playerUid = player.PlayerUID;
            double now = player.Entity.World.Calendar.TotalHours;

            // This covers only clues the player has discovered. With none, the reply is a success
            // and the ritual cooldown section is skipped.
            var ids = tracker.GetDiscoveredClueIds(playerUid);
            if (ids.Count == 0)
            {
                const string noClues = "No clues discovered yet.";
                CommandLogHelper.DumpToServerLog(sapi, "clue/progress", noClues);
                return TestOutput.Success(noClues);
            }

            var sb = new StringBuilder();
            sb.AppendLine($"Clue progress summary (time: {now:F1}h):");

            // The set collects distinct ritual ids across the discovered clues. Each ritual's
            // cooldown line then prints once, even when several of its clues were discovered.
            var ritualIds = new System.Collections.Generic.HashSet<string>();
            foreach (var clueId in ids)
            {
                var definition = RenteVoModSystem.ScrollClues.Get(clueId);
                // A clue whose definition is no longer registered, or which has no snapshot, is
                // skipped. Its ritual is added to the set only if another of its clues passes both
                // checks.
                if (definition == null) continue;
                if (!tracker.TryGetProgress(playerUid, clueId, out var snapshot)) continue;

                ritualIds.Add(definition.RitualId);
                // Uses the same stage and percent arithmetic as the single-clue view, so the two
                // modes report matching numbers.
                int maxIndex = definition.Stages.Count - 1;
                int computedStage = tracker.ComputeCurrentStage(
                    playerUid, clueId, now, config.PassiveDecodeHours, maxIndex);

                double elapsed = now - snapshot.DiscoveredAtHours;
                double anchorHour = snapshot.ConfirmedPassiveStage * (double)config.PassiveDecodeHours;
                double hoursIntoCurrentStage = Math.Max(0.0, elapsed - anchorHour);
                double percentIntoStage = config.PassiveDecodeHours > 0f
                    ? (hoursIntoCurrentStage / config.PassiveDecodeHours) * 100.0
                    : 0.0;
                // Remaining hours go negative once the stage time is passed. For example, 24 hours
                // per stage with 30 hours into the stage gives -6, printed as "ready (overflow
                // 6h)". An exact 0 also prints as ready.
                double hoursRemaining = config.PassiveDecodeHours - hoursIntoCurrentStage;
                string hoursRemainingText = hoursRemaining > 0
                    ? $"{hoursRemaining:F0}h left"
                    : $"ready (overflow {-hoursRemaining:F0}h)";

                // Situational-probe progress for the clue's first probe, shown inline.
                string probeText = "";
                var probeManager = RenteVoModSystem.ProbeManager;
                if (probeManager != null)
                {
                    // Only the probe at index 0 of the clue is shown. Both the probe and its state
                    // must be non-null for the text to appear.
                    var probe = probeManager.GetProbe(clueId, 0);
                    var probeState = probeManager.GetProbeState(clueId, 0);
                    if (probe != null && probeState != null)
                    {
                        probeText = "  probe=" + probe.GetProgressSummary(playerUid, probeState);
                    }
                }

                sb.AppendLine(
                    $"  {clueId}  " +
                    $"stage {computedStage}/{maxIndex}  " +
                    $"passive={snapshot.ConfirmedPassiveStage}  " +
                    $"action={snapshot.ActionStages}" +
                    probeText + "  " +
                    $"next: {percentIntoStage:F1}% ({hoursRemainingText})");
            }

            // Rituals listed in ordinal order.
            foreach (var ritualId in ritualIds.OrderBy(r => r, StringComparer.Ordinal))
            {
                double lastAdvanceHour = tracker.GetLastAdvancementHour(playerUid, ritualId);
                bool onCooldown = tracker.IsRitualOnCooldown(
                    playerUid, ritualId, now, config.ClueAdvancementCooldownHours);
                // The remaining time is last advancement plus cooldown minus now. For example,
                // last advancement at 100, a 48-hour cooldown and now at 130 give "18.0h
                // remaining".
                string cooldownText = !onCooldown
                    ? "clear"
                    : $"ACTIVE ({(lastAdvanceHour + config.ClueAdvancementCooldownHours - now):F1}h remaining)";
                sb.AppendLine($"  Ritual cooldown ({ritualId}): {cooldownText}");
            }

            string body = sb.ToString();
            CommandLogHelper.DumpToServerLog(sapi, "clue/progress", body);
            return TestOutput.Success(body);
        }

        /// <summary>
        /// Requires that the clue is discovered. It asks the tracker to prime passive progress with
        /// a factor of 1.0, then reports the confirmed passive stage and how far the surplus hours
        /// reach into the next stage.
        /// </summary>
        public static TextCommandResult HandlePrimeClue(TextCommandCallingArgs args)
        {
            var sapi = args.Caller.Entity?.Api as ICoreServerAPI;

            string clueArg = (string)args.Parsers[0].GetValue();

            IServerPlayer? player = args.Caller.Player as IServerPlayer;
            if (player == null)
            {
                const string noPlayer = "primeclue: could not resolve calling player.";
                CommandLogHelper.DumpToServerLog(sapi, "clue/prime", noPlayer);
                return TestOutput.Error(noPlayer);
            }

            var definition = RenteVoModSystem.ScrollClues.Get(clueArg);
            if (definition == null)
            {
                string msg = $"primeclue: unknown clue ID '{clueArg}'.";
                CommandLogHelper.DumpToServerLog(sapi, "clue/prime", msg);
                return TestOutput.Error(msg);
            }

            var tracker = RenteVoModSystem.ClueProgression;
            string playerUid = player.PlayerUID;
            double now = player.Entity.World.Calendar.TotalHours;
            var config = RenteVoModSystem.Config;
            int maxIndex = definition.Stages.Count - 1;

            // Priming needs an existing discovery record. Without one, the handler points the
            // caller to givescroll instead of creating a record.
            if (!tracker.HasDiscovered(playerUid, clueArg))
            {
                string notDiscovered = $"primeclue: you haven't discovered '{clueArg}' yet. " +
                    $"Use /ra givescroll {clueArg} first.";
                CommandLogHelper.DumpToServerLog(sapi, "clue/prime", notDiscovered);
                return TestOutput.Error(notDiscovered);
            }

            // A false return is reported as the clue already being at its maximum passive stage,
            // with maxIndex passed as that bound.
            if (!tracker.PrimePassiveProgress(playerUid, clueArg, definition.RitualId,
                    now, config.PassiveDecodeHours, maxIndex, 1.0))
            {
                string alreadyMax = $"primeclue: '{clueArg}' is already at max passive stage. Nothing to prime.";
                CommandLogHelper.DumpToServerLog(sapi, "clue/prime", alreadyMax);
                return TestOutput.Error(alreadyMax);
            }

            // Re-reads the snapshot after priming so the report shows the values the tracker now
            // holds.
            if (!tracker.TryGetProgress(playerUid, clueArg, out var snapshot))
            {
                const string lost = "primeclue: unexpected state. Progress lost after prime.";
                CommandLogHelper.DumpToServerLog(sapi, "clue/prime", lost);
                return TestOutput.Error(lost);
            }

            // The surplus is the hours past the start of the confirmed passive stage. For example,
            // discovery at 50, now at 200, ConfirmedPassiveStage 6 and 24 hours per stage give 200
            // - 50 - 144 = 6, which is 25%.
            double surplus = now - snapshot.DiscoveredAtHours - snapshot.ConfirmedPassiveStage * (double)config.PassiveDecodeHours;
            string body = $"Primed {clueArg}: passive={snapshot.ConfirmedPassiveStage}, " +
                $"surplus={surplus:F1}/{config.PassiveDecodeHours}h " +
                $"({surplus / config.PassiveDecodeHours * 100:F1}%). " +
                $"Do /time add 2 hours then /ra clueprogress to verify advancement.";
            CommandLogHelper.DumpToServerLog(sapi, "clue/prime", body);
            return TestOutput.Success(body);
        }

        /// <summary>
        /// Overwrites the action stage count for a discovered clue, clears that clue's probe
        /// accumulators for the player, then reports the recomputed stage.
        /// </summary>
        public static TextCommandResult HandleSetActionStage(TextCommandCallingArgs args)
        {
            var sapi = args.Caller.Entity?.Api as ICoreServerAPI;

            string clueArg = (string)args.Parsers[0].GetValue();
            // Parser 1 supplies the stage count as an int, which is passed to the tracker as
            // given.
            int stageValue = (int)args.Parsers[1].GetValue();

            IServerPlayer? player = args.Caller.Player as IServerPlayer;
            if (player == null)
            {
                const string noPlayer = "setactionstage: could not resolve calling player.";
                CommandLogHelper.DumpToServerLog(sapi, "clue/setactionstage", noPlayer);
                return TestOutput.Error(noPlayer);
            }

            var definition = RenteVoModSystem.ScrollClues.Get(clueArg);
            if (definition == null)
            {
                string msg = $"setactionstage: unknown clue ID '{clueArg}'.";
                CommandLogHelper.DumpToServerLog(sapi, "clue/setactionstage", msg);
                return TestOutput.Error(msg);
            }

            var tracker = RenteVoModSystem.ClueProgression;
            if (!tracker.HasDiscovered(player.PlayerUID, clueArg))
            {
                string notDiscovered =
                    $"setactionstage: no progression data for '{clueArg}'. Give yourself the scroll first.";
                CommandLogHelper.DumpToServerLog(sapi, "clue/setactionstage", notDiscovered);
                return TestOutput.Error(notDiscovered);
            }

            tracker.SetActionStages(player.PlayerUID, clueArg, stageValue);

            // A stage jump invalidates in-flight probe progress, so reset this
            // clue's probe accumulators for the player.
            int accumulatorsCleared = RenteVoModSystem.ProbeManager?
                .ResetForClue(player.PlayerUID, clueArg) ?? 0;
            CommandLogHelper.DumpToServerLog(sapi, "clue/setactionstage",
                $"Cleared {accumulatorsCleared} probe accumulator(s) for {clueArg} " +
                "(stage jump invalidates in-flight probe progress).");

            double now = player.Entity.World.Calendar.TotalHours;
            int maxIndex = definition.Stages.Count - 1;
            // The stage is computed after the write and the probe reset, so the reply reflects the
            // new action stages.
            int computedStage = tracker.ComputeCurrentStage(
                player.PlayerUID, clueArg, now, RenteVoModSystem.Config.PassiveDecodeHours, maxIndex);

            string body = $"Set action stages for {clueArg} to {stageValue}. Computed stage is now {computedStage}/{maxIndex}.";
            CommandLogHelper.DumpToServerLog(sapi, "clue/setactionstage", body);
            return TestOutput.Success(body);
        }

        // Materials-only completion grant for a clue, without activating anything.
        public static TextCommandResult HandleGrantMaterials(TextCommandCallingArgs args)
        {
            var sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            string clueArg = (string)args.Parsers[0].GetValue();

            IServerPlayer? player = args.Caller.Player as IServerPlayer;
            if (player == null)
            {
                const string noPlayer = "grantmaterials: could not resolve calling player.";
                CommandLogHelper.DumpToServerLog(sapi, "clue/grantmaterials", noPlayer);
                return TestOutput.Error(noPlayer);
            }

            var registry = RenteVoModSystem.MultiblockManifests;
            // This error is returned without being written to the server log.
            if (registry == null)
            {
                return TestOutput.Error("grantmaterials: multiblock manifest registry unavailable.");
            }

            if (string.IsNullOrEmpty(clueArg))
            {
                // Manifest keys are sorted, and the corner totem id is appended last. That id has
                // no manifest entry but can still be granted.
                var ids = registry.AllManifests.Keys.OrderBy(k => k).ToList();
                ids.Add("shipwright-sanctification");
                return TestOutput.Success(
                    "grantmaterials: specify a clueId. Grantable clueIds: " + string.Join(", ", ids));
            }

            // The multiplier falls back to 2 only when Config is null.
            float multiplier = RenteVoModSystem.Config?.ClueCompletionMaterialMultiplier
                ?? 2f;

            // The corner totem clue has its own grant path.
            if (string.Equals(clueArg, "shipwright-sanctification",
                StringComparison.OrdinalIgnoreCase))
            {
                string cornerBody = ClueCompletionMaterialGrant.GrantForCornerTotem(player, multiplier);
                CommandLogHelper.DumpToServerLog(sapi, "clue/grantmaterials", cornerBody);
                return TestOutput.Success("grantmaterials: " + cornerBody);
            }

            // Any other id must have a manifest. Fixture clues without one are rejected with a
            // hint to run the command without an argument.
            var manifest = registry.Get(clueArg);
            if (manifest == null)
            {
                return TestOutput.Error(
                    $"grantmaterials: '{clueArg}' has no multiblock manifest " +
                    $"(fixture clues like shipwright-wheel, or " +
                    $"shipwright-sanctification for the corner totem, can " +
                    $"grant materials). Run without an argument to list valid ids.");
            }

            string body = ClueCompletionMaterialGrant.GrantForClue(player, clueArg, manifest, multiplier);
            CommandLogHelper.DumpToServerLog(sapi, "clue/grantmaterials", body);
            return TestOutput.Success("grantmaterials: " + body);
        }

        // With a clueId argument, resets that single clue's state. With a ritualId,
        // resets every clue of that ritual plus its advancement and acquisition
        // cooldowns. With no argument, resets every clue, acquisition cooldowns,
        // uniqueness history and probe accumulators.
        public static TextCommandResult HandleResetProgression(TextCommandCallingArgs args)
        {
            var sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            var player = args.Caller.Player as IServerPlayer;
            if (player == null)
            {
                const string noPlayer = "resetprogression: could not resolve calling player.";
                CommandLogHelper.DumpToServerLog(sapi, "clue/reset", noPlayer);
                return TestOutput.Error(noPlayer);
            }

            string playerUid = player.PlayerUID;
            string? clueArg = (string?)args.Parsers[0].GetValue();
            var manager = RenteVoModSystem.ScrollClues;
            var tracker = RenteVoModSystem.ClueProgression;
            var uniq = RenteVoModSystem.ScrollUniqueness;
            var cooldowns = RenteVoModSystem.ClueCooldown;
            var probes = RenteVoModSystem.ProbeManager;
            // The current time is read once up front and used only for the post-reset sync packet.
            double now = player.Entity.World.Calendar.TotalHours;

            string body;

            if (string.IsNullOrEmpty(clueArg))
            {
                // Global reset: all clues, all cooldowns, all uniqueness history
                // plus every probe accumulator.
                tracker.ResetPlayer(playerUid);
                // Acquisition cooldowns are cleared for the whole player in global mode. The
                // ritual branch clears them for one ritual only.
                cooldowns.ResetPlayer(playerUid);
                uniq?.ResetPlayer(playerUid);
                if (probes != null)
                {
                    // Each registered probe clue is reset for this player. The per-clue counts are
                    // not reported in global mode.
                    foreach (string probeClueId in probes.RegisteredClueIds)
                    {
                        probes.ResetForClue(playerUid, probeClueId);
                    }
                }
                body = "Reset all clue progression + acquisition cooldowns + uniqueness history + probe accumulators. " +
                       "Use /ra givescroll to re-discover clues.";
            }
            else if (manager.Get(clueArg) != null)
            {
                // Single-clue reset.
                string clueIdLocal = clueArg;
                // Only this clue's discovery, uniqueness mark and probe state are removed. The
                // ritual's advancement and acquisition cooldowns stay as they were.
                tracker.RemoveDiscovery(playerUid, clueIdLocal);
                uniq?.MarkUnseen(playerUid, clueIdLocal);
                int probeStatesCleared = probes?.ResetForClue(playerUid, clueIdLocal) ?? 0;
                body = $"Reset clue {clueIdLocal} " +
                       $"(progression cleared, uniqueness cleared, {probeStatesCleared} probe state(s) reset). " +
                       $"Use /ra givescroll {clueIdLocal} to re-discover. " +
                       $"Sibling clues in the same ritual are untouched.";
            }
            else
            {
                // Otherwise treat the argument as a ritualId; clue ids take precedence.
                string ritualIdLocal = clueArg!;
                // An empty result means the argument matches neither a clue nor a ritual. The
                // error then lists the registered ritual ids in ordinal order.
                var sibs = manager.GetByRitual(ritualIdLocal);
                if (sibs.Count == 0)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine($"resetprogression: '{clueArg}' is neither a registered " +
                                  "clueId nor a registered ritualId.");
                    sb.AppendLine("  Registered ritualIds:");
                    foreach (var r in manager.AllRitualIds.OrderBy(r => r, StringComparer.Ordinal))
                    {
                        sb.AppendLine($"    {r}");
                    }
                    string error = sb.ToString();
                    CommandLogHelper.DumpToServerLog(sapi, "clue/reset", error);
                    return TestOutput.Error(error);
                }

                int clueCount = 0;
                int totalProbeStates = 0;
                // Every sibling clue in the ritual gets the same three removals as a single-clue
                // reset, and the clue and probe-state counts are summed for the reply.
                foreach (var sib in sibs)
                {
                    tracker.RemoveDiscovery(playerUid, sib.ClueId);
                    uniq?.MarkUnseen(playerUid, sib.ClueId);
                    totalProbeStates += probes?.ResetForClue(playerUid, sib.ClueId) ?? 0;
                    clueCount++;
                }
                // The advancement cooldown is held by the progression tracker and the acquisition
                // cooldown by ClueCooldown. A false result, or a null ClueCooldown, is reported as
                // "was clean".
                tracker.ClearRitualCooldown(playerUid, ritualIdLocal);
                bool acquisitionCleared = cooldowns?.ResetPlayerRitual(playerUid, ritualIdLocal) ?? false;
                body = $"Reset ritual {ritualIdLocal} " +
                       $"({clueCount} clue(s), {totalProbeStates} probe state(s)). " +
                       $"Advancement cooldown cleared. " +
                       $"Acquisition cooldown {(acquisitionCleared ? "cleared" : "was clean")}. " +
                       $"Other rituals untouched.";
            }

            // Push the new state immediately. Best-effort: a failure is only logged.
            var net = RenteVoModSystem.RitualNet;
            // The unknown-id error returns before this point, so a sync is sent only after an
            // actual reset. An exception is logged as a warning and does not change the success
            // reply.
            if (net != null)
            {
                try
                {
                    var packet = RenteVoModSystem.BuildClueStateSyncPacket(playerUid, now);
                    net.SendClueStateTo(player, packet);
                }
                catch (Exception ex)
                {
                    sapi?.Logger.Warning(
                        $"[RenteVo] resetprogression: post-reset " +
                        $"sync failed for {player.PlayerName}: {ex.Message}");
                }
            }

            CommandLogHelper.DumpToServerLog(sapi, "clue/reset", body);
            return TestOutput.Success(body);
        }

        // Sends the invoking player a fresh ClueStateSyncPacket immediately.
        public static TextCommandResult HandleSyncClues(TextCommandCallingArgs args)
        {
            var player = args.Caller.Player as IServerPlayer;
            if (player == null)
            {
                var sapi = args.Caller.Entity?.Api as ICoreServerAPI;
                string playerRequired = "syncclues: must be invoked by a player.";
                CommandLogHelper.DumpToServerLog(sapi, "clue/sync", playerRequired);
                return TestOutput.Error(playerRequired);
            }

            var net = RenteVoModSystem.RitualNet;
            if (net == null)
            {
                // The server API is taken from the player's entity world here, because the command
                // caller's entity is not needed once a player is known.
                var sapi = (ICoreServerAPI)((Entity)player.Entity).World.Api;
                string notInit = "syncclues: RitualNet is not initialized (server-side only).";
                CommandLogHelper.DumpToServerLog(sapi, "clue/sync", notInit);
                return TestOutput.Error(notInit);
            }

            // Each null-conditional link falls back to hour 0.0, so a missing calendar still
            // produces a packet instead of an exception.
            var api = (ICoreServerAPI)((Entity)player.Entity).World.Api;
            double now = api?.World?.Calendar?.TotalHours ?? 0.0;
            var packet = RenteVoModSystem.BuildClueStateSyncPacket(player.PlayerUID, now);
            net.SendClueStateTo(player, packet);

            string body = $"syncclues: sent fresh clue state packet " +
                          $"({packet.Entries.Count} entr{(packet.Entries.Count == 1 ? "y" : "ies")}).";
            CommandLogHelper.DumpToServerLog(api, "clue/sync", body);
            return TestOutput.Success(body);
        }
    }
}
