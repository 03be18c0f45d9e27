using System.Linq;
using System.Text;
using RenteVo.Celestial;
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Commands;

/// <summary>
/// DevMode-gated progress-RESET tools (the writers caveat). Resolution
/// (reconciled with the world model from the Grand Ritual): a constellation is
/// GROUPED into a POOL, and a pool has no mark/queue. Witness/trigger
/// PROGRESSION -- rungs/conditions/ledgers, banked+delivered answers, gaze
/// latches, overlays -- is unchanged by the pools.
/// <code>
///   /ra astral reset all [player]             -- everything, the between rebuilds
///   /ra astral reset pool &lt;pool&gt; [player]     -- a constellation GROUP (its members)
///   /ra astral reset shape &lt;code&gt; [player]    -- one constellation
/// </code>
/// Reconciliation: SETTING progress forward is now legitimately
/// PLAYER-FACING -- the shipping UI does it from astral lore (banishing the
/// named constellation or a whole group advances/satisfies the witness chain;
/// witnessing gives the star back), authorised by the act. Resets stay here:
/// re-exposure / test tooling, and they must wipe ALL the state each feed
/// arms from (witness rungs AND banks AND latches AND overlays), or the next
/// feed instantly re-satisfies a re-loaded pool's recipe (e.g. with
/// she-th left marked+banked, stranding her then
/// banishing left her recipe satisfied -- needing NEW witnessing, not just a
/// feed, to unstrand). Recipes themselves are never touched -- the number are
/// content; only the state each feed arms from is clear. Each reset prints an
/// honest line; the next trigger trip / feed / re-witness re-earns it live.
/// </summary>
public static class AstralProgressCommands
{
    /// <summary>
    /// Static handles are set only when Register passes the DevMode gate; every handler checks them
    /// for null and refuses to run while they are unset.
    /// </summary>
    static AstralWitnessStore _store;
    static AstralTriggerHost _host;
    static RitualNetwork _net;
    static ICoreServerAPI _sapi;

    public static void Register(ICoreServerAPI sapi, AstralWitnessStore store,
        AstralTriggerHost host, RitualNetwork net)
    {
        // Outside DevMode nothing is registered, so the whole /ra astral subtree is absent rather
        // than denied at run time.
        if (!RenteVoModSystem.Config.DevMode)
        {
            sapi.Logger.Notification("[RA Astral] DevMode off -- /ra astral commands not registered.");
            return;
        }
        // These are assigned only after the DevMode check, so with DevMode off the handlers would
        // find them null and return an error.
        _sapi = sapi; _store = store; _host = host; _net = net;

        var a = sapi.ChatCommands.Parsers;
        // GetOrCreate shares the "ra" root with the other tool files; the gamemode privilege set
        // here applies to every subcommand beneath it.
        sapi.ChatCommands
            .GetOrCreate("ra")
            .RequiresPrivilege(Privilege.gamemode)
            .BeginSubCommand("astral")
                .WithDescription("Astral Communion progression tools. Resets live here; to SET " +
                    "progress use /ra witnessstore grant, /ra rungs set, or /ra maxout.")
                .BeginSubCommand("reset")
                    .WithDescription("Reset Astral Communion progression: all | pool <pool> | shape <code>. " +
                        "Targets yourself unless a player is named.")
                    .BeginSubCommand("all")
                        .WithDescription("Remove ALL astral progress for a player: every " +
                            "constellation's witnesses/nights/rungs/conditions, every banked or " +
                            "delivered trigger answer, tonight's gaze latches and sky-gift rolls, and " +
                            "every overlay on their sky. Usage: /ra astral reset all [player]")
                        .WithArgs(a.OptionalWord("player"))
                        .HandleWith(HandleResetAll)
                    .EndSubCommand()
                    .BeginSubCommand("pool")
                        .WithDescription("Reset one constellation GROUP: the pool's member shapes' " +
                            "witness/rung state, the pool's banked answer, tonight's latches for " +
                            "those shapes, and their overlays. Warns about shapes shared with other " +
                            "pools. Usage: /ra astral reset pool <temporal|wayfinding|omen> [player]")
                        .WithArgs(a.Word("pool"), a.OptionalWord("player"))
                        .HandleWith(HandleResetPool)
                    .EndSubCommand()
                    .BeginSubCommand("shape")
                        .WithDescription("Reset ONE constellation: its witness/rung state, tonight's " +
                            "gaze latch, and its overlay. Banked pool answers are untouched (banks are " +
                            "per-pool -- use reset pool for those). Usage: /ra astral reset shape <code> [player]")
                        .WithArgs(a.Word("code"), a.OptionalWord("player"))
                        .HandleWith(HandleResetShape)
                    .EndSubCommand()
                .EndSubCommand()
            .EndSubCommand();

        sapi.Logger.Notification("[RA Astral] /ra astral commands registered.");
    }

