/*
 * Registers DevMode-only /ra rungs subcommands that show and override one player's
 * per-constellation witness rungs and check every constellation recipe against them. Registration
 * stores the server API in a static field, and each handler checks that field before it resolves a
 * target among the online players. The list command merges registry codes with stored ledger
 * codes, then prints each state with what its next rung still needs. The set command validates a
 * constellation code and a rung before writing through the witness store. The recipes command
 * builds a code-to-rung map once and asks ConstellationLore.MissingPieces for each recipe's gaps.
 * The store, config and lore are read from RenteVoModSystem statics on every call, so a missing
 * store gives an error or all-zero rungs rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RenteVo.Celestial;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Commands;

/// <summary>
/// Astral Witness mastery-rung and recipe TEST commands --
/// /ra rungs list / set / recipes. DevMode-gated exactly like the other /ra
/// tools: outside DevMode the whole tree is absent (Register no-ops past the
/// log line). Each star advances in its OWN lane; there are no
/// must-climb rungXofY shortcut names. Wiring only: this file
/// computes nothing, owns no rung rules, and invents no progress API --
/// list reads IAstralWitnessStore.GetState/GetAllStates and the evaluator's
/// own ShouldAdvance/MissingPieces; set goes through the store's SetRung
/// (the single authorised advance path; it never lowers);
/// recipes leans on ConstellationLore.HasFiredThisSession (the sole
/// once-per-session touch this surface makes). The recipe registry
/// data is constellation-recipes.json; until it lands Recipes is an
/// honestly-empty registry and the recipes read says so.
/// </summary>
public static class AstralRungsCommands
{
    /// <summary>
    /// Assigned only when DevMode lets registration proceed; while it is null, each handler returns
    /// an error instead of throwing.
    /// </summary>
    static ICoreServerAPI _sapi;

    public static void Register(ICoreServerAPI sapi)
    {
        // Returning before _sapi is set means the rungs subtree is never attached to /ra at all.
        if (!RenteVoModSystem.Config.DevMode)
        {
            sapi.Logger.Notification("[RA Astral] DevMode off -- /ra rungs commands not registered.");
            return;
        }
        _sapi = sapi;

        var parsers = sapi.ChatCommands.Parsers;
        // GetOrCreate reuses the shared ra root, so this subtree sits beside the other /ra tools,
        // and the gamemode privilege is set on that root.
        sapi.ChatCommands
            .GetOrCreate("ra")
            .RequiresPrivilege(Privilege.gamemode)
            .BeginSubCommand("rungs")
                .WithDescription("Astral Witness mastery-rung and recipe test commands (AW-D).")
                .BeginSubCommand("list")
                    .WithDescription("Per-constellation witness rungs for a player (default: you): " +
                        "stored rung, ledger counters, and what the next rung still needs. " +
                        "Usage: /ra rungs list [player]")
                    .WithArgs(parsers.OptionalWord("player"))
                    .HandleWith(HandleList)
                .EndSubCommand()
                .BeginSubCommand("set")
                    .WithDescription("Test override: set YOUR rung for a constellation via the store " +
                        "(persists, syncs, fires RungAdvanced -- so recipes re-evaluate exactly as for " +
                        "a real advance). Rung is 0-4 or none|glimpsed|marked|studied|attuned. " +
                        "Usage: /ra rungs set gear 3")
                    .WithArgs(parsers.Word("code"), parsers.Word("rung"))
                    .HandleWith(HandleSet)
                .EndSubCommand()
                .BeginSubCommand("recipes")
                    .WithDescription("Evaluate every constellation recipe for a player (default: you): " +
                        "satisfied, or the exact missing pieces. Usage: /ra rungs recipes [player]")
                    .WithArgs(parsers.OptionalWord("player"))
                    .HandleWith(HandleRecipes)
                .EndSubCommand()
            .EndSubCommand();

        sapi.Logger.Notification("[RA Astral] /ra rungs commands registered.");
    }

    /// <summary>Resolves the target player: the named one (online, matched
    /// case-insensitively -- same sensibility as /ra witnessstore grant), else
    /// the caller. Null plus an error text on failure.</summary>
    static IServerPlayer ResolveTarget(TextCommandCallingArgs args, string name,
        out string error)
    {
        // Stays null on success; only the failure paths set it.
        error = null;
        // A blank or whitespace-only name counts as omitted, so the caller becomes the target.
        if (string.IsNullOrWhiteSpace(name))
        {
            if (args.Caller.Player is IServerPlayer self) return self;
            error = "Run as an in-game player, or pass a player name.";
            return null;
        }
        // Only online players are searched, so an offline player with a stored ledger cannot be
        // named here; the first case-insensitive match wins.
        foreach (var p in _sapi.World.AllOnlinePlayers)
        {
            if (p is IServerPlayer sp && string.Equals(sp.PlayerName, name,
                    StringComparison.OrdinalIgnoreCase))
            {
                return sp;
            }
        }
        error = $"No online player named '{name}'.";
        return null;
    }

    /// <summary>
    /// An enum cast of an undefined int prints the number itself, so a stored 7 renders as "7(7)"
    /// instead of failing.
    /// </summary>
    static string RungWord(int rungValue)
        => $"{(WitnessRung)rungValue}({rungValue})";

    /// <summary>What the next rung still needs, from the same config knobs the
    /// evaluator reads -- the REQUIREMENT list, not a percentage (no UX theatre
    /// here; that's the astral-UI's calls).</summary>
    static string DescribeNext(ConstellationWitnessState state, Config.AstralWitnessConfig cfg)
    {
        // The stored int is cast back to the enum; Studied and every value above it, defined or
        // not, fall through to default.
        switch ((WitnessRung)state.RungValue)
        {
            case WitnessRung.None:
                return "next Glimpsed: cause a reveal (its trigger, at night)";
            case WitnessRung.Glimpsed:
                return "next Marked: hold your gaze through one full dwell";
            case WitnessRung.Marked:
            {
                // Math.Max stops the count going negative once enough nights are banked. For
                // example, with 3 nights required and 1 counted, this reads "2 more distinct
                // night(s) (1/3)".
                int more = Math.Max(0, cfg.StudiedNightsRequired - state.DistinctNightCount);
                return $"next Studied: {more} more distinct night(s) " +
                    $"({state.DistinctNightCount}/{cfg.StudiedNightsRequired})";
            }
            case WitnessRung.Studied:
            {
                var parts = new List<string>();
                // Attuned has two requirements: enough witnesses, and at least one
                // special-condition bit in the mask.
                int moreWitness = Math.Max(0, cfg.AttunedWitnessCount - state.WitnessCount);
                if (moreWitness > 0)
                    parts.Add($"{moreWitness} more witness(es) ({state.WitnessCount}/{cfg.AttunedWitnessCount})");
                // A zero mask means no special-condition witness has been recorded yet; any set
                // bit satisfies this part.
                if (state.ConditionsMaskValue == 0)
                    parts.Add("one special-condition witness (near zenith / full dark / crescent moon)");
                // When both parts are met this says so, because the rung itself only moves on the
                // next witness.
                return parts.Count == 0
                    ? "next Attuned: requirements met -- applies on the next witness"
                    : "next Attuned: " + string.Join(" + ", parts);
            }
            default:
                return "top of the ladder";
        }
    }

    static TextCommandResult HandleList(TextCommandCallingArgs args)
    {
        if (_sapi == null) return TestOutput.Error("Server API unavailable.");
        // The optional word is read straight from the parser; when it is omitted, the null value
        // makes ResolveTarget pick the caller.
        var target = ResolveTarget(args, (string)args.Parsers[0].GetValue(), out var error);
        if (target == null) return TestOutput.Error(error);

        var store = RenteVoModSystem.WitnessStore;
        if (store == null)
            return TestOutput.Error("Witness store not available (AW-C not landed) -- no ledger to list.");
        var cfg = RenteVoModSystem.Config.AstralWitness;

        // Every loaded def, plus any ledger code whose def vanished meanwhile
        // (defs are soft-fail by design) -- ordinal, deterministic output.
        var codes = new SortedSet<string>(StringComparer.Ordinal);
        // Calibration is left out of the registry pass, but a ledger entry under that code would
        // still be added by the next loop.
        foreach (var code in ConstellationRegistry.All.Keys)
            if (code != "calibration") codes.Add(code);
        foreach (var state in store.GetAllStates(target)) codes.Add(state.Code);
        // This is empty only when no defs are loaded and the player has no stored states.
        if (codes.Count == 0) return TestOutput.Error("No constellation defs loaded.");

        var sb = new StringBuilder();
        sb.AppendLine($"Witness rungs for {target.PlayerName}:");
        foreach (var code in codes)
        {
            // A null state means no ledger entry exists, so the code is shown at rung 0 as never
            // revealed.
            var state = store.GetState(target, code);
            // Flags ledger codes whose def is no longer in the registry, so stale progress stays
            // visible.
            string missingDef = ConstellationRegistry.Get(code) == null ? " (def missing!)" : "";
            if (state == null)
            {
                sb.AppendLine($"  {code}{missingDef}: {RungWord(0)} -- never revealed");
                continue;
            }
            string line = $"  {code}{missingDef}: {RungWord(state.RungValue)} " +
                $"[witnesses {state.WitnessCount}, nights {state.DistinctNightCount}, " +
                $"reveals {state.RevealCount}, " +
                $"conditions {(WitnessConditions)state.ConditionsMaskValue}] " +
                DescribeNext(state, cfg);
            // The computed rung is what the evaluator would advance to; nothing
            // applies until the next witness.
            if (ConstellationLore.ShouldAdvance(state, cfg, out var computed))
                line += $" -- computed {computed} (applies on next witness)";
            // Codes come out of the SortedSet in ordinal order, which keeps the output the same
            // across runs.
            sb.AppendLine(line);
        }
        return TestOutput.Success(sb.ToString().TrimEnd());
    }

    static TextCommandResult HandleSet(TextCommandCallingArgs args)
    {
        if (_sapi == null) return TestOutput.Error("Server API unavailable.");
        // Unlike list and recipes, set can only change the caller's own rungs; a console caller is
        // refused.
        if (!(args.Caller.Player is IServerPlayer target))
            return TestOutput.Error("Must be run by an in-game player.");
        var store = RenteVoModSystem.WitnessStore;
        if (store == null)
            return TestOutput.Error("Witness store not available (AW-C not landed) -- nowhere to write a rung.");

        string code = (string)args.Parsers[0].GetValue();
        string rungWord = (string)args.Parsers[1].GetValue();
        if (ConstellationRegistry.Get(code) == null)
            return TestOutput.Error($"Unknown constellation '{code}'. Loaded: " +
                string.Join(", ", ConstellationRegistry.All.Keys));
        // TryParse also accepts numeric strings such as "9" that match no member; IsDefined
        // rejects those. ignoreCase lets "Marked" and "marked" both parse.
        if (!Enum.TryParse<WitnessRung>(rungWord, ignoreCase: true, out var rung) ||
            !Enum.IsDefined(typeof(WitnessRung), rung))
            return TestOutput.Error($"Bad rung '{rungWord}'. Use 0-4 or " +
                "none|glimpsed|marked|studied|attuned.");

        // A missing state counts as rung 0. Asking for the current rung returns early, so SetRung
        // is not called and nothing is persisted or fired.
        int before = store.GetState(target, code)?.RungValue ?? 0;
        if (before == (int)rung)
            return TestOutput.Success($"{code}: already {RungWord(before)} -- no change.");

        // The reply shows the requested rung; it does not read the stored state back.
        store.SetRung(target, code, rung);
        return TestOutput.Success(
            $"{code}: {RungWord(before)} -> {RungWord((int)rung)} (override applied).");
    }

    static TextCommandResult HandleRecipes(TextCommandCallingArgs args)
    {
        if (_sapi == null) return TestOutput.Error("Server API unavailable.");
        var target = ResolveTarget(args, (string)args.Parsers[0].GetValue(), out var error);
        if (target == null) return TestOutput.Error(error);

        // With no recipes loaded the command fails early, rather than printing an empty list.
        var recipes = ConstellationRecipes.All;
        if (recipes.Count == 0)
            return TestOutput.Error("No constellation recipes loaded (constellation-recipes.json " +
                "missing or nothing survived validation -- see startup log).");

        var store = RenteVoModSystem.WitnessStore;
        // Ordinal keys match the codes the store returns; the map is built once and shared by
        // every recipe check.
        var rungs = new Dictionary<string, int>(StringComparer.Ordinal);
        if (store != null)
            foreach (var state in store.GetAllStates(target))
                rungs[state.Code] = state.RungValue;
        // Codes with no stored state, or every code when the store is absent, read as rung 0.
        Func<string, int> rungOf = code => rungs.TryGetValue(code, out int r) ? r : 0;

        var lore = RenteVoModSystem.AstralLore;
        var sb = new StringBuilder();
        sb.AppendLine($"Constellation recipes for {target.PlayerName}:");
        if (store == null) sb.AppendLine("  (witness store not available -- all rungs read as None)");

        foreach (var recipe in recipes)
        {
            // An empty gap list means every constellation in the recipe meets its needed rung.
            var gaps = ConstellationLore.MissingPieces(recipe, rungOf);
            if (gaps.Count == 0)
            {
                // If the lore system is absent, the session-fired note is simply left off.
                bool fired = lore != null && lore.HasFiredThisSession(target.PlayerUID, recipe.Code);
                sb.AppendLine($"  {recipe.Code}: SATISFIED" +
                    (fired ? " (chat line fired this session)" : ""));
                continue;
            }
            var parts = new List<string>(gaps.Count);
            foreach (var g in gaps)
                parts.Add($"{g.Code}: need {RungWord(g.NeededRungValue)}, " +
                    $"have {RungWord(g.HaveRungValue)}");
            // Each gap lists its needed rung and the player's current rung, so the report shows
            // how far short each constellation is.
            sb.AppendLine($"  {recipe.Code}: missing {gaps.Count} -- " + string.Join("; ", parts));
        }
        return TestOutput.Success(sb.ToString().TrimEnd());
    }
}
