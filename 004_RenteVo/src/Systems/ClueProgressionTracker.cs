/*
 * Keeps, per player, a record of each discovered clue (when its passive clock started, how many
 * stages were awarded by actions, confirmed by time, and already shown) plus the game hour at
 * which each ritual last advanced. Passive stages are not derived on every read:
 * ProcessPendingAdvancements confirms due stages one at a time, spaces advancements of the same
 * ritual by a gap and rebases sibling clues, while ComputeCurrentStage only sums confirmed and
 * action stages. PrimePassiveProgress backdates a clue's clock so its next stage falls due
 * shortly. Both dictionaries round-trip through separate snapshot pairs, and each Load replaces
 * what is held.
 */
using System;
using System.Collections.Generic;

namespace RenteVo.Systems;

/// <summary>
/// Per-player clue-decoding state. Tracks, for each clueId a player has discovered,
/// when they discovered it and how many action-stages have been awarded.
///
/// Pure in-memory model; persistence goes through the snapshot methods. All
/// time-based queries take a <c>currentGameHours</c> argument rather than reaching
/// into <c>ICoreAPI</c>, which keeps the tracker unit-testable.
/// </summary>
public class ClueProgressionTracker
{
    /// <summary>
    /// Value type: TryGetProgress hands out a copy, so every method that changes a field writes the
    /// struct back into the player's dictionary afterwards.
    /// </summary>
    public struct ClueProgress
    {
        /// <summary>
        /// Start of the passive clock, not necessarily the real discovery time;
        /// PrimePassiveProgress resets it and the rebasing in ProcessPendingAdvancements moves it
        /// later.
        /// </summary>
        public double DiscoveredAtHours;
        public int ActionStages;
        /// <summary>
        /// Highest total stage the player has already been shown.
        /// </summary>
        public int LastSeenStage;
        /// <summary>
        /// Passive stages already granted by ProcessPendingAdvancements; elapsed time alone does
        /// not raise the stage until it is confirmed here.
        /// </summary>
        public int ConfirmedPassiveStage;
    }

    /// <summary>
    /// playerUid → clueId → progress; a player's inner dictionary is created on first discovery.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, ClueProgress>> _data = new();
    /// <summary>
    /// Used only to break ties between clues that fall due at the same hour.
    /// </summary>
    private readonly Random _rng = new();
    /// <summary>
    /// playerUid → ritualId → game hour of that ritual's last passive advancement, the anchor for
    /// spacing the next one.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, double>> _ritualCooldowns = new();

    private Dictionary<string, ClueProgress> GetOrCreatePlayer(string playerUid)
    {
        if (!_data.TryGetValue(playerUid, out var dict))
        {
            dict = new Dictionary<string, ClueProgress>();
            _data[playerUid] = dict;
        }
        return dict;
    }

    public void RecordDiscovery(string playerUid, string clueId, double currentGameHours)
    {
        var dict = GetOrCreatePlayer(playerUid);
        // A repeated discovery keeps the first record, so rediscovering never resets the passive
        // clock or awarded stages.
        if (dict.ContainsKey(clueId)) return;
        // Negative hours are clamped to 0; ConfirmedPassiveStage starts at its default of 0.
        dict[clueId] = new ClueProgress
        {
            DiscoveredAtHours = Math.Max(0.0, currentGameHours),
            ActionStages = 0,
            LastSeenStage = 0
        };
    }

    public int ComputeCurrentStage(string playerUid, string clueId, double currentGameHours,
                                     double hoursPerStage, int maxStages)
    {
        // Time is not read here: the stage is confirmed passive plus action stages, capped. For
        // example 2 confirmed + 3 action with maxStages 4 returns 4; an undiscovered clue returns
        // 0.
        if (!TryGetProgress(playerUid, clueId, out var p)) return 0;
        var total = p.ConfirmedPassiveStage + p.ActionStages;
        return total > maxStages ? maxStages : total;
    }

    public bool CheckAndUpdateLastSeen(string playerUid, string clueId, int currentStage)
    {
        if (!TryGetProgress(playerUid, clueId, out var p)) return false;
        // Returns true only the first time a higher stage is reported, so a caller can announce
        // each stage once; equal or lower stages leave LastSeenStage unchanged.
        if (currentStage <= p.LastSeenStage) return false;
        p.LastSeenStage = currentStage;
        // Write back the modified copy; without it the update would be lost.
        _data[playerUid][clueId] = p;
        return true;
    }

