/*
 * Registers development-only chat subcommands under /ra sky triggers that inspect and exercise an
 * AstralTriggerHost. Register stores the server API and the host in static fields that every
 * handler checks before use; when DevMode is off it logs and returns before storing them, so
 * nothing is registered. Each handler builds a text report with a StringBuilder and returns it
 * through TestOutput. The trip and pending handlers pick their target player with ResolveTarget,
 * which uses a named online player or falls back to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RenteVo.Celestial;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace RenteVo.Commands
{
    public static class AstralTriggerCommands
    {
        /// <summary>
        /// Shared by all handlers and set only by a Register call made while DevMode is on; each
        /// handler answers "Trigger host not available" while either field is null.
        /// </summary>
        private static AstralTriggerHost _host;
        private static ICoreServerAPI _sapi;

        public static void Register(ICoreServerAPI sapi, AstralTriggerHost host)
        {
            // The check comes before the fields are assigned, so with DevMode off the host is
            // never captured and no subcommands exist to reach the handlers.
            if (!RenteVoModSystem.Config.DevMode)
            {
                sapi.Logger.Notification("[RA Astral] DevMode off -- /ra sky triggers commands not registered.");
                return;
            }
            _sapi = sapi;
            _host = host;
            var parsers = sapi.ChatCommands.Parsers;

            // GetOrCreate reuses an existing "ra" root, so these subcommands sit beside any others
            // attached to the same root, such as the witness commands. The gamemode privilege is
            // set on that shared root.
            sapi.ChatCommands.GetOrCreate("ra")
                .RequiresPrivilege(Privilege.gamemode)
                .BeginSubCommand("sky")
                    .BeginSubCommand("triggers")
                        .WithDescription("Astral trigger framework test commands (AT-A).")
                        .BeginSubCommand("list")
                            .WithDescription("List every loaded trigger def: code, pool, magnitude, signal, params, and listener state (armed vs unavailable), plus how many defs load-validation dropped. Usage: /ra sky triggers list")
                            .HandleWith(HandleList)
                        .EndSubCommand()
                        .BeginSubCommand("trip")
                            .WithDescription("Fire a trigger as if its signal had been observed -- banks tonight's answer (chat cue once per pool per night, Grimoire tab mark via sync), upgrades a banked minor on a major trip, and delivers immediately when the sky can already answer. Re-trips are silent by design. Usage: /ra sky triggers trip temporal-gear-pickup [player]")
                            .WithArgs(parsers.Word("code"), parsers.OptionalWord("player"))
                            .HandleWith(HandleTrip)
                        .EndSubCommand()
                        .BeginSubCommand("pending")
                            .WithDescription("Show a player's banked + delivered answers and what the dusk scheduler is waiting on, in picker-verdict language. Usage: /ra sky triggers pending [player]")
                            .WithArgs(parsers.OptionalWord("player"))
                            .HandleWith(HandlePending)
                        .EndSubCommand()
                        .BeginSubCommand("status")
                            .WithDescription("Trigger host health: enabled flag, scheduler cadence, live counts, listener registrations, delivery mode (AT-B deliverer vs fallback), and the PoC probe handoff state. Usage: /ra sky triggers status")
                            .HandleWith(HandleStatus)
                        .EndSubCommand()
                    .EndSubCommand()
                .EndSubCommand();

            sapi.Logger.Notification("[RA Astral] /ra sky triggers commands registered.");
        }

        /// <summary>
        /// Reads an optional player name at argIndex. A non-empty name is matched
        /// case-insensitively against online players, so "alice" finds "Alice". If no player
        /// matches, it returns null and sets problem. With no name it falls back to the calling
        /// server player, and otherwise returns null with a usage hint. problem stays "" whenever a
        /// player is returned.
        /// </summary>
        private static IServerPlayer ResolveTarget(TextCommandCallingArgs args, int argIndex, out string problem)
        {
            problem = "";
            string name = args[argIndex] as string;
            if (!string.IsNullOrEmpty(name))
            {
                // If _sapi is null, or the match is not an IServerPlayer, found is null and the
                // not-found message is reported.
                var found = _sapi?.World.AllOnlinePlayers.FirstOrDefault(p =>
                    string.Equals(p.PlayerName, name, StringComparison.OrdinalIgnoreCase)) as IServerPlayer;
                if (found == null) problem = $"No online player named '{name}'.";
                return found;
            }
            if (args.Caller.Player is IServerPlayer sp) return sp;
            problem = "Run as a player, or specify an online player name.";
            return null;
        }

        /// <summary>
        /// Any magnitude other than Major prints as "minor".
        /// </summary>
        private static string Mag(TriggerMagnitude magnitude)
            => magnitude == TriggerMagnitude.Major ? "major" : "minor";

        private static TextCommandResult HandleList(TextCommandCallingArgs args)
        {
            if (_host == null || _sapi == null) return TestOutput.Error("Trigger host not available.");
            var all = _host.Triggers;
            var sb = new StringBuilder();
            sb.AppendLine($"Astral triggers -- {all.Count} loaded, {_host.DroppedAtLoad} dropped at load (see startup log for why):");
            if (all.Count == 0) sb.AppendLine("  (none -- config/constellation-triggers.json missing or empty?)");
            // Sorting codes case-insensitively keeps the listing order stable from run to run,
            // whatever order the host stores them in.
            foreach (LoadedTrigger def in all.OrderBy(t => t.Code, StringComparer.OrdinalIgnoreCase))
            {
                // Parameters render as " {k=v, k2=v2}" after the signal, and as nothing when a
                // trigger has none.
                string paramStr = def.Params.Count == 0
                    ? ""
                    : " {" + string.Join(", ", def.Params.Select(kv => kv.Key + "=" + kv.Value)) + "}";
                sb.AppendLine(
                    $"  {def.Code}: pool '{def.Pool}', {Mag(def.Magnitude)}, " +
                    $"signal '{def.Signal}'{paramStr} -- {def.ListenerNote}");
            }
            // TrimEnd drops the newline left by the last AppendLine, so the chat reply has no
            // trailing blank line.
            return TestOutput.Success(sb.ToString().TrimEnd());
        }

        private static TextCommandResult HandleTrip(TextCommandCallingArgs args)
        {
            if (_host == null || _sapi == null) return TestOutput.Error("Trigger host not available.");
            // The code argument is trimmed before lookup. An unknown code is answered with the
            // full sorted list of loaded codes, so the caller can retype it.
            string code = ((string)args[0]).Trim();
            var def = _host.FindTrigger(code);
            if (def == null)
            {
                string loaded = _host.Triggers.Count == 0
                    ? "(none loaded!)"
                    : string.Join(", ", _host.Triggers.Select(t => t.Code).OrderBy(c => c, StringComparer.OrdinalIgnoreCase));
                return TestOutput.Error($"Unknown trigger '{code}'. Loaded: {loaded}");
            }
            // The player argument comes second here, so index 1 is passed; pending and
            // witness-style calls with only a player use index 0.
            var player = ResolveTarget(args, 1, out string problem);
            if (player == null) return TestOutput.Error(problem);

            // "command" is passed as the trip source, and the host's result string is echoed back
            // unchanged.
            string result = _host.TripTrigger(def, player, "command");
            return TestOutput.Success($"Tripped '{def.Code}' for {player.PlayerName}: {result}");
        }

        private static TextCommandResult HandlePending(TextCommandCallingArgs args)
        {
            if (_host == null || _sapi == null) return TestOutput.Error("Trigger host not available.");
            var player = ResolveTarget(args, 0, out string problem);
            if (player == null) return TestOutput.Error(problem);

            // The current night id is read once and compared with each entry's NightId below.
            int currentNight = _host.CurrentNightId();
            // Ledger entries for the player are sorted by pool name so that the report order is
            // stable.
            var entries = _host.Ledger.EntriesFor(player.PlayerUID).OrderBy(a => a.Pool, StringComparer.OrdinalIgnoreCase).ToList();
            var sb = new StringBuilder();
            sb.AppendLine(
                $"Banked answers for {player.PlayerName} -- {entries.Count} entr(y/ies), " +
                $"current night id {currentNight}:");
            if (entries.Count == 0) sb.AppendLine("  (none -- trip a trigger to bank tonight's answer)");

            // Darkness depends only on the player, so it is computed once rather than once per
            // entry.
            bool dark = _host.IsDarkEnoughFor(player);
            foreach (var answer in entries)
            {
                string flags = $"  pool '{answer.Pool}' ({Mag(answer.Magnitude)}, night {answer.NightId}";
                flags += answer.CueSent ? ", cue sent)" : ", cue not sent)";
                sb.Append(flags);

                // The branches run in order: stale, then delivered, then not dark, then a live
                // pick. For example, an entry banked on night 12 and read on night 13 is reported
                // STALE even if it was delivered.
                if (answer.NightId != currentNight)
                {
                    sb.AppendLine(" -- STALE: expired at noon, swept on the next scheduler tick.");
                }
                else if (answer.Delivered)
                {
                    sb.AppendLine(" -- DELIVERED tonight; Grimoire mark holds until morning.");
                }
                else if (!dark)
                {
                    sb.AppendLine($" -- waiting for dusk (daylight at player still above AstralWitness.NightDaylightMax).");
                }
                else
                {
                    // Only a current, undelivered entry seen in the dark reaches this point. The
                    // picker runs from the player's current position against the entry's pool, and
                    // a null report is shown as a pool-loading problem.
                    var entity = player.Entity;
                    var report = entity != null
                        ? CelestialPicker.PickFromPool(_sapi, entity.Pos.XYZ, answer.Pool)
                        : null;
                    if (report == null)
                    {
                        sb.AppendLine(" -- pool not loaded (constellation-pools.json problem).");
                    }
                    else if (report.Winner != null)
                    {
                        // The wording depends only on whether RenteVoModSystem.AnswerDeliverer is
                        // assigned; this handler itself delivers nothing.
                        string kind = RenteVoModSystem.AnswerDeliverer != null
                            ? "deliverer (AT-B) decides on its next tick"
                            : $"fallback will reveal '{report.Winner.Code}' on the next tick";
                        sb.AppendLine(
                            $" -- deliverable NOW ({report.Winner.Code} at {report.Winner.AltitudeDeg:0.#} deg); {kind}.");
                    }
                    else
                    {
                        // With no winner, each candidate's code and reason are joined with "; " to
                        // show why nothing qualifies.
                        string causes = string.Join("; ", report.Candidates.Select(c => $"{c.Code}: {c.Reason}"));
                        sb.AppendLine($" -- dark, but no eligible candidate: {causes}.");
                    }
                }
            }
            return TestOutput.Success(sb.ToString().TrimEnd());
        }

        private static TextCommandResult HandleStatus(TextCommandCallingArgs args)
        {
            if (_host == null || _sapi == null) return TestOutput.Error("Trigger host not available.");
            // Config values are printed as read from this object.
            var ap = RenteVoModSystem.Config.AstralTriggers;
            // "Armed" counts the loaded triggers whose ListenerArmed flag is set, out of the total
            // loaded.
            int armed = _host.Triggers.Count(t => t.ListenerArmed);
            string delivery = RenteVoModSystem.AnswerDeliverer != null
                ? "AT-B deliverer assigned (weighted pick / cascade / parting)"
                : "fallback (deterministic best candidate, single reveal, no parting)";
            var sb = new StringBuilder();
            sb.AppendLine("Astral trigger host status:");
            sb.AppendLine($"  enabled: {ap.Enabled} (config AstralTriggers.Enabled)");
            sb.AppendLine(
                $"  scheduler: every {ap.SchedulerTickMs} ms " +
                $"(clamped 1000..120000 at construction)");
            sb.AppendLine($"  current night id: {_host.CurrentNightId()}");
            sb.AppendLine($"  ledger: {_host.Ledger.PendingCount} pending, {_host.Ledger.TotalCount} total live entr(y/ies)");
            sb.AppendLine(
                $"  triggers: {_host.Triggers.Count} loaded " +
                $"({armed} armed), {_host.DroppedAtLoad} dropped at load");
            sb.AppendLine($"  listeners: {_host.DescribeListeners()}");
            sb.AppendLine($"  delivery: {delivery}");
            // Reads the probe's static Enabled flag directly, so it reports that flag whether or
            // not the host is the thing that changed it.
            sb.AppendLine(
                $"  PoC pickup probe: Enabled={AstralPocPickupProbe.Enabled} " +
                "(host disables it at construction; coordinator deletes it post-integration)");
            return TestOutput.Success(sb.ToString().TrimEnd());
        }
    }
}
