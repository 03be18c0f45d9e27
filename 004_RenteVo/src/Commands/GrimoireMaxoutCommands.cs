using System;
using System.Collections.Generic;
using RenteVo.Celestial;
using RenteVo.Config;
using RenteVo.Gui;
using RenteVo.Idol;
using RenteVo.Shipwright.Mastery;
using RenteVo.Systems;
using RenteVo.Totem;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Commands
{
    /// <summary>
    /// <c>/ra maxout</c> -- force the caller's grimoire into the most complete state the mod can
    /// express, built from existing grant primitives: ScrollClueRegistry + ClueProgressionTracker
    /// carry clue discovery, IdolPatternRewardOutcome.GrantAllPatterns + MultiblockPopOffTracker
    /// carry pattern knowledge, DiscoverSingleTotem + ForceStage(4) + SyncClueActionStage complete
    /// journeys, the mastery trackers carry mastery tiers, AstralWitnessStore.Grant +
    /// SetRung(Attuned) carry constellation visibility. Only registered in DevMode.
    /// </summary>
    public static class GrimoireMaxoutCommands
    {
        /// <summary>
        /// Registration is skipped entirely outside DevMode, so the subcommand does not exist there
        /// rather than refusing at run time. The config is read once here, and toggling DevMode
        /// later has no effect until this runs again.
        /// </summary>
        public static void Register(ICoreServerAPI sapi)
        {
            if (!RenteVoModSystem.Config.DevMode)
            {
                sapi.Logger.Notification("[RenteVo] DevMode disabled -- /ra maxout not registered.");
                return;
            }

            // GetOrCreate shares the "ra" root with other command classes. The gamemode privilege
            // set here applies to the whole root chain this call builds on.
            sapi.ChatCommands.GetOrCreate("ra")
                .RequiresPrivilege(Privilege.gamemode)
                .BeginSubCommand("maxout")
                .WithDescription("Force the grimoire into its most complete state for the calling player: "
                    + "all clues fully decoded (hints revealed), all patterns known, mastery at max, "
                    + "journeys complete, altars fully revealed, constellations Attuned.")
                .HandleWith(args => HandleMaxout(sapi, args))
                .EndSubCommand();
        }

        private static TextCommandResult HandleMaxout(ICoreServerAPI sapi, TextCommandCallingArgs args)
        {
            IPlayer callerPlayer = args.Caller.Player;
            // The caller must be a server player because every grant is keyed by that player's UID
            // or player object. A console or command-block caller has no grimoire state to target.
            if (callerPlayer is not IServerPlayer sPlayer)
            {
                return TextCommandResult.Error(
                    "/ra maxout must be run by an in-game player (it targets the caller's own grimoire state).");
            }

            // One timestamp is captured and shared by every step. Backdated discovery, journey
            // stage times and both clue pushes then agree on the same "now".
            double nowHours = sapi.World.Calendar.TotalHours;
            List<string> report = new()
            {
                $"Grimoire maxout for {sPlayer.PlayerName}:"
            };

            // Order matters. Clues run before journeys because the journeys step overwrites the
            // clue action stages for totem clues. Final sync runs last so the client receives the
            // combined result.
            RunStep(report, "clues", () => MaxOutClues(sapi, sPlayer, nowHours));
            RunStep(report, "patterns", () => MaxOutPatterns(sapi, sPlayer));
            RunStep(report, "idol mastery", () => MaxOutIdolMastery(sPlayer));
            RunStep(report, "fixture mastery", () => MaxOutFixtureMastery(sPlayer));
            RunStep(report, "journeys", () => MaxOutJourneys(sapi, sPlayer, nowHours));
            RunStep(report, "totem mastery", () => MaxOutTotemMastery(sPlayer));
            RunStep(report, "constellations", () => MaxOutConstellations(sPlayer));
            RunStep(report, "final sync", () => PushFinalState(sapi, sPlayer, nowHours));

            // The report is joined once and logged before it is returned, so the server log and
            // the chat reply carry identical text, including any FAIL lines.
            string reportText = string.Join("\n", report);
            CommandLogHelper.DumpToServerLog(sapi, "maxout", reportText);
            return TextCommandResult.Success(reportText);
        }

        /// <summary>
        /// Isolates each maxout section: a failure in one is reported as a per-section FAIL line
        /// rather than aborting the remaining grants.
        /// </summary>
        private static void RunStep(List<string> report, string name, Func<string> step)
        {
            try
            {
                // step() runs inside the interpolation. If it throws, nothing is added for that
                // section except the FAIL line from the catch.
                report.Add($"[ok] {name}: {step()}");
            }
            catch (Exception e)
            {
                // Only the type name and message are kept, not the stack trace. Diagnosing a FAIL
                // needs the exception reproduced elsewhere.
                report.Add($"[FAIL] {name}: {e.GetType().Name}: {e.Message}");
            }
        }

        /// <summary>
        /// Clue layer: every definition with stages is rediscovered and stage-advanced to its full
        /// action depth. Discovery is backdated past the hint reveal delay.
        /// </summary>
        private static string MaxOutClues(ICoreServerAPI sapi, IServerPlayer player, double nowHours)
        {
            ScrollClueRegistry? registry = RenteVoModSystem.ScrollClues;
            ClueProgressionTracker? tracker = RenteVoModSystem.ClueProgression;
            if (registry == null || tracker == null)
            {
                throw new InvalidOperationException("clue registry/tracker not initialized");
            }

            // The extra hour keeps discovery strictly older than the reveal delay. For example,
            // with nowHours 1000 and a delay of 24, discovery lands at 975, which is 25 hours old,
            // so hints count as revealed.
            double discoveredAtHours = nowHours - RenteVoModSystem.Config.HintRevealDelayHours - 1.0;
            int count = 0;
            foreach (ScrollClueDefinition def in registry.AllDefinitions)
            {
                // A definition with no stages has no action depth to advance to. It is skipped
                // rather than discovered with zero stages.
                if (def?.Stages == null || def.Stages.Count == 0)
                {
                    continue;
                }

                // Removing first clears any earlier discovery, so RecordDiscovery stores the
                // backdated time instead of keeping a more recent one.
                tracker.RemoveDiscovery(player.PlayerUID, def.ClueId);
                tracker.RecordDiscovery(player.PlayerUID, def.ClueId, discoveredAtHours);
                // The full depth is the larger of the last stage index and RequiredActionStages.
                // For example, 4 stages with RequiredActionStages 5 gives 5, while 4 stages with 2
                // required gives 3.
                int fullStages = Math.Max(def.Stages.Count - 1, def.RequiredActionStages);
                tracker.SetActionStages(player.PlayerUID, def.ClueId, fullStages);
                count++;
            }

            // Without a network, the tracker is still updated and only the client push is skipped.
            RitualNetwork? net = RenteVoModSystem.RitualNet;
            if (net != null)
            {
                ClueStateSyncPacket clueState = RenteVoModSystem.BuildClueStateSyncPacket(player.PlayerUID, nowHours);
                net.SendClueStateTo(player, clueState);
            }

            return $"{count} clues discovered + fully decoded (hints backdated visible)";
        }

        /// <summary>
        /// Both pattern-knowledge sources: every template via GrantAllPatterns plus every
        /// multiblock manifest's pop-off bit.
        /// </summary>
        private static string MaxOutPatterns(ICoreServerAPI sapi, IServerPlayer player)
        {
            IdolTemplateRegistry? templateRegistry = RenteVoModSystem.IdolTemplates;
            if (templateRegistry == null)
            {
                throw new InvalidOperationException("idol template registry not initialized");
            }

            IdolPatternRewardOutcome.GrantAllPatterns(sapi, player, templateRegistry);
            // The count reports the size of the registry, not how many patterns were newly
            // granted. Already-known patterns are counted too.
            int templatePatterns = templateRegistry.Count;

            int multiblockBits = 0;
            MultiblockManifestRegistry? manifestRegistry = RenteVoModSystem.MultiblockManifests;
            // A missing manifest registry is tolerated and reported as zero bits, unlike the
            // template registry, which throws.
            if (manifestRegistry != null)
            {
                foreach (string key in manifestRegistry.AllManifests.Keys)
                {
                    MultiblockPopOffTracker.MarkPopped(player, key);
                    multiblockBits++;
                }
            }

            return $"{templatePatterns} template patterns granted, {multiblockBits} multiblock pop-off bits set";
        }

        /// <summary>
        /// Idol mastery ladder directly to the top band, with the XP roll applied. Battle totems cap
        /// at master (no elder rung); no-ladder templates and shipwright segments are skipped.
        /// </summary>
        private static string MaxOutIdolMastery(IServerPlayer player)
        {
            IdolTemplateRegistry? registry = RenteVoModSystem.IdolTemplates;
            if (registry == null)
            {
                throw new InvalidOperationException("idol template registry not initialized");
            }

            int applied = 0;
            int noLadder = 0;
            int battleCapped = 0;
            foreach (KeyValuePair<string, IdolTemplate> kvp in registry.AllTemplates)
            {
                string templateId = kvp.Key;
                // No-ladder and shipwright-segment templates are counted together under one
                // "skipped" total.
                if (GrimoireVisibilityPredicates.IsNoMasteryLadderTemplate(templateId)
                    || GrimoireVisibilityPredicates.IsShipwrightMultiblockSegmentTemplate(templateId))
                {
                    noLadder++;
                    continue;
                }

                // A null template or null category is treated as non-battle and is pushed to
                // elder.
                bool isBattle = string.Equals(kvp.Value?.Category, "battle", StringComparison.OrdinalIgnoreCase);
                if (isBattle)
                {
                    battleCapped++;
                }

                IdolMasteryTracker.SetMasteryTier(
                    player,
                    templateId,
                    isBattle ? "master" : "elder",
                    template: kvp.Value,
                    true);
                applied++;
            }

            // "applied" includes the battle templates that were capped at master, so the elder
            // count in the message overstates by battleCapped.
            return $"{applied} templates -> elder"
                + (battleCapped > 0 ? $" ({battleCapped} battle-totem templates capped at master -- totem ladder has no elder)" : "")
                + (noLadder > 0 ? $" ({noLadder} no-ladder templates skipped by design)" : "");
        }

        /// <summary>
        /// Shipwright fixture ladders straight to the master threshold.
        /// </summary>
        private static string MaxOutFixtureMastery(IServerPlayer player)
        {
            int applied = 0;
            foreach (string templateId in ShipwrightMasteryTracker.KnownTemplates)
            {
                long[] thresholds = ShipwrightMasteryTracker.GetThresholds(templateId);
                // This assumes every ladder returns at least four thresholds. A shorter array
                // throws, and RunStep reports the whole fixture section as FAIL.
                long masterThreshold = thresholds[3]; // index 3 = "master" band per the shipwright ladder contract.
                ShipwrightMasteryTracker.SetCount(player, templateId, masterThreshold);
                applied++;
            }

            return $"{applied} fixture ladders -> master band";
        }

        /// <summary>
        /// Every journey to its terminal stage through the manager's own ForceStage, then the clue
        /// tracker's action stage is synced so the altar unlocks match.
        /// </summary>
        private static string MaxOutJourneys(ICoreServerAPI sapi, IServerPlayer player, double nowHours)
        {
            SpiritJourneyManager? journeys = RenteVoModSystem.JourneyManager;
            if (journeys == null)
            {
                throw new InvalidOperationException("journey manager not initialized");
            }

            int count = 0;
            foreach (string totemType in SpiritJourneyDefinitionFactory.TotemTypes)
            {
                // Discovery has to exist before ForceStage can move a journey. Stage 4 is passed
                // both to the journey and to the clue sync so the two stay equal.
                SpiritJourneyTestCommands.DiscoverSingleTotem(player.PlayerUID, journeys, totemType, nowHours);
                journeys.ForceStage(player.PlayerUID, totemType, 4, nowHours);
                SpiritJourneyTestCommands.SyncClueActionStage(player.PlayerUID, totemType, 4);
                count++;
            }

            return $"{count} journeys complete (activation codes revealed, altars fully unlocked)";
        }

        /// <summary>
        /// Every totem type straight to the master rung with the XP roll applied, then a single
        /// totem mastery push to the player.
        /// </summary>
        private static string MaxOutTotemMastery(IServerPlayer player)
        {
            int count = 0;
            foreach (string totemType in SpiritJourneyDefinitionFactory.TotemTypes)
            {
                TotemMasteryTracker.SetMasteryTier(
                    player,
                    totemType,
                    "master",
                    RenteVoModSystem.Config,
                    true);
                count++;
            }

            // A single push after the loop avoids sending one update per totem type.
            RenteVoModSystem.PushTotemMasteryToPlayer(player);
            return $"{count} totem types -> master";
        }

        /// <summary>
        /// Every constellation except the calibration fixture Attuned -- witness count and studied
        /// nights granted at the configured values, then SetRung forces the Attuned rung.
        /// </summary>
        private static string MaxOutConstellations(IServerPlayer player)
        {
            if (RenteVoModSystem.WitnessStore is not AstralWitnessStore witnessStore)
            {
                throw new InvalidOperationException("witness store not initialized (astral system inactive)");
            }

            AstralWitnessConfig witnessConfig = RenteVoModSystem.Config.AstralWitness;
            int count = 0;
            foreach (string constellationId in ConstellationRegistry.All.Keys)
            {
                // The calibration constellation is always excluded, and the match ignores case.
                if (string.Equals(constellationId, "calibration", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The witness count and studied nights come from config, so the Attuned thresholds
                // follow whatever the server has configured.
                witnessStore.Grant(
                    player,
                    constellationId,
                    witnessConfig.AttunedWitnessCount,
                    witnessConfig.StudiedNightsRequired,
                    conditionsMask: 7);
                // SetRung forces Attuned even if the grant alone would not reach that rung.
                witnessStore.SetRung(player, constellationId, WitnessRung.Attuned);
                count++;
            }

            return $"{count} constellations -> {WitnessRung.Attuned}";
        }

        /// <summary>
        /// One consolidated push of idol, journey and clue state after all grants.
        /// </summary>
        private static string PushFinalState(ICoreServerAPI sapi, IServerPlayer player, double nowHours)
        {
            RenteVoModSystem.PushIdolStateToPlayer(player);
            RenteVoModSystem.PushJourneyStateToPlayer(player);

            RitualNetwork? net = RenteVoModSystem.RitualNet;
            if (net != null)
            {
                // Clue state was already pushed in MaxOutClues; re-push once more so the
                // action stages set by the journeys step are reflected.
                ClueStateSyncPacket clueState = RenteVoModSystem.BuildClueStateSyncPacket(player.PlayerUID, nowHours);
                net.SendClueStateTo(player, clueState);
            }

            // Constellation state is not pushed here because each witness mutation syncs itself.
            return "idol + journey + clue state re-pushed (witness synced per-mutation)";
        }
    }
}