    /// <summary>Resolves the target player: the named one when given, else the
    /// caller (console carries no own progress). Error text set on failure.</summary>
    static IServerPlayer ResolveTarget(TextCommandCallingArgs args, int argIndex,
        out string problem)
    {
        problem = "";
        // The optional player word may come back null or empty when omitted; either case falls
        // through to the caller.
        var name = args[argIndex] as string;
        if (!string.IsNullOrEmpty(name))
        {
            // Only online players are searched, and the name match ignores case, so an offline
            // player cannot be reset from here.
            var found = (_sapi?.World.AllOnlinePlayers
                .FirstOrDefault(p => string.Equals(p.PlayerName, name,
                    System.StringComparison.OrdinalIgnoreCase))) as IServerPlayer;
            if (found == null) problem = "No online player named '" + name + "'.";
            return found;
        }
        // A console caller has no player, so a name is required there; otherwise there is no
        // target.
        if (args.Caller.Player is IServerPlayer self) return self;
        problem = "Run as a player, or specify an online player name.";
        return null;
    }

    /// <summary>Hides every overlay on the target's sky ('*' = all). Own
    /// sender only -- other players are untouched (no cross-player sends).
    /// Hide only (shape geometry isn't shipped with the push).</summary>
    static void HideOverlays(IServerPlayer target, string code)
    {
        // Sends only to the target's own connection and only hides; the packet carries no
        // geometry, so nothing can be re-shown this way.
        _net?.SendConstellationReveal(target, new Systems.ConstellationRevealPacket { Code = code, Hide = true });
    }

    /// <summary>The pool names whose member lists contain this shape (case-
    /// insensitive) -- the shared-shape warning's basis.</summary>
    static System.Collections.Generic.List<string> PoolsContaining(string code)
    {
        var pools = new System.Collections.Generic.List<string>();
        // Scans every loaded pool, so a shape listed in several pools is reported once for each.
        foreach (var (pool, members) in ConstellationPools.All)
        {
            if (members.Any(m => string.Equals(m, code, System.StringComparison.OrdinalIgnoreCase)))
                pools.Add(pool);
        }
        return pools;
    }

    /// <summary>/ra astral reset all [player] -- EVERYTHING between rebuilds.</summary>
    static TextCommandResult HandleResetAll(TextCommandCallingArgs args)
    {
        // Any missing handle means Register never completed, for example with DevMode off, so
        // every handler bails out here the same way.
        if (_store == null || _host == null || _sapi == null)
            return TestOutput.Error("Astral progression tools not available.");
        var target = ResolveTarget(args, 0, out var problem);
        if (target == null) return TestOutput.Error(problem);

        // Rungs + ledgers: every witnessed code (the sky-gift "no" rolls ride
        // along -- ResetCodes drops those keys too).
        var codes = _store.GetAllStates(target).Select(s => s.Code).ToList();
        // Codes come from the target's own ledger, so shapes whose defs are no longer loaded are
        // still wiped. An empty ledger gives zero, and the output notes it.
        int rungs = _store.ResetCodes(target, codes);

        // Gaze latches + sky-gift rolls for tonight.
        int latches = RenteVoModSystem.WitnessProbe
            ?.ClearNightLatches(target.PlayerUID, null) ?? 0;

        // Every banked AND delivered trigger answer.
        string answers = _host.ResetAnswers(target, pool: null);

        // Overlays: all of them ('*').
        HideOverlays(target, "*");

        var sb = new StringBuilder();
        sb.AppendLine($"Astral Communion fully reset for {target.PlayerName}:");
        sb.AppendLine($"  witness/rung states removed: {rungs}"
            + (rungs == 0 ? " (ledger was already empty)" : ""));
        sb.AppendLine($"  gaze latches cleared tonight: {latches}");
        sb.AppendLine($"  trigger answers: {answers}");
        sb.AppendLine("  sky overlays hidden (including calibration markers, if any).");
        sb.Append("Grimoire tab and promise mark clear on the pushed snapshots; " +
                  "re-trip / re-reveal / re-witness all work again TONIGHT.");
        return TestOutput.Success(sb.ToString());
    }

