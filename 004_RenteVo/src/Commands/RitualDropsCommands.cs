/*
 * Admin debug handlers for the scroll drop system. Two handlers roll a drop table 1000 times with
 * a fresh Random and tally the outcomes in a dictionary keyed by result id, counting null results
 * under "(none)". One handler prints the sorted entity codes from the drop registry, and another
 * grants test kits to the calling player by branching on its two parser arguments. Each handler
 * builds one message, passes it to CommandLogHelper.DumpToServerLog and returns that same text
 * through TestOutput as success or error. They share no state except the static registries on
 * RenteVoModSystem.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Commands;

/// <summary>
/// Debug commands for the Blueprint-scroll drop system: let an
/// admin roll the default drop table many times to observe the
/// empirical drop rate, list the per-entity drop tables, roll a
/// specific entity's table, or hand out test kits.
/// </summary>
public static class RitualDropsCommands
{
    /// <summary>
    /// <c>/ra drops/rolldrops</c> — roll the default
    /// <see cref="BlueprintDropTable"/> 1000 times, tally
    /// the number of times each ritual_id was selected (or the
    /// "no drop" slot), and output the observed percentages.
    /// </summary>
    public static TextCommandResult HandleRollDrops(TextCommandCallingArgs args)
    {
        var api = args.Caller.Entity?.Api as ICoreServerAPI;
        // An unseeded Random is created on each call, so two runs of the command are not expected
        // to give identical tallies.
        var rng = new System.Random();
        const int trials = 1000;

        // The no-drop slot is seeded with 0 so its row is printed even when every roll produced a
        // ritual id.
        var counts = new Dictionary<string, int>
        {
            ["(none)"] = 0,
        };

        for (int i = 0; i < trials; i++)
        {
            // The null table argument is what the output header reports as
            // BlueprintDropTable.Default.
            string? outcome = BlueprintDropTable.Roll(rng, null);
            string key = outcome ?? "(none)";
            // Ids are added on first sight, so the counts always sum to trials.
            if (!counts.ContainsKey(key)) counts[key] = 0;
            counts[key]++;
        }

        var sb = new StringBuilder();
        sb.AppendLine($"Rolled BlueprintDropTable.Default {trials} times. " +
                      $"Observed frequencies:");
        foreach (var (key, count) in counts)
        {
            // The fraction is divided by trials, not by 100, because the P2 format scales it
            // itself: 37 hits out of 1000 gives 0.037, which prints as 3.70 %.
            double pct = (double)count / trials;
            // The key is left-aligned in 48 columns and the count right-aligned in 6, so rows line
            // up in the chat or log dump.
            sb.AppendLine($"  {key,-48} {count,6}  ({pct:P2})");
        }

        string msg = sb.ToString();
        CommandLogHelper.DumpToServerLog(api, "drops/rolldrops", msg);
        return TestOutput.Success(msg);
    }

    public static TextCommandResult HandleItemDrops(TextCommandCallingArgs args)
    {
        var api = args.Caller.Entity?.Api as ICoreServerAPI;
        string entityCode = (string)args[0];

        // A null result means the code has no registered table, and the error points the caller to
        // the listing command.
        var table = RenteVoModSystem.EntityDrops.Lookup(entityCode);
        if (table == null)
        {
            string msg =
                $"No drop table registered for '{entityCode}'. " +
                "Use /ra listdrops to see registered entities.";
            CommandLogHelper.DumpToServerLog(api, "drops/itemdrops", msg);
            return TestOutput.Error(msg);
        }

        var rng = new System.Random();
        const int trials = 1000;
        var counts = new Dictionary<string, int> { ["(none)"] = 0 };

        for (int i = 0; i < trials; i++)
        {
            // This loop matches the one in HandleRollDrops but passes the entity's own table
            // instead of null.
            string? outcome = BlueprintDropTable.Roll(rng, table);
            string key = outcome ?? "(none)";
            if (!counts.ContainsKey(key)) counts[key] = 0;
            counts[key]++;
        }

        var sb = new StringBuilder();
        sb.AppendLine($"Rolled drop table for '{entityCode}' {trials} times:");
        foreach (var (key, count) in counts)
        {
            double pct = (double)count / trials;
            sb.AppendLine($"  {key,-48} {count,6}  ({pct:P2})");
        }

        string msg2 = sb.ToString();
        CommandLogHelper.DumpToServerLog(api, "drops/itemdrops", msg2);
        return TestOutput.Success(msg2);
    }

    /// <summary>
    /// <c>/ra drops/giveall [ritualId|moditems] [category]</c>
    /// — give the calling player a kit of items for testing.
    ///
    /// <list type="bullet">
    ///   <item><description>
    ///     <c>/ra drops/giveall</c> with no arguments prints the help
    ///     text listing the supported rituals and categories.
    ///   </description></item>
    ///   <item><description>
    ///     <c>/ra drops/giveall &lt;ritualId&gt; scrolls</c> grants the
    ///     scrolls of the named ritual.
    ///   </description></item>
    ///   <item><description>
    ///     <c>/ra drops/giveall &lt;ritualId&gt; &lt;category&gt;</c>
    ///     grants the kit defined for that ritual and category.
    ///   </description></item>
    ///   <item><description>
    ///     <c>/ra drops/giveall moditems</c> (or <c>placeholders</c>)
    ///     grants the mod's placeholder items.
    ///   </description></item>
    /// </list>
    /// </summary>
    public static TextCommandResult HandleGiveAll(TextCommandCallingArgs args)
    {
        var playerCaller = args.Caller.Player as IServerPlayer;
        // Even on the console path the api is resolved here, because every branch, including the
        // no-player error, passes it to the log helper.
        ICoreServerAPI? api = playerCaller != null
            ? (ICoreServerAPI)playerCaller.Entity.World.Api
            : args.Caller.Entity?.Api as ICoreServerAPI;

        if (playerCaller == null)
        {
            string noPlayer = "giveall must be invoked by a player.";
            CommandLogHelper.DumpToServerLog(api, "drops/giveall", noPlayer);
            return TestOutput.Error(noPlayer);
        }

        // A missing argument or a non-string value becomes null through the as-cast, and the
        // checks below then treat it like an empty argument.
        string? categoryArg = args.Parsers[0].GetValue() as string;
        string? sub = args.Parsers[1].GetValue() as string;

        // Only a missing first argument shows help; a ritual id given without a category is
        // reported as an error further down.
        if (string.IsNullOrEmpty(categoryArg))
        {
            // /ra drops/giveall (no args) — print help.
            string help = GiveAllKits.BuildHelpText();
            CommandLogHelper.DumpToServerLog(api, "drops/giveall", help);
            return TestOutput.Success(help);
        }

        // moditems is a top-level keyword (no ritual prefix).
        if (string.Equals(categoryArg, "moditems", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(categoryArg, "placeholders", System.StringComparison.OrdinalIgnoreCase))
        {
            // The null-forgiving api is non-null here, because playerCaller was checked and api
            // came from the player's world.
            var (given, placed) = GiveAllKits.GivePlaceholders(api!, playerCaller);
            string ok = $"giveall moditems: granted {given} stacks"
                      + $" ({placed} could not be placed).";
            CommandLogHelper.DumpToServerLog(api, "drops/giveall", ok);
            return TestOutput.Success(ok);
        }

        // The raw argument must resolve to a known ritual before any category is looked at, so a
        // bad id reports as an unknown ritual and never as a missing kit.
        string? ritualId = GiveAllKits.ResolveRitualId(categoryArg);
        if (ritualId == null)
        {
            string unknown = "giveall: unknown ritual '" + categoryArg +
                             "'. Run /ra giveall with no arguments to see available rituals.";
            CommandLogHelper.DumpToServerLog(api, "drops/giveall", unknown);
            return TestOutput.Error(unknown);
        }

        // A valid ritual with no second argument is an error, because each ritual path below needs
        // a category.
        if (string.IsNullOrEmpty(sub))
        {
            string missing = "giveall: ritual '" + categoryArg +
                             "' requires a category. Run /ra giveall with no arguments to see available categories.";
            CommandLogHelper.DumpToServerLog(api, "drops/giveall", missing);
            return TestOutput.Error(missing);
        }

        // Lowercasing makes both the "scrolls" test and the GetKit lookup case-insensitive, while
        // messages keep categoryArg as the user typed it.
        string category = sub.ToLowerInvariant();

        // Scrolls are granted directly for the ritual, not through a kit; a non-null third tuple
        // value marks failure, and its text is appended to the error.
        if (category == "scrolls")
        {
            var (given, placed, err2) =
                GiveAllKits.GiveScrollsForRitual(api!, playerCaller, ritualId);
            if (err2 != null)
            {
                string err = "giveall " + categoryArg + " scrolls: " + err2;
                CommandLogHelper.DumpToServerLog(api, "drops/giveall", err);
                return TestOutput.Error(err);
            }
            string ok = $"giveall {categoryArg} scrolls: granted {given} scroll(s)"
                      + $" ({placed} could not be placed).";
            CommandLogHelper.DumpToServerLog(api, "drops/giveall", ok);
            return TestOutput.Success(ok);
        }

        // Any category other than scrolls must have a kit defined for this ritual id; null means
        // none exists.
        var kit = GiveAllKits.GetKit(ritualId!, category);
        if (kit == null)
        {
            string unknownCat =
                "giveall: no '" + category + "' kit defined for ritual '" + ritualId +
                "'. Run /ra giveall with no arguments to see available categories.";
            CommandLogHelper.DumpToServerLog(api, "drops/giveall", unknownCat);
            return TestOutput.Error(unknownCat);
        }

        var (givenKit, placedKit, unresolved) =
            GiveAllKits.GiveKitEntries(api!, playerCaller, kit);

        var sbKit = new System.Text.StringBuilder();
        sbKit.Append($"giveall {categoryArg} {category}: granted {givenKit} stacks");
        // The note is added only when some stacks could not be placed. For example, 5 given, 0
        // unplaced and 2 unresolved gives "granted 5 stacks. Could not resolve 2 asset(s): a, b."
        if (placedKit > 0)
            sbKit.Append($" ({placedKit} could not be placed)");
        if (unresolved.Count > 0)
        {
            sbKit.Append($". Could not resolve {unresolved.Count} asset(s): ");
            sbKit.Append(string.Join(", ", unresolved));
        }
        sbKit.Append('.');

        string okKit = sbKit.ToString();
        CommandLogHelper.DumpToServerLog(api, "drops/giveall", okKit);
        return TestOutput.Success(okKit);
    }

    public static TextCommandResult HandleListDrops(TextCommandCallingArgs args)
    {
        var api = args.Caller.Entity?.Api as ICoreServerAPI;
        var all = RenteVoModSystem.EntityDrops.RegisteredEntities;

        if (all.Count == 0)
        {
            string empty = "EntityDropRegistry is empty.";
            CommandLogHelper.DumpToServerLog(api, "drops/listdrops", empty);
            return TestOutput.Success(empty);
        }

        var sb = new StringBuilder();
        sb.AppendLine($"EntityDropRegistry ({all.Count} entries):");
        // Codes are sorted with the default string comparer so the listing order does not depend
        // on registry insertion order.
        foreach (var code in all.OrderBy(c => c))
            sb.AppendLine($"  {code}");

        string msg = sb.ToString();
        CommandLogHelper.DumpToServerLog(api, "drops/listdrops", msg);
        return TestOutput.Success(msg);
    }
}
