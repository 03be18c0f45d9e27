/*
 * Holds per-ritual test kits and hands them to a player for the /ra giveall command. Kits live in
 * a static table keyed by ritual id and category. Aliases map short names onto full ritual ids,
 * and the help text is built from both tables. There are three give paths: listed kit entries
 * resolved as item or block codes, every item and block in the rentevo domain, and one scroll per
 * registered clue of a ritual. Each path returns how many stacks were given and how many gives
 * failed, so callers can report counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Commands;

/// <summary>
/// Kit data + item-resolution helpers for /ra giveall. Scrolls are derived from
/// the registered scroll clues at runtime so every registered ritual gets them automatically.
/// </summary>
public static class GiveAllKits
{
    /// <summary>
    /// One stack to give. Domain and path form the asset code, Quantity is the stack size and Label
    /// is display text only. Each Attributes pair is written onto the stack as a string attribute.
    /// </summary>
    public record KitEntry(
        string Domain,
        string Path,
        int Quantity = 1,
        string? Label = null,
        Dictionary<string, string>? Attributes = null);

    /// <summary>
    /// Maps a short name to a full ritual id, ignoring case; ResolveRitualId and the help text both
    /// read it.
    /// </summary>
    private static readonly Dictionary<string, string> RitualAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["madness"] = "madness-consecration",
    };

    /// <summary>
    /// Kits are keyed by (ritual id, category), and the tuple compares ordinally, so lookups must
    /// use the exact full id; that is why callers resolve aliases first. The two copper-material
    /// lantern entries give two separate lanterns.
    /// </summary>
    private static readonly Dictionary<(string ritualId, string category), List<KitEntry>> _kits = new()
    {
        [("madness-consecration", "ritualitems")] = new()
        {
            new("game", "lantern-large-up",      1, "bronze lantern",  new() { ["material"] = "copper" }),
            new("game", "lantern-large-up",      1, "bronze lantern",  new() { ["material"] = "copper" }),
            new("game", "lantern-large-up",      1, "bismuth lantern", new() { ["material"] = "bismuth" }),
            new("game", "firewood",             20, "firewood (for 4 campfires + 1 firepit)"),
            new("game", "firepit-cold",          1, "cold firepit"),
            new("game", "torch-basic-lit-up",    1, "lit torch"),
        },
    };

    public static string? ResolveRitualId(string input)
    {
        // Both the alias and its full id are accepted, so "madness" and "MADNESS-CONSECRATION"
        // both resolve to "madness-consecration".
        foreach (var (alias, fullId) in RitualAliases)
        {
            if (string.Equals(alias, input, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(fullId, input, StringComparison.OrdinalIgnoreCase))
                return fullId;
        }
        // Any input absent from the alias table returns null, even if a kit exists under that id.
        return null;
    }

    public static List<KitEntry>? GetKit(string ritualId, string category)
        => _kits.TryGetValue((ritualId, category), out var list) ? list : null;

    public static IEnumerable<string> GetRegisteredRitualIds()
        => _kits.Keys.Select(k => k.ritualId).Distinct().OrderBy(id => id);

    public static IEnumerable<string> GetKitCategoriesForRitual(string ritualId)
        => _kits.Keys.Where(k => k.ritualId == ritualId).Select(k => k.category).OrderBy(c => c);

    public static string BuildHelpText()
    {
        var sb = new StringBuilder();
        sb.AppendLine("/ra giveall ? give items for ritual testing.");
        sb.AppendLine();
        sb.AppendLine("Usage:");
        sb.AppendLine("  /ra giveall <ritual> <category>");
        sb.AppendLine("  /ra giveall moditems");
        sb.AppendLine();
        sb.AppendLine("Available rituals:");
        foreach (var ritualId in GetRegisteredRitualIds())
        {
            string? alias = null;
            // Reverse lookup of the alias for this id; the first match wins.
            foreach (var (a, f) in RitualAliases) if (f == ritualId) { alias = a; break; }
            var aliasSuffix = alias != null ? $" (alias: {alias})" : "";
            sb.AppendLine($"  {ritualId}{aliasSuffix}");
            // Scrolls is listed first for every ritual because scroll stacks come from the
            // registered clues, not from the kit table.
            var cats = new[] { "scrolls" }.Concat(GetKitCategoriesForRitual(ritualId));
            sb.AppendLine($"    categories: {string.Join(", ", cats.Select(c => c ?? ""))}");
        }
        sb.AppendLine();
        sb.AppendLine("Special categories:");
        sb.AppendLine("  moditems ? one of every mod-domain item/block");
        sb.AppendLine();
        sb.AppendLine("Examples:");
        sb.AppendLine("  /ra giveall madness scrolls");
        sb.AppendLine("  /ra giveall madness ritualitems");
        sb.AppendLine("  /ra giveall moditems");
        return sb.ToString();
    }

    /// <summary>Gives a kit's entries to the player. Returns (given, full, unresolved).</summary>
    public static (int given, int full, List<string> unresolved) GiveKitEntries(
        ICoreServerAPI sapi,
        IServerPlayer player,
        List<KitEntry> entries)
    {
        // With no server API nothing is given, and the reason comes back as the only unresolved
        // entry.
        if (sapi == null)
            return (0, 0, new List<string> { "Server API unavailable" });

        int given = 0;
        int full  = 0;
        var unresolved = new List<string>();

        foreach (var entry in entries)
        {
            var location = new AssetLocation(entry.Domain, entry.Path);
            var item  = sapi.World.GetItem(location);
            // The code is tried as an item first and as a block only when no item matches, so an
            // item wins if both share a code.
            var block = item == null ? sapi.World.GetBlock(location) : null;
            CollectibleObject? collectible = item ?? (CollectibleObject?)block;

            if (collectible == null)
            {
                // Unknown codes are collected as domain:path and skipped; the remaining entries
                // are still given.
                unresolved.Add($"{entry.Domain}:{entry.Path}");
                continue;
            }

            var stack = new ItemStack(collectible, entry.Quantity);
            if (entry.Attributes != null)
                foreach (var (k, v) in entry.Attributes)
                    stack.Attributes.SetString(k, v);

            // Each entry counts once, whatever its quantity: as given on success, or as full on a
            // false return.
            if (player.InventoryManager.TryGiveItemstack(stack, dropOnFloor: true))
                given++;
            else
                full++;
        }

        return (given, full, unresolved);
    }

    /// <summary>
    /// Gives one of every item and block whose code is in the rentevo domain. Entries with
    /// no code are skipped.
    /// </summary>
    public static (int given, int full) GivePlaceholders(ICoreServerAPI sapi, IServerPlayer player)
    {
        if (sapi == null)
            return (0, 0);

        int given = 0;
        int full  = 0;

        // Items are handed out before blocks. The domain compare is exact and case-sensitive, and
        // null entries or entries without a code are skipped.
        foreach (var it in sapi.World.Items)
        {
            if (it?.Code == null) continue;
            if (it.Code.Domain != "rentevo") continue;
            var stack = new ItemStack(it, 1);
            if (player.InventoryManager.TryGiveItemstack(stack, dropOnFloor: true))
                given++;
            else
                full++;
        }

        foreach (var block in sapi.World.Blocks)
        {
            if (block?.Code == null) continue;
            if (block.Code.Domain != "rentevo") continue;
            var stack = new ItemStack(block, 1);
            if (player.InventoryManager.TryGiveItemstack(stack, dropOnFloor: true))
                given++;
            else
                full++;
        }

        return (given, full);
    }

    public static (int given, int full, string? error) GiveScrollsForRitual(
        ICoreServerAPI sapi,
        IServerPlayer player,
        string ritualId)
    {
        if (sapi == null)
            return (0, 0, "Server API unavailable");

        // Clues are looked up before the scroll item, so a ritual with no clues reports that error
        // even when the scroll item is also missing.
        var clues = RenteVoModSystem.ScrollClues.GetByRitual(ritualId);
        if (clues.Count == 0)
            return (0, 0, $"No scroll clues registered for ritual '{ritualId}'.");

        var scrollItem = sapi.World.GetItem(new AssetLocation("rentevo", "ritual-scroll"));
        if (scrollItem == null)
            return (0, 0, "Could not resolve item 'rentevo:ritual-scroll'. Is the itemtype JSON loaded?");

        int given = 0;
        int full  = 0;
        // Read once, so every discovery recorded in this call and the sync packet share the same
        // in-game hour value.
        double now = player.Entity.World.Calendar.TotalHours;

        foreach (var clue in clues)
        {
            var stack = new ItemStack(scrollItem, 1);
            // The clue id attribute ties each scroll stack to one clue.
            stack.Attributes.SetString("ritualClueId", clue.ClueId);

            if (player.InventoryManager.TryGiveItemstack(stack, dropOnFloor: true))
            {
                given++;
                // Discovery is recorded only for scrolls actually given, not for failed gives.
                RenteVoModSystem.ClueProgression.RecordDiscovery(
                    player.PlayerUID,
                    clue.ClueId,
                    now);
            }
            else
            {
                full++;
            }
        }

        // The sync packet is sent once after the loop, even when nothing was given; with no
        // network handler no packet is sent.
        var ritualNet = RenteVoModSystem.RitualNet;
        if (ritualNet != null)
        {
            var packet = RenteVoModSystem.BuildClueStateSyncPacket(player.PlayerUID, now);
            ritualNet.SendClueStateTo(player, packet);
        }

        // A null error signals success; callers read given and full for the outcome.
        return (given, full, null);
    }
}
