/*
 * Chat handlers that read and change per-player idol mastery through IdolMasteryTracker, using
 * templates from the static registry. The show handler lists each template's tier and its pop-off
 * counters, or, given a template id, adds progress toward the next tier. Set and jump share one
 * path and differ only in whether counters are synced and in the wording of the feedback. Reset
 * clears records across the registry. Replies go through CommandFeedback tagged with a subcommand
 * name, and successful results are also sent to the server log. These handlers check for a player
 * but not for a server API.
 */
using System.Linq;
using System.Text;
using RenteVo.Idol;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace RenteVo.Commands
{
    /// <summary>
    /// Chat commands to inspect and drive the idol mastery model:
    /// pop-off counters per tier, explicit tier state, and a jump
    /// that also syncs the counters to the chosen tier.
    /// </summary>
    public static class IdolMasteryCommands
    {
        /// <summary>
        /// The optional first argument narrows the output to one template, with an error for an
        /// unknown id. An empty registry is reported as an ordinary success message rather than an
        /// error.
        /// </summary>
        public static TextCommandResult HandleMasteryShow(TextCommandCallingArgs args)
        {
            var sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            var player = args.Caller.Player as IServerPlayer;
            if (player == null)
                return CommandFeedback.Err(args, "Must be run by a player.", "mastery/show");

            var registry = RenteVoModSystem.IdolTemplates;
            if (registry == null || registry.Count == 0)
                return CommandFeedback.Ok(args, "No idol templates registered.", "mastery/show");

            string filter = args[0] as string;
            var sb = new StringBuilder();

            if (!string.IsNullOrEmpty(filter))
            {
                var template = registry.Get(filter);
                if (template == null)
                {
                    string available = string.Join(", ", registry.AllTemplates.Keys);
                    return CommandFeedback.Err(args, $"Unknown templateId '{filter}'. Available: {available}", "mastery/show");
                }
                AppendSnapshotDetailed(sb, player, template);
            }
            else
            {
                sb.AppendLine($"Mastery ({player.PlayerName}):");
                foreach (var kv in registry.AllTemplates)
                {
                    string id = kv.Key;
                    var tpl = kv.Value;
                    // Each template gets its own snapshot, so tiers and counters are tracked per
                    // template id, not globally per player.
                    var snap = IdolMasteryTracker.GetSnapshot(player, id);
                    sb.AppendLine(
                        $"  {id} tier={snap.Tier} " +
                        $"pop-offs: n={snap.NoviceCount} p={snap.PracticedCount} " +
                        $"s={snap.SkilledCount} m={snap.MasterCount}");
                }
            }

            CommandLogHelper.DumpToServerLog(sapi, "idol/mastery/show", sb.ToString());
            return CommandFeedback.Ok(args, sb.ToString(), "mastery/show");
        }

        /// <summary>
        /// The progress line compares the pop-off count at the next tier's prerequisite tier with
        /// the next tier's unlock count. For example, a threshold of 5 with 3 pop-offs prints
        /// "3/5". A threshold of int.MaxValue or no prerequisite counts as unconfigured.
        /// </summary>
        private static void AppendSnapshotDetailed(StringBuilder sb, IServerPlayer player, IdolTemplate template)
        {
            var snap = IdolMasteryTracker.GetSnapshot(player, template.TemplateId);
            sb.AppendLine($"Mastery for {template.TemplateId}");
            sb.AppendLine($"  Current tier: {snap.Tier}");
            sb.AppendLine($"  Pop-off counters:");
            sb.AppendLine($"    novice    = {snap.NoviceCount}");
            sb.AppendLine($"    practiced = {snap.PracticedCount}");
            sb.AppendLine($"    skilled   = {snap.SkilledCount}");
            sb.AppendLine($"    master    = {snap.MasterCount}");

            string nextTier = GetNextTierOrNull(snap.Tier);
            if (nextTier == null)
            {
                sb.AppendLine($"  (Already at the top of the ladder.)");
                return;
            }
            int threshold = template.GetMasteryUnlockCount(nextTier);
            string prereq = IdolMasteryTracker.GetPrerequisiteTier(nextTier);
            if (threshold == int.MaxValue || prereq == null)
            {
                sb.AppendLine($"  Next tier '{nextTier}' has no unlock threshold configured.");
                return;
            }
            int current = IdolMasteryTracker.GetPopOffCount(player, template.TemplateId, prereq);
            sb.AppendLine($"  Next: {nextTier}. {current}/{threshold} {prereq} pop-offs.");
        }

        /// <summary>
        /// The comparison ignores letter case, and the loop stops one before the end, so the last
        /// tier, or a tier not in the order, yields null. The caller reports null as the top of the
        /// ladder.
        /// </summary>
        private static string GetNextTierOrNull(string currentTier)
        {
            var order = IdolMasteryTracker.GetTierOrder();
            for (int i = 0; i < order.Count - 1; i++)
                if (string.Equals(order[i], currentTier, System.StringComparison.OrdinalIgnoreCase))
                    return order[i + 1];
            return null;
        }

        public static TextCommandResult HandleMasterySet(TextCommandCallingArgs args)
        {
            return SetOrJump(args, syncCounters: false, verb: "Set");
        }

        public static TextCommandResult HandleMasteryJump(TextCommandCallingArgs args)
        {
            return SetOrJump(args, syncCounters: true, verb: "Jumped to");
        }

        private static TextCommandResult SetOrJump(TextCommandCallingArgs args, bool syncCounters, string verb)
        {
            string subcmd = syncCounters ? "mastery/jump" : "mastery/set";
            var sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            var player = args.Caller.Player as IServerPlayer;
            if (player == null)
                return CommandFeedback.Err(args, "Must be run by a player.", subcmd);

            var registry = RenteVoModSystem.IdolTemplates;
            if (registry == null || registry.Count == 0)
                return CommandFeedback.Err(args, "No idol templates registered.", subcmd);

            // The tier argument is lowercased before validation, so input casing does not matter
            // and the stored tier is always lowercase.
            string tier = ((string)args[0]).ToLowerInvariant();
            if (!IdolMasteryTracker.IsValidTier(tier))
            {
                string valid = string.Join(", ", IdolMasteryTracker.GetTierOrder());
                return CommandFeedback.Err(args, $"Unknown tier '{tier}'. Valid: {valid}", subcmd);
            }

            string templateFilter = args[1] as string;
            // Without a template argument, the first template in the registry's values is used.
            IdolTemplate template = !string.IsNullOrEmpty(templateFilter)
                ? registry.Get(templateFilter)
                : registry.AllTemplates.Values.FirstOrDefault();
            if (template == null)
                return CommandFeedback.Err(args, $"Template '{templateFilter}' not found.", subcmd);

            // syncCounters is passed straight through; it is the only behavioural difference
            // between set and jump.
            IdolMasteryTracker.SetMasteryTier(player, template.TemplateId, tier, template, syncCounters);
            string feedback = $"{verb} {template.TemplateId} mastery -> {tier} " +
                              (syncCounters ? "(counters synced)." : "(counters unchanged).");
            CommandLogHelper.DumpToServerLog(sapi, $"idol/{subcmd}", feedback);
            return CommandFeedback.Ok(args, feedback, subcmd);
        }

        public static TextCommandResult HandleMasteryReset(TextCommandCallingArgs args)
        {
            var sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            var player = args.Caller.Player as IServerPlayer;
            if (player == null)
                return CommandFeedback.Err(args, "Must be run by a player.", "mastery/reset");

            var registry = RenteVoModSystem.IdolTemplates;
            // Only a null registry is rejected here; an empty one still reaches ResetAll.
            if (registry == null)
                return CommandFeedback.Err(args, "Template registry unavailable.", "mastery/reset");

            IdolMasteryTracker.ResetAll(player, registry);
            CommandLogHelper.DumpToServerLog(sapi, "idol/mastery/reset", "Mastery records cleared for all templates.");
            return CommandFeedback.Ok(args, "Mastery records cleared for all templates.", "mastery/reset");
        }
    }
}
