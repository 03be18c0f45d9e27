using System;
using System.Collections.Generic;
using System.Linq;

namespace RenteVo.Systems
{
    /// <summary>
    /// The client's copy of its clue state, replaced whole by each ClueStateSyncPacket: clues by
    /// ritual (in sort order), the ritual advancement cooldowns and the hint delay.
    /// </summary>
    public class ClientClueStateCache
    {
        private Dictionary<string, List<ClueStateEntry>> _byRitual = new();
        private Dictionary<string, double> _cooldownEnds = new();
        private int _seenCount;

        public event Action StateChanged;
        public float HintRevealDelayHours { get; private set; }
        public IReadOnlyList<string> RitualIds => _byRitual.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
        public int TotalClueCount => _byRitual.Values.Sum(l => l.Count);
        public bool HasAnyClues => TotalClueCount > 0;
        /// <summary>True while clues arrived since the Grimoire was last opened.</summary>
        public bool HasUnseen => TotalClueCount > _seenCount;

        public void ApplySync(ClueStateSyncPacket packet)
        {
            _byRitual = packet.Entries.GroupBy(e => e.RitualId)
                .ToDictionary(g => g.Key, g => g.OrderBy(e => e.SortOrder).ToList());
            _cooldownEnds = packet.RitualCooldowns.ToDictionary(c => c.RitualId, c => c.CooldownEndsAtHours);
            HintRevealDelayHours = packet.HintRevealDelayHours;
            StateChanged?.Invoke();
        }

        public IReadOnlyList<ClueStateEntry> GetCluesForRitual(string ritualId)
            => _byRitual.TryGetValue(ritualId, out var list) ? list : new List<ClueStateEntry>();

        public ClueStateEntry GetClue(string clueId)
            => clueId == null ? null : _byRitual.Values.SelectMany(l => l).FirstOrDefault(e => e.ClueId == clueId);

        /// <summary>The ritual's name as a lang key "rentevo:ritual-{id}", falling back to the id.</summary>
        public string GetRitualDisplayName(string ritualId)
            => Vintagestory.API.Config.Lang.Get("rentevo:ritual-" + ritualId) is string s && s != "rentevo:ritual-" + ritualId ? s : ritualId;

        public double GetRitualCooldownEndHours(string ritualId)
            => _cooldownEnds.TryGetValue(ritualId, out double end) ? end : 0;

        public bool IsRitualOnAdvancementCooldown(string ritualId, double nowHours)
            => GetRitualCooldownEndHours(ritualId) > nowHours;

        public void MarkSeen() => _seenCount = TotalClueCount;
    }
}