    /// <summary>
    /// Adds one action stage and returns the new action-stage count, or -1 if the
    /// clue has not been discovered.
    /// </summary>
    public int IncrementActionStage(string playerUid, string clueId)
    {
        if (!TryGetProgress(playerUid, clueId, out var p)) return -1;
        p.ActionStages++;
        _data[playerUid][clueId] = p;
        return p.ActionStages;
    }

    public void SetActionStages(string playerUid, string clueId, int stages)
    {
        if (!TryGetProgress(playerUid, clueId, out var p)) return;
        // Negative input is stored as 0.
        p.ActionStages = Math.Max(0, stages);
        _data[playerUid][clueId] = p;
    }

    // ── Survey helpers ────────────────────────────────────────────────────

    public bool PrimePassiveProgress(
        string playerUid, string clueId, string ritualId,
        double currentGameHours, double hoursPerStage, int maxPassiveStage,
        double marginHours = 1.0)
    {
        if (!TryGetProgress(playerUid, clueId, out var p)) return false;
        // Nothing to prime once passive stages are at their cap; an undiscovered clue also returns
        // false.
        if (p.ConfirmedPassiveStage >= maxPassiveStage) return false;

        // Place this clue so that the next passive stage becomes due
        // marginHours after the current game hour.
        double nextPassiveStageOffset = (p.ConfirmedPassiveStage + 1) * hoursPerStage - marginHours;
        // Example: 1 confirmed, hoursPerStage 24, marginHours 1 gives an offset of 47, so the
        // clock starts 47 hours ago and stage 2 falls due at start + 48, one hour from now.
        p.DiscoveredAtHours = currentGameHours - nextPassiveStageOffset;
        _data[playerUid][clueId] = p;

        // Dropping the ritual's last-advancement hour removes the spacing gap, so
        // ProcessPendingAdvancements can confirm the primed stage as soon as it is due.
        ClearRitualCooldown(playerUid, ritualId);
        return true;
    }

    public bool IsRitualOnCooldown(string playerUid, string ritualId, double currentGameHours, double cooldownHours)
    {
        if (!_ritualCooldowns.TryGetValue(playerUid, out var dict))
            return false;
        if (!dict.TryGetValue(ritualId, out var lastHour))
            return false;
        // Strictly less: with the last advancement at hour 10 and a 5-hour cooldown, hour 14.9 is
        // on cooldown and hour 15 is not.
        return currentGameHours - lastHour < cooldownHours;
    }

    public void RecordRitualAdvancement(string playerUid, string ritualId, double currentGameHours)
    {
        if (!_ritualCooldowns.TryGetValue(playerUid, out var dict))
        {
            dict = new Dictionary<string, double>();
            _ritualCooldowns[playerUid] = dict;
        }
        // Overwrites any earlier hour; only the latest advancement per ritual is kept.
        dict[ritualId] = currentGameHours;
    }

