/*
 * Registers a dev-only /ra witnessstore command tree and implements its four handlers: dumping a
 * player's witness ledger, fabricating ledger entries for the caller, wiping a ledger, and
 * auditing constellation language keys. Register must run first. It stores the server API and the
 * witness store in static fields that the dump, grant and reset handlers read, and it returns
 * early without registering anything when DevMode is off. Target players come from ResolveTarget,
 * which prefers a named online player and falls back to the caller. The lore audit reads only the
 * constellation registry and the language table, never the store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RenteVo.Celestial;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace RenteVo.Commands
{
    /// <summary>
    /// DEV-ONLY gameplay harness for the Astral Witness store.
    /// </summary>
    public static class AstralWitnessStoreCommands
    {
        /// <summary>
        /// Both statics stay null until Register runs with DevMode on, and each store-backed
        /// handler checks them and returns an error rather than proceeding.
        /// </summary>
        private static Celestial.AstralWitnessStore? _store;
        private static ICoreServerAPI? _sapi;

        public static void Register(ICoreServerAPI sapi, Celestial.AstralWitnessStore store)
        {
            // The DevMode check comes before the statics are assigned, so with DevMode off no
            // command is registered and the fields remain null.
            if (!RenteVoModSystem.Config.DevMode)
            {
                sapi.Logger.Notification("[RA Astral] DevMode off -- /ra witnessstore commands not registered.");
                return;
            }

            _sapi = sapi;
            _store = store;

            var p = sapi.ChatCommands.Parsers;

            // GetOrCreate reuses an existing ra command if one is already registered, so this tree
            // joins it, and the gamemode privilege is set on that root. For grant, omitted
            // arguments default to 1 witness, 1 night and mask 0.
            sapi.ChatCommands.GetOrCreate("ra")
                .RequiresPrivilege(Privilege.gamemode)
                .BeginSubCommand("witnessstore")
                    .WithDescription("Astral Witness ledger test commands (AW-C).")

                    .BeginSubCommand("dump")
                        .WithDescription(
                            "Print a player's full witness ledger: per-code witness counts, distinct nights, "
                            + "reveal nights, rung, conditions mask, and whether the code counts as revealed TONIGHT. "
                            + "Usage: /ra witnessstore dump [player]")
                        .WithArgs(p.OptionalWord("player"))
                        .HandleWith(HandleDump)
                    .EndSubCommand()

                    .BeginSubCommand("grant")
                        .WithDescription(
                            "Fabricate witness test data for YOURSELF: sets the witness and distinct-night counters, "
                            + "marks the code revealed+ witnessed tonight, ORs in an optional conditions mask "
                            + "(1=NearZenith 2=FullDark 4=CrescentMoon 8=ClearSky), and fires WitnessRegistered "
                            + "so rungs recompute. Usage: /ra witnessstore grant gear 5 3 [mask]")
                        .WithArgs(p.Word("code"), p.OptionalInt("witnesses", 1),
                            p.OptionalInt("nights", 1), p.OptionalInt("conditionsmask", 0))
                        .HandleWith(HandleGrant)
                    .EndSubCommand()

                    .BeginSubCommand("reset")
                        .WithDescription(
                            "Wipe a player's witness ledger (default: yours) and push an empty snapshot so their "
                            + "Grimoire clears immediately. Usage: /ra witnessstore reset [player]")
                        .WithArgs(p.OptionalWord("player"))
                        .HandleWith(HandleReset)
                    .EndSubCommand()

                    .BeginSubCommand("lore")
                        .WithDescription(
                            "Audit authored constellation text: display-name key + hint-1..4 coverage per shape, "
                            + "with the exact en.json keys still missing. Add a code to audit one shape "
                            + "(works even if its def is not loaded, e.g. lang written before the def). "
                            + "Usage: /ra witnessstore lore [code]")
                        .WithArgs(p.OptionalWord("code"))
                        .HandleWith(HandleLore)
                    .EndSubCommand()
                .EndSubCommand();

            sapi.Logger.Notification("[RA Astral] /ra witnessstore commands registered.");
        }

        /// <summary>
        /// Resolves the player a command acts on. A non-empty name at argIndex is matched
        /// case-insensitively against online players; otherwise the caller is used if it is a
        /// player. On failure it returns null and fills problem with the message to show, and on
        /// success problem is the empty string. For example, dump alice matches an online player
        /// named Alice, while dump with no argument from a non-player caller yields the
        /// run-as-a-player message.
        /// </summary>
        private static IServerPlayer? ResolveTarget(TextCommandCallingArgs args, int argIndex, out string problem)
        {
            problem = "";
            if (args[argIndex] is string name && !string.IsNullOrEmpty(name))
            {
                var match = _sapi?.World.AllOnlinePlayers
                    .FirstOrDefault(p => string.Equals(p.PlayerName, name, StringComparison.OrdinalIgnoreCase));
                // A name with no online match, or a match that is not a server player, makes the
                // method return null with problem set.
                if (match is not IServerPlayer sp)
                    problem = $"No online player named '{name}'.";
                return match as IServerPlayer;
            }

            // Reached only when no name was given, so the caller is the default target.
            if (args.Caller.Player is IServerPlayer self)
                return self;

            problem = "Run as a player, or specify an online player name.";
            return null;
        }

        /// <summary>
        /// Lists every ledger state for the target, sorted by code ignoring case, with one line per
        /// constellation giving counters, rung, last reveal and witness nights, and conditions.
        /// </summary>
        private static TextCommandResult HandleDump(TextCommandCallingArgs args)
        {
            if (_store == null || _sapi == null)
                return TestOutput.Error("Witness store not available.");

            var player = ResolveTarget(args, 0, out var err);
            if (player == null)
                return TestOutput.Error(err);

            // The current night id is read once, so every line's TONIGHT flag is compared against
            // the same night.
            int nightId = _store.CurrentNightId();
            var states = _store.GetAllStates(player)
                .OrderBy(s => s.Code, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var sb = new StringBuilder();
            sb.AppendLine($"Witness ledger for {player.PlayerName} -- {states.Count} constellation(s), current night id {nightId}:");

            if (states.Count == 0)
                sb.AppendLine("  (empty -- no reveals or witnesses recorded)");

            foreach (var s in states)
            {
                // RungValue is held as a number; casting it to WitnessRung gives the name printed
                // beside it.
                var rung = (WitnessRung)s.RungValue;
                // A code is flagged as revealed tonight only when its last reveal night equals the
                // current night id.
                string tonight = s.LastRevealNightId == nightId ? " [revealed TONIGHT]" : "";
                // A zero mask prints as none. Any other value is cast to WitnessConditions and
                // printed through the enum's ToString.
                string cond = s.ConditionsMaskValue == 0
                    ? "none"
                    : ((WitnessConditions)s.ConditionsMaskValue).ToString();
                // int.MinValue marks a night that was never recorded, so it prints as never
                // instead of the raw number.
                string lastReveal = s.LastRevealNightId == int.MinValue ? "never" : s.LastRevealNightId.ToString();
                string lastWitness = s.LastWitnessNightId == int.MinValue ? "never" : s.LastWitnessNightId.ToString();

                sb.AppendLine(
                    $"  {s.Code}: rung {s.RungValue} ({rung}), " +
                    $"witnesses {s.WitnessCount}, distinct nights {s.DistinctNightCount}, " +
                    $"reveal nights {s.RevealCount}, last reveal night {lastReveal}, " +
                    $"last witness night {lastWitness}, conditions {cond}{tonight}");
            }

            // TrimEnd drops the final line break left by AppendLine.
            return TestOutput.Success(sb.ToString().TrimEnd());
        }

        /// <summary>
        /// Always targets the calling player, never a named one, and validates the arguments before
        /// touching the store. The code must name a loaded constellation, and the mask is passed
        /// through as given.
        /// </summary>
        private static TextCommandResult HandleGrant(TextCommandCallingArgs args)
        {
            if (_store == null || _sapi == null)
                return TestOutput.Error("Witness store not available.");

            if (args.Caller.Player is not IServerPlayer player)
                return TestOutput.Error("Grant must be run as a player (it targets yourself).");

            // The code is trimmed and lower-cased before lookup, so Gear and gear name the same
            // constellation.
            string code = ((string)args[0]).Trim().ToLowerInvariant();
            int witnesses = (int)args[1];
            int nights = (int)args[2];
            int mask = (int)args[3];

            // Zero is accepted for both counts; only negatives are rejected.
            if (witnesses < 0 || nights < 0)
                return TestOutput.Error("witnesses and nights must be >= 0.");

            if (ConstellationRegistry.Get(code) == null)
            {
                // For an unknown code, the error lists every loaded key in sorted order, or
                // reports that none are loaded.
                string known = ConstellationRegistry.All.Count == 0
                    ? "(none loaded!)"
                    : string.Join(", ", ConstellationRegistry.All.Keys.OrderBy(k => k));
                return TestOutput.Error($"Unknown constellation '{code}'. Loaded: {known}");
            }

            // The counts echoed back come from the state returned by Grant, so the reply shows
            // what the store holds after the call rather than the raw arguments.
            var st = _store.Grant(player, code, witnesses, nights, mask);
            string cond = st.ConditionsMaskValue == 0
                ? "none"
                : ((WitnessConditions)st.ConditionsMaskValue).ToString();

            return TestOutput.Success(
                $"Granted {code} to {player.PlayerName}: witnesses {st.WitnessCount}, " +
                $"distinct nights {st.DistinctNightCount}, reveal nights {st.RevealCount}, " +
                $"conditions {cond}, revealed+witnessed tonight (night {_store.CurrentNightId()}). " +
                $"Rung recompute event fired.");
        }

        /// <summary>
        /// Reset reports whether the target had any entries. Both outcomes are answered with
        /// success, using different wording.
        /// </summary>
        private static TextCommandResult HandleReset(TextCommandCallingArgs args)
        {
            if (_store == null || _sapi == null)
                return TestOutput.Error("Witness store not available.");

            var player = ResolveTarget(args, 0, out var err);
            if (player == null)
                return TestOutput.Error(err);

            bool had = _store.Reset(player);
            return TestOutput.Success(had
                ? $"Witness ledger wiped for {player.PlayerName} (empty snapshot pushed)."
                : $"{player.PlayerName} had no witness ledger entries (empty snapshot pushed anyway).");
        }

        /// <summary>
        /// Audits language coverage for one code or for every loaded constellation. Each shape
        /// needs a display-name key and four hint keys, and it counts as fully authored only when
        /// all five resolve to non-empty text.
        /// </summary>
        private static TextCommandResult HandleLore(TextCommandCallingArgs args)
        {
            // A missing or blank code argument leaves singleCode null or empty, which selects the
            // full audit below.
            string? singleCode = (args[0] as string)?.Trim().ToLowerInvariant();

            var targetCodes = new List<string>();
            bool adhoc = false;

            if (!string.IsNullOrEmpty(singleCode))
            {
                targetCodes.Add(singleCode);
                // adhoc marks a hand-given code that has no loaded def; its lang keys are still
                // audited.
                adhoc = ConstellationRegistry.Get(singleCode) == null;
            }
            else
            {
                targetCodes.AddRange(ConstellationRegistry.All.Keys.OrderBy(k => k));
                // With no code given and no defs loaded there is nothing to audit, so this returns
                // an error instead of an empty report.
                if (targetCodes.Count == 0)
                    return TestOutput.Error("No constellation defs loaded (and no code given to audit blind).");
            }

            var sb = new StringBuilder();
            sb.AppendLine($"Constellation lore coverage ({targetCodes.Count} shape(s)):");

            int fullyAuthored = 0;
            foreach (var code in targetCodes)
            {
                var def = ConstellationRegistry.Get(code);
                // A def with an empty NameLangKey falls back to the conventional key, as does a
                // missing def. For code "gear" that is "rentevo:constellation-gear".
                string nameKey = def is { NameLangKey.Length: > 0 }
                    ? def.NameLangKey
                    : $"rentevo:constellation-{code}";

                // Text that resolves to null or empty counts as missing.
                bool hasName = !string.IsNullOrEmpty(Lang.GetIfExists(nameKey));

                int hintsPresent = 0;
                // Missing hint keys are recorded without the rentevo: domain prefix that the
                // lookup key carries.
                var missingHints = new List<string>();
                // Hints are numbered 1 to 4. For code gear with only hints 1 and 3 authored, this
                // yields hints 2/4 and lists constellation-gear-hint-2 and
                // constellation-gear-hint-4 as missing.
                for (int i = 1; i <= 4; i++)
                {
                    // The hint key is always built from the code; unlike the name key, it has no
                    // per-def override.
                    string hintKey = $"rentevo:constellation-{code}-hint-{i}";
                    if (!string.IsNullOrEmpty(Lang.GetIfExists(hintKey)))
                        hintsPresent++;
                    else
                        missingHints.Add($"constellation-{code}-hint-{i}");
                }

                if (hasName && hintsPresent == 4)
                    fullyAuthored++;

                sb.Append($"  {code}: name {(hasName ? "OK" : "MISSING (" + nameKey + ")")}")
                  .Append($", hints {hintsPresent}/4");
                if (missingHints.Count > 0)
                    sb.Append($" -- missing: {string.Join(", ", missingHints)}");
                // A missing def is noted on the shape's own line, which covers a typo as well as
                // lang written ahead of the def.
                if (def == null)
                    sb.Append(" [no def loaded -- typo, or def JSON not added yet]");
                sb.AppendLine();
            }

            // The totals line appears only in the full audit. A single-code audit instead gets the
            // no-def note when adhoc is set.
            if (string.IsNullOrEmpty(singleCode))
            {
                sb.AppendLine(
                    $"Fully authored: {fullyAuthored}/{targetCodes.Count}. " +
                    "Keys live in assets/rentevo/lang/en.json; see docs/design/CONSTELLATION_CATALOGUE.md for the authoring recipe.");
            }
            else if (adhoc)
            {
                sb.AppendLine("Note: audited lang keys only; this code has no loaded def.");
            }

            return TestOutput.Success(sb.ToString().TrimEnd());
        }
    }
}
