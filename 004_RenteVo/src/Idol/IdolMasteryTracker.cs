/*
 * Keeps per-player, per-template mastery in the server player's world mod data: a tier string plus
 * pop-off counters keyed by template and by the tier each pop-off happened at. RecordPopOff bumps
 * one counter, then climbs the fixed tier ladder while the prerequisite tier's counter meets the
 * template's unlock count, saving each promotion, messaging the player and writing an audit log
 * line. Each write through SetMasteryTier, SetPopOffCount or ResetAll then pushes idol state to
 * the player. Reads fall back to novice or zero for a null player, empty ids or an unknown stored
 * value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Vintagestory.API.Server;
using RenteVo.Systems;

namespace RenteVo.Idol;

/// <summary>
/// Per-player mastery tracker with a mastery-driven tier ladder:
/// players start at <c>novice</c>, and enough pop-offs at the prerequisite tier
/// unlock the next tier in the ladder for that template.
///
/// Storage shape (per player-per-template):
/// - <c>ra_mastery_v1_tier_{templateId}</c> -> string tier name (default
///   <see cref="TIER_NOVICE"/> if unset).
/// - <c>ra_mastery_v1_popoffs_{templateId}_{popOffTier}</c> -> int count of pop-offs at that tier.
/// </summary>
public static class IdolMasteryTracker
{
    public const string TIER_NOVICE = "novice";
    public const string TIER_PRACTICED = "practiced";
    public const string TIER_SKILLED = "skilled";
    public const string TIER_MASTER = "master";
    public const string TIER_DEVOTED = "devoted";
    public const string TIER_ELDER = "elder";

    /// <summary>
    /// Every stored key is built from these prefixes, so changing one leaves values saved under the
    /// old key unread.
    /// </summary>
    private const string TIER_KEY_PREFIX = "ra_mastery_v1_tier_";
    private const string POPOFFS_KEY_PREFIX = "ra_mastery_v1_popoffs_";

    /// <summary>Fixed tier order — used for next-tier derivation.</summary>
    private static readonly string[] _tiersInOrder =
    [
        TIER_NOVICE, TIER_PRACTICED, TIER_SKILLED, TIER_MASTER, TIER_DEVOTED, TIER_ELDER,
    ];

    public static IReadOnlyList<string> GetTierOrder() => _tiersInOrder;

    /// <summary>
    /// Matching ignores case, so "Master" counts as valid even though the GetPrerequisiteTier
    /// switch only matches lower-case names.
    /// </summary>
    public static bool IsValidTier(string? tier)
    {
        if (string.IsNullOrEmpty(tier)) return false;
        foreach (var t in _tiersInOrder)
        {
            if (string.Equals(t, tier, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Pre-req tier for unlocking <paramref name="targetTier"/>. Null for novice
    /// (lowest) or for unknown tiers.
    /// </summary>
    public static string? GetPrerequisiteTier(string targetTier) => targetTier switch
    {
        TIER_PRACTICED => TIER_NOVICE,
        TIER_SKILLED   => TIER_PRACTICED,
        TIER_MASTER    => TIER_SKILLED,
        TIER_DEVOTED   => TIER_MASTER,
        TIER_ELDER     => TIER_MASTER,
        _ => null
    };

    /// <summary>
    /// Returns the ladder position, ignoring case, or -1 when the name is not on the ladder.
    /// </summary>
    private static int TierIndex(string tier)
    {
        for (int i = 0; i < _tiersInOrder.Length; i++)
        {
            if (string.Equals(_tiersInOrder[i], tier, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return -1;
    }

    public static string GetMasteryTier(IServerPlayer player, string templateId)
    {
        if (player == null || string.IsNullOrEmpty(templateId)) return TIER_NOVICE;
        string key = TIER_KEY_PREFIX + templateId;
        string val = player.WorldData.GetModData<string>(key);
        // A stored string that is not on the ladder reads as novice instead of being returned.
        if (string.IsNullOrEmpty(val) || !IsValidTier(val)) return TIER_NOVICE;
        return val;
    }

    public static void SetMasteryTier(IServerPlayer player, string templateId, string tier,
        IdolTemplate? template = null, bool syncCounters = false)
    {
        if (player == null || string.IsNullOrEmpty(templateId)) return;
        // An unknown tier throws, while a null player or empty template id silently returns.
        if (!IsValidTier(tier))
            throw new ArgumentException($"Unknown mastery tier: {tier}", nameof(tier));

        string key = TIER_KEY_PREFIX + templateId;
        player.WorldData.SetModData(key, tier);

        // Counters are synced only when asked and a template is given; RecordPopOff's promotions
        // call this without either, leaving counters untouched.
        if (syncCounters && template != null)
            SyncCountersForTier(player, templateId, tier, template);

        RenteVoModSystem.PushIdolStateToPlayer(player);
    }

    private static void SyncCountersForTier(
        IServerPlayer player,
        string templateId,
        string tier,
        IdolTemplate template)
    {
        int tierIdx = TierIndex(tier);
        // Novice (index 0) needs no counters, and an unknown tier (-1) is ignored.
        if (tierIdx <= 0) return;

        // Raise pre-req tier counters to the unlock counts up to the given tier.
        for (int i = 1; i <= tierIdx; i++)
        {
            // For each tier from practiced up to the target, raises the prerequisite's counter to
            // that tier's unlock count. For example, setting skilled makes the novice count at
            // least the practiced unlock count and the practiced count at least the skilled unlock
            // count. Counts are never lowered.
            string target = _tiersInOrder[i];
            string? prereq = GetPrerequisiteTier(target);
            if (prereq == null) continue;
            int need = template.GetMasteryUnlockCount(target);
            // int.MaxValue marks a tier the template gives no unlock count for, so it is skipped.
            if (need == int.MaxValue) continue;
            int cur = GetPopOffCount(player, templateId, prereq);
            if (cur < need)
                SetPopOffCount(player, templateId, prereq, need);
        }
    }

    public static int GetPopOffCount(IServerPlayer player, string templateId, string popOffTier)
    {
        if (player == null || string.IsNullOrEmpty(templateId) || string.IsNullOrEmpty(popOffTier)) return 0;
        string key = PopOffKey(templateId, popOffTier);
        return player.WorldData.GetModData<int>(key, 0);
    }

    public static void SetPopOffCount(IServerPlayer player, string templateId, string popOffTier, int count)
    {
        if (player == null || string.IsNullOrEmpty(templateId) || string.IsNullOrEmpty(popOffTier)) return;
        string key = PopOffKey(templateId, popOffTier);
        // Negative counts are stored as 0. Every call pushes state, so one RecordPopOff pushes
        // once here plus once per promotion.
        player.WorldData.SetModData(key, Math.Max(0, count));
        RenteVoModSystem.PushIdolStateToPlayer(player);
    }

    /// <summary>
    /// For template "t" and tier "skilled" this gives "ra_mastery_v1_popoffs_t_skilled".
    /// </summary>
    private static string PopOffKey(string templateId, string tier) => POPOFFS_KEY_PREFIX + templateId + "_" + tier;

    public readonly struct RecordResult
    {
        public int NewCount { get; init; }
        public string TierBefore { get; init; }
        public string TierAfter { get; init; }

        /// <summary>
        /// Tiers are compared ignoring case, matching IsValidTier.
        /// </summary>
        public bool Advanced => !string.Equals(TierBefore, TierAfter, StringComparison.OrdinalIgnoreCase);
    }

    public static RecordResult RecordPopOff(IServerPlayer? player, string? templateId, string? popOffTier,
        IdolTemplate? template)
    {
        // The tier is read before validation so the early return still reports it; a null template
        // id becomes "" and reads as novice.
        string tierBefore = GetMasteryTier(player, templateId ?? "");
        if (player == null || string.IsNullOrEmpty(templateId) ||
            string.IsNullOrEmpty(popOffTier) || template == null)
        {
            return new RecordResult { NewCount = 0, TierBefore = tierBefore, TierAfter = tierBefore };
        }

        // The counter belongs to the tier the pop-off happened at, not to the player's current
        // mastery tier.
        int newCount = GetPopOffCount(player, templateId, popOffTier) + 1;
        SetPopOffCount(player, templateId, popOffTier, newCount);

        string tierAfter = tierBefore;
        // Can promote several steps in one call when counters already meet later thresholds.
        // Example: novice player, practiced unlock 5, novice count goes 4 to 5, so they become
        // practiced; skilled then needs practiced pop-offs, and with 0 of them the loop stops.
        // Elder follows devoted on the ladder, but its prerequisite is master, so the check uses
        // the master count.
        while (true)
        {
            string? next = GetNextTierAbove(tierAfter);
            if (next == null) break;
            int unlockCount = template.GetMasteryUnlockCount(next);
            if (unlockCount == int.MaxValue) break;
            string? prereq = GetPrerequisiteTier(next);
            if (prereq == null || GetPopOffCount(player, templateId, prereq) < unlockCount) break;

            tierAfter = next;
            SetMasteryTier(player, templateId, tierAfter);
            NotifyTierAdvance(player, template, tierAfter);
        }
        return new RecordResult { NewCount = newCount, TierBefore = tierBefore, TierAfter = tierAfter };
    }

    private static string? GetNextTierAbove(string tier)
    {
        int i = TierIndex(tier);
        // Unknown tiers and elder, the last rung, have no next tier, which ends the promotion
        // loop.
        if (i < 0 || i >= _tiersInOrder.Length - 1) return null;
        return _tiersInOrder[i + 1];
    }

    private static void NotifyTierAdvance(IServerPlayer player, IdolTemplate template, string newTier)
    {
        string display = string.IsNullOrEmpty(template.DisplayNameLangKey)
            ? template.TemplateId
            : Vintagestory.API.Config.Lang.GetIfExists(template.DisplayNameLangKey) ?? template.TemplateId;
        player.SendMessage(Vintagestory.API.Config.GlobalConstants.GeneralChatGroup,
            $"Mastery advanced: {display} -> {newTier}",
            Vintagestory.API.Common.EnumChatType.Notification);
        // Audit-log every tier advance with player, template and new tier.
        var apiSv = player.Entity?.World?.Api as Vintagestory.API.Server.ICoreServerAPI;
        var logger = apiSv?.Logger;
        if (logger != null)
        {
            RenteVo.Util.ModLog.RitualEvent(logger, "mastery-tier",
                $"player={player.PlayerName} ({player.PlayerUID}) " +
                $"template={template.TemplateId} advanced -> {newTier}");
        }
    }

    /// <summary>
    /// Read-only accessor: returns a snapshot of the player's tracker state
    /// for a given template without exposing the underlying key construction.
    /// </summary>
    public static MasterySnapshot GetSnapshot(IServerPlayer? player, string templateId)
    {
        // Only the novice through master counters are included; devoted and elder counters are not
        // read.
        return new MasterySnapshot
        {
            TemplateId = templateId,
            Tier = GetMasteryTier(player, templateId),
            NoviceCount = GetPopOffCount(player, templateId, TIER_NOVICE),
            PracticedCount = GetPopOffCount(player, templateId, TIER_PRACTICED),
            SkilledCount = GetPopOffCount(player, templateId, TIER_SKILLED),
            MasterCount = GetPopOffCount(player, templateId, TIER_MASTER),
        };
    }

    /// <summary>
    /// Returns a snapshot for every registered template.
    /// </summary>
    public static List<MasterySnapshot> GetMasteryReport(IServerPlayer? player, IdolTemplateRegistry? registry)
    {
        // Capacity comes from the registry size; a null player or registry yields an empty list.
        var results = new List<MasterySnapshot>(registry?.Count ?? 0);
        if (player == null || registry == null) return results;

        foreach (var kv in registry.AllTemplates)
        {
            var snap = GetSnapshot(player, kv.Key);
            results.Add(snap);
        }
        return results;
    }

    /// <summary>
    /// Clears pop-off counts and mastery tier for every registered template.
    /// </summary>
    public static void ResetAll(IServerPlayer player, IdolTemplateRegistry registry)
    {
        if (player == null || registry == null) return;
        foreach (var kv in registry.AllTemplates)
        {
            player.WorldData.RemoveModdata(TIER_KEY_PREFIX + kv.Key);
            // Removes counters for novice through master only, alongside the tier key already
            // removed.
            foreach (var popOffTier in new[]
                     { TIER_NOVICE, TIER_PRACTICED, TIER_SKILLED, TIER_MASTER })
            {
                player.WorldData.RemoveModdata(PopOffKey(kv.Key, popOffTier));
            }
        }
        RenteVoModSystem.PushIdolStateToPlayer(player);
    }

    public struct MasterySnapshot
    {
        public string TemplateId;
        public string Tier;
        public int NoviceCount;
        public int PracticedCount;
        public int SkilledCount;
        public int MasterCount;
    }
}