    /// <summary>
    /// Confirms due passive stages one at a time, earliest first, respecting the
    /// per-ritual gap between advancements. Ties are broken at random. Returns
    /// the number of stages confirmed.
    /// </summary>
    public int ProcessPendingAdvancements(string playerUid, Func<string, string?> clueIdToRitualId,
                                          Func<string, int> clueIdToMaxPassiveStage, double currentGameHours,
                                          double hoursPerStage, double advancementCooldownHours)
    {
        if (!_data.TryGetValue(playerUid, out var clues)) return 0;
        // A non-positive stage length gives no meaningful stage count below, so no stages are
        // confirmed.
        if (hoursPerStage <= 0.0) return 0;

        int advanced = 0;
        // Caps the work at twenty confirmations per tracked clue per call; each loop pass confirms
        // at most one stage.
        int maxIterations = clues.Count * 20;
        for (int iteration = 0; iteration < maxIterations; iteration++)
        {
            double earliestDue = double.MaxValue;
            var candidates = new List<(string ClueId, string RitualId)>();

            foreach (var (clueId, progress) in clues)
            {
                int max = clueIdToMaxPassiveStage(clueId);
                // Clues with no passive stages are skipped entirely.
                if (max <= 0) continue;
                // Stages the elapsed time allows, capped at the clue's passive maximum; only clues
                // ahead of their confirmed count become candidates.
                int eligible = (int)Math.Floor((currentGameHours - progress.DiscoveredAtHours) / hoursPerStage);
                if (eligible > max) eligible = max;
                if (eligible <= progress.ConfirmedPassiveStage) continue;

                // Hour at which the next unconfirmed stage became due on this clue's clock.
                double dueAt = progress.DiscoveredAtHours + (progress.ConfirmedPassiveStage + 1) * hoursPerStage;
                var ritualId = clueIdToRitualId(clueId);
                // Clues without a ritual cannot be spaced or recorded, so they never advance
                // passively here.
                if (ritualId is null) continue;

                // Keep only the earliest due hour; hours within 0.001 of it count as ties and join
                // the candidate list.
                if (dueAt < earliestDue)
                {
                    earliestDue = dueAt;
                    candidates.Clear();
                    candidates.Add((clueId, ritualId));
                }
                else if (Math.Abs(dueAt - earliestDue) < 0.001)
                {
                    candidates.Add((clueId, ritualId));
                }
            }

            if (candidates.Count == 0) break;

            // A random pick among ties keeps dictionary order from always favouring the same clue.
            var (pickedClueId, pickedRitualId) = candidates.Count == 1
                ? candidates[0]
                : candidates[_rng.Next(candidates.Count)];

            double fireAt = earliestDue;
            // Same-ritual advancements are at least one stage length apart even when the
            // configured cooldown is shorter.
            double gap = Math.Max(advancementCooldownHours, hoursPerStage);
            double lastHour = GetLastAdvancementHour(playerUid, pickedRitualId);
            // GetLastAdvancementHour returns -1 when nothing is recorded, so the gap applies only
            // after a prior advancement; then firing is pushed to lastHour + gap.
            if (lastHour >= 0.0 && lastHour + gap > fireAt)
                fireAt = lastHour + gap;
            // If the earliest candidate cannot fire yet, the whole pass stops; clues due later are
            // not examined on this call.
            if (fireAt > currentGameHours) break;

            var picked = clues[pickedClueId];
            picked.ConfirmedPassiveStage++;
            clues[pickedClueId] = picked;
            // Records the hour the stage fell due (or its pushed time), not the current hour, so
            // catching up after a long absence replays spaced advancements. Example: hoursPerStage
            // 24, gap 24, discovery at 0, now 100: stages fire at 24, 48, 72 and 96, four in one
            // call.
            RecordRitualAdvancement(playerUid, pickedRitualId, fireAt);

            // Rebase every clue of the same ritual so its next stage counts from this advancement.
            foreach (var (clueId, progress) in clues)
            {
                if (clueIdToRitualId(clueId) != pickedRitualId) continue;
                var rebased = progress;
                // Moves each same-ritual clue's clock so its next stage is due one stage length
                // after fireAt; clocks only move forward, never back.
                double rebasedDiscovery = fireAt - rebased.ConfirmedPassiveStage * hoursPerStage;
                if (rebasedDiscovery > rebased.DiscoveredAtHours)
                {
                    rebased.DiscoveredAtHours = rebasedDiscovery;
                    clues[clueId] = rebased;
                }
            }

            advanced++;
        }
        return advanced;
    }

    public void ClearRitualCooldown(string playerUid, string ritualId)
    {
        if (_ritualCooldowns.TryGetValue(playerUid, out var dict))
            dict.Remove(ritualId);
    }

    public double GetLastAdvancementHour(string playerUid, string ritualId)
    {
        if (_ritualCooldowns.TryGetValue(playerUid, out var dict) &&
            dict.TryGetValue(ritualId, out var lastHour))
            return lastHour;
        // -1 marks that no advancement is recorded for this ritual.
        return -1;
    }

    public bool HasPendingPassiveAdvancement(string playerUid, Func<string, int> clueIdToMaxPassiveStage,
                                              double currentGameHours, double hoursPerStage)
    {
        if (!_data.TryGetValue(playerUid, out var clues)) return false;
        if (hoursPerStage <= 0.0) return false;

        // Uses the same eligibility test as ProcessPendingAdvancements but ignores the ritual
        // mapping and spacing, so true does not guarantee a call there will confirm a stage.
        foreach (var (clueId, progress) in clues)
        {
            int max = clueIdToMaxPassiveStage(clueId);
            if (max <= 0) continue;
            int eligible = (int)Math.Floor((currentGameHours - progress.DiscoveredAtHours) / hoursPerStage);
            if (eligible > max) eligible = max;
            if (eligible > progress.ConfirmedPassiveStage) return true;
        }
        return false;
    }

    // ── Persistence ───────────────────────────────────────────────────────