    /// <summary>/ra astral reset pool &lt;pool&gt; [player] -- one group.</summary>
    static TextCommandResult HandleResetPool(TextCommandCallingArgs args)
    {
        if (_store == null || _host == null || _sapi == null)
            return TestOutput.Error("Astral progression tools not available.");
        // Pool names are trimmed and lower-cased before lookup, so " Omen " finds the same pool as
        // "omen".
        var pool = ((string)args[0]).Trim().ToLowerInvariant();
        // A null result means an unknown pool; the error lists the loaded pool names sorted, or
        // says none are loaded.
        var codes = ConstellationPools.Get(pool);
        if (codes == null)
        {
            var known = ConstellationPools.All.Count == 0
                ? "(none loaded!)"
                : string.Join(", ", ConstellationPools.All.Keys.OrderBy(k => k));
            return TestOutput.Error($"Unknown pool '{pool}'. Loaded pools: {known}");
        }
        // The pool is validated before the target is resolved, so a bad pool name is reported even
        // when the player name is also wrong.
        var target = ResolveTarget(args, 1, out var problem);
        if (target == null) return TestOutput.Error(problem);

        // Resets every member of the pool. Progress is stored per shape, so any other pool holding
        // one of these shapes loses it too, as the notes below report.
        int rungs = _store.ResetCodes(target, codes);
        int latches = 0;
        // Latches are cleared one shape at a time, so only these shapes lose tonight's latches and
        // the totals are summed.
        foreach (var code in codes)
            latches += RenteVoModSystem.WitnessProbe
                ?.ClearNightLatches(target.PlayerUID, code) ?? 0;
        // Only this pool's banked answer is reset; banks for other pools stay even when they share
        // a wiped shape.
        string answer = _host.ResetAnswers(target, pool);
        foreach (var code in codes) HideOverlays(target, code);

        var sb = new StringBuilder();
        sb.AppendLine($"Pool '{pool}' reset for {target.PlayerName} " +
            $"(shapes: {string.Join(", ", codes)}):");
        sb.AppendLine($"  witness/rung states removed: {rungs}");
        sb.AppendLine($"  gaze latches cleared tonight: {latches}");
        sb.AppendLine($"  banked answer for '{pool}': {answer}");
        // Shared-shape warning: a reset target can span pools (a
        // banked answer is per-pool) -- say which other pools' progress wipes.
        foreach (var code in codes)
        {
            // The comparison ignores case, so the pool being reset never appears in its own
            // warning.
            var other = PoolsContaining(code).Where(
                p => !string.Equals(p, pool, System.StringComparison.OrdinalIgnoreCase)).ToList();
            if (other.Count > 0)
                sb.AppendLine($"  note: '{code}' also belongs to pool(s) {string.Join(", ", other)} " +
                    "-- its progress is shared and was wiped for those too.");
        }
        // TrimEnd removes the final newline that AppendLine leaves after the last line.
        return TestOutput.Success(sb.ToString().TrimEnd());
    }

    /// <summary>/ra astral reset shape &lt;code&gt; [player] -- one star.</summary>
    static TextCommandResult HandleResetShape(TextCommandCallingArgs args)
    {
        if (_store == null || _host == null || _sapi == null)
            return TestOutput.Error("Astral progression tools not available.");
        // The code is normalised the same way as pool names before the registry lookup, so case
        // and surrounding spaces don't matter.
        var code = ((string)args[0]).Trim().ToLowerInvariant();
        if (ConstellationRegistry.Get(code) == null)
        {
            var known = ConstellationRegistry.All.Count == 0
                ? "(none loaded!)"
                : string.Join(", ", ConstellationRegistry.All.Keys.OrderBy(k => k));
            return TestOutput.Error($"Unknown constellation '{code}'. Loaded: {known}");
        }
        var target = ResolveTarget(args, 1, out var problem);
        if (target == null) return TestOutput.Error(problem);

        // Wraps the single code in an array because ResetCodes takes a list of codes.
        int rungs = _store.ResetCodes(target, new[] { code });
        int latches = RenteVoModSystem.WitnessProbe
            ?.ClearNightLatches(target.PlayerUID, code) ?? 0;
        HideOverlays(target, code);

        var sb = new StringBuilder();
        sb.AppendLine($"Shape '{code}' reset for {target.PlayerName}:");
        sb.AppendLine($"  witness/rung state removed: {rungs}");
        sb.AppendLine($"  gaze latch cleared tonight: {latches}");
        sb.AppendLine("  overlay hidden.");
        var pools = PoolsContaining(code);
        // Bank resets are never done by this command; the message names which pools still hold a
        // banked answer.
        sb.Append(pools.Count > 0
            ? "Banked answers for pool(s) " + string.Join(", ", pools)
                + " were NOT touched (banks are per-pool; use /ra astral reset pool for those)."
            : "This shape belongs to no pool (banked answers unaffected).");
        return TestOutput.Success(sb.ToString());
    }
}
