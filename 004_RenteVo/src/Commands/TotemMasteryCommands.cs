using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RenteVo.Config;
using RenteVo.Totem;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Commands
{
    /// <summary>
    /// Dev `/ra` subcommands that expose TotemMasteryTracker for live observation and per-player
    /// seeding:
    ///
    ///   /ra totem/mastery/list
    ///   /ra totem/mastery/set &lt;type&gt; &lt;tier&gt; [syncCredits]
    ///   /ra totem/mastery/reset [type]
    ///
    /// These commands only read and write mastery state; they don't emit credits on their own.
    /// </summary>
    public static class TotemMasteryCommands
    {
        /// <summary>
        /// `/ra totem/mastery/list` implementation. Reports tier + credits + wireframe + next-unlock
        /// threshold for the calling player across all known totem types.
        /// </summary>
        public static TextCommandResult HandleMasteryList(TextCommandCallingArgs args)
        {
            // Resolved from the caller entity, so a caller with no entity gets the "Server API
            // unavailable" error.
            ICoreServerAPI? sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi == null) return CommandFeedback.Err(args, "Server API unavailable.", "totem/mastery/list");

            IServerPlayer? player = args.Caller.Player as IServerPlayer;
            if (player == null)
                return CommandFeedback.Err(args, "Must be run by a player.", "totem/mastery/list");

            RitualConfig config = RenteVoModSystem.Config;

            // Hybrid type list: union of (a) the known totem types and (b) any types the player
            // currently has tracked mastery state for, so seeded state for other types is
            // visible too.
            List<string> trackedTypes = TotemMasteryTracker.GetTrackedTypes(player);
            // Registry types come first and keep their order. Tracked types are appended only when
            // new.
            List<string> registryTypes = GetKnownTotemTypes(sapi);
            List<string> allTypes = new();
            // Duplicates are detected ignoring case, so "Ironfang" tracked and "ironfang" known
            // are listed once, with the first spelling seen.
            HashSet<string> seenTypes = new(System.StringComparer.OrdinalIgnoreCase);
            foreach (string t in registryTypes)
                if (seenTypes.Add(t)) allTypes.Add(t);
            foreach (string t in trackedTypes)
                if (seenTypes.Add(t)) allTypes.Add(t);

            // Empty only when no types are known and the player has no tracked state.
            if (allTypes.Count == 0)
                return CommandFeedback.Ok(args, "No totem types registered and no mastery state tracked.", "totem/mastery/list");

            List<TotemMasteryTracker.MasterySnapshot> snaps =
                TotemMasteryTracker.GetFullReport(player, allTypes, config);

            var sb = new StringBuilder();
            sb.AppendLine($"Totem Mastery ({player.PlayerName}):");
            foreach (var snap in snaps)
            {
                // int.MaxValue is the value that marks there is no further unlock, shown as
                // "(max)" instead of a number.
                string nextTip = snap.CreditsForNextUnlock == int.MaxValue
                    ? "(max)"
                    : $"(next wireframe @ {snap.CreditsForNextUnlock} credits)";
                sb.AppendLine($"  {snap.TotemType} " +
                              $"tier={snap.Tier} " +
                              $"credits={snap.Credits} " +
                              $"wireframe={snap.WireframeUnlocked} " +
                              $"{nextTip}");
            }

            // The log receives the untrimmed text. The chat reply has its trailing newline
            // trimmed.
            CommandLogHelper.DumpToServerLog(sapi, "totem/mastery/list", sb.ToString());
            return CommandFeedback.Ok(args, sb.ToString().TrimEnd(), "totem/mastery/list");
        }

        /// <summary>
        /// `/ra totem/mastery/set &lt;type&gt; &lt;tier&gt; [syncCredits]` implementation.
        /// Seeds the calling player's mastery tier for the named totem type.
        ///
        /// Unknown totem types are not rejected: the state is written and a warning is added
        /// to the output.
        /// </summary>
        public static TextCommandResult HandleMasterySet(TextCommandCallingArgs args)
        {
            ICoreServerAPI? sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi == null) return CommandFeedback.Err(args, "Server API unavailable.", "totem/mastery/set");

            IServerPlayer? player = args.Caller.Player as IServerPlayer;
            if (player == null)
                return CommandFeedback.Err(args, "Must be run by a player.", "totem/mastery/set");

            // Type and tier are lower-cased before use, so stored keys and tier names are always
            // lower case whatever the player typed.
            string? totemType = ((string?)args.Parsers[0].GetValue())!.ToLowerInvariant();
            string? tierOrAction = ((string?)args.Parsers[1].GetValue())!.ToLowerInvariant();
            // A missing optional argument leaves syncCredits false, so credits stay unchanged by
            // default.
            bool syncCredits = (args.Parsers[2].GetValue() as bool?) ?? false;

            if (string.IsNullOrEmpty(totemType))
                return CommandFeedback.Err(args, "Totem type is required.", "totem/mastery/set");

            // The tier is validated before anything is written. On a bad tier, no state changes
            // and no client push happens.
            if (!TotemMasteryTracker.IsValidTier(tierOrAction!))
            {
                string validList = string.Join(", ", TotemMasteryTracker.GetTierOrder());
                return CommandFeedback.Err(args, $"Unknown tier '{tierOrAction}'. Valid: {validList}", "totem/mastery/set");
            }

            // This check only produces a warning. It runs before the write but never blocks it.
            bool resolved = GetKnownTotemTypes(sapi).Any(t => string.Equals(t, totemType, StringComparison.OrdinalIgnoreCase));

            RitualConfig config = RenteVoModSystem.Config;
            // Passing syncCredits true also adjusts credits to match the tier. Passing false
            // touches only the tier, as the reply text states.
            TotemMasteryTracker.SetMasteryTier(player, totemType!, tierOrAction!, config, syncCredits);

            // Mastery just changed — push fresh state to the client so it reflects the new
            // tier immediately.
            RenteVoModSystem.PushTotemMasteryToPlayer(player);

            var sb = new StringBuilder();
            sb.Append($"Set {player.PlayerName}'s {totemType} mastery to {tierOrAction} " +
                      $"{(syncCredits ? "(credits synced)." : "(credits unchanged).")}");
            // The warning goes on its own line after the main sentence, so the first line of
            // output is the same in both cases.
            if (!resolved)
            {
                sb.AppendLine();
                sb.Append($"  Warning: totem type '{totemType}' is not registered in TotemAuraRegistry. Tracker accepts any string, so state was written, but double-check the spelling.");
            }

            string output = sb.ToString();
            CommandLogHelper.DumpToServerLog(sapi, "totem/mastery/set", output);
            return CommandFeedback.Ok(args, output, "totem/mastery/set");
        }

        /// <summary>
        /// `/ra totem/mastery/reset [type]` implementation. Clears tier + credits. When type is
        /// omitted, clears all tracked totem types.
        /// </summary>
        public static TextCommandResult HandleMasteryReset(TextCommandCallingArgs args)
        {
            ICoreServerAPI? sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi == null) return CommandFeedback.Err(args, "Server API unavailable.", "totem/mastery/reset");

            IServerPlayer? player = args.Caller.Player as IServerPlayer;
            if (player == null)
                return CommandFeedback.Err(args, "Must be run by a player.", "totem/mastery/reset");

            // The argument is optional, so the value may be null. Null and empty both mean reset
            // every type.
            string? targetType = (args.Parsers[0].GetValue() as string)?.ToLowerInvariant();

            string output;
            if (string.IsNullOrEmpty(targetType))
            {
                TotemMasteryTracker.ResetAll(player);
                output = $"Cleared all totem mastery records for {player.PlayerName}.";
            }
            else
            {
                TotemMasteryTracker.ResetType(player, targetType!);
                output = $"Cleared {targetType} mastery record for {player.PlayerName}.";
            }

            // The client is pushed in both branches, so it never keeps showing a cleared record.
            RenteVoModSystem.PushTotemMasteryToPlayer(player);

            CommandLogHelper.DumpToServerLog(sapi, "totem/mastery/reset", output);
            return CommandFeedback.Ok(args, output, "totem/mastery/reset");
        }

        /// <summary>
        /// Returns the known totem-type ids: the historic ids that have a handler in
        /// TotemAuraRegistry. Falls back to the full historic list if the registry is unavailable.
        /// </summary>
        private static List<string> GetKnownTotemTypes(ICoreServerAPI sapi)
        {
            // These fixed ids define both the order and the maximal set of known types. Registry
            // handlers can only remove ids from this list, never add them.
            string[] historic = { "ironfang", "stoneshear", "timbersaw", "fletchwind", "barkskin" };

            // If no registry is found, every historic id counts as known. Unknown-type warnings
            // are then never shown.
            TotemAuraRegistry? registry = sapi.ModLoader.GetModSystem<TotemAuraRegistry>(true);
            if (registry == null) return new List<string>(historic);

            // Keep only the historic ids the registry has a handler for, in historic order.
            var out_ = new List<string>(historic.Length);
            // For example, if only "ironfang" and "barkskin" have handlers, the result is those
            // two in that order.
            foreach (string t in historic)
            {
                if (registry.GetHandler(t) != null) out_.Add(t);
            }
            return out_;
        }
    }
}