    /// <summary>
    /// Serialize tracker state to a shape ready for ProtoBuf (Dictionary of
    /// player → clueId → [discoveredHours, actionStages, lastSeenStage, confirmedPassiveStage]).
    /// </summary>
    public Dictionary<string, Dictionary<string, double[]>> ToSnapshot()
    {
        var snapshot = new Dictionary<string, Dictionary<string, double[]>>(_data.Count);
        foreach (var (playerUid, clues) in _data)
        {
            var inner = new Dictionary<string, double[]>(clues.Count);
            foreach (var (clueId, progress) in clues)
            {
                // Integer fields are widened to double; this order must match the indexes
                // LoadSnapshot reads.
                inner[clueId] = new[]
                {
                    progress.DiscoveredAtHours,
                    progress.ActionStages,
                    progress.LastSeenStage,
                    progress.ConfirmedPassiveStage
                };
            }
            snapshot[playerUid] = inner;
        }
        return snapshot;
    }

    /// <summary>
    /// Restore tracker state from a snapshot. Replaces whatever is currently
    /// tracked; callers doing a merge should snapshot first, then compose.
    /// </summary>
    public void LoadSnapshot(Dictionary<string, Dictionary<string, double[]>>? snapshot)
    {
        _data.Clear();
        if (snapshot is null) return;
        foreach (var (playerUid, inner) in snapshot)
        {
            // Null entries are skipped rather than failing the whole load.
            if (inner is null) continue;
            var dict = new Dictionary<string, ClueProgress>(inner.Count);
            foreach (var (clueId, triple) in inner)
            {
                if (triple is null) continue;
                // Shorter arrays default missing fields to 0; fractional counts are truncated by
                // the int cast.
                dict[clueId] = new ClueProgress
                {
                    DiscoveredAtHours = triple.Length > 0 ? triple[0] : 0.0,
                    ActionStages = triple.Length > 1 ? (int)triple[1] : 0,
                    LastSeenStage = triple.Length > 2 ? (int)triple[2] : 0,
                    ConfirmedPassiveStage = triple.Length > 3 ? (int)triple[3] : 0
                };
            }
            _data[playerUid] = dict;
        }
    }

    // ── Cooldown persistence ──

    public Dictionary<string, Dictionary<string, double>> CooldownsToSnapshot()
    {
        var snap = new Dictionary<string, Dictionary<string, double>>(_ritualCooldowns.Count);
        foreach (var (uid, rituals) in _ritualCooldowns)
            snap[uid] = new Dictionary<string, double>(rituals);
        return snap;
    }

    public void LoadCooldownSnapshot(Dictionary<string, Dictionary<string, double>>? snapshot)
    {
        // Replaces all cooldowns; a null snapshot leaves none recorded.
        _ritualCooldowns.Clear();
        if (snapshot is null) return;
        foreach (var (uid, rituals) in snapshot)
        {
            if (rituals is null) continue;
            _ritualCooldowns[uid] = new Dictionary<string, double>(rituals);
        }
    }

    public bool HasDiscovered(string playerUid, string clueId) =>
        _data.TryGetValue(playerUid, out var d) && d.ContainsKey(clueId);

    public bool TryGetProgress(string playerUid, string clueId, out ClueProgress progress)
    {
        if (_data.TryGetValue(playerUid, out var d) && d.TryGetValue(clueId, out progress))
            return true;
        // Undiscovered clues yield a zeroed struct alongside false.
        progress = default;
        return false;
    }

    /// <summary>
    /// Returns a new list, so callers may keep it while discoveries change.
    /// </summary>
    public IReadOnlyList<string> GetDiscoveredClueIds(string playerUid) =>
        _data.TryGetValue(playerUid, out var d) ? new List<string>(d.Keys) : Array.Empty<string>();

    /// <summary>
    /// Wipes all clue-trackable state for <paramref name="playerUid"/>. Removes
    /// every discovered clue and resets that player's advancement cooldowns.
    /// No-op if the player has nothing tracked.
    /// </summary>
    public void ResetPlayer(string playerUid)
    {
        _data.Remove(playerUid);
        _ritualCooldowns.Remove(playerUid);
    }

    /// <summary>
    /// Wipes clue-trackable state for every player.
    /// </summary>
    public void ResetAll()
    {
        _data.Clear();
        _ritualCooldowns.Clear();
    }

    /// <summary>
    /// Removes a specific clue discovery.
    /// </summary>
    public void RemoveDiscovery(string playerUid, string clueId)
    {
        // Only the clue record is removed; the ritual's last-advancement hour stays, so spacing
        // still applies to its other clues.
        if (_data.TryGetValue(playerUid, out var d)) d.Remove(clueId);
    }
}
