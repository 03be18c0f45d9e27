/*
 * Holds the last idol state packet from the server and answers lookups against it. ApplySync swaps
 * the whole packet in and raises StateChanged so that listeners, such as the Grimoire icon,
 * re-read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenteVo.Idol
{
    /// <summary>
    /// The client's copy of its idol state, replaced whole by each IdolStateSyncPacket: per template
    /// whether the pattern is known, the mastery tier and pop-off counts; fixture mastery; popped
    /// multiblocks.
    /// </summary>
    public class ClientIdolStateCache
    {
        private IdolStateSyncPacket _state = new IdolStateSyncPacket();
        private int _seenKnownCount;

        public event Action StateChanged;
        public IReadOnlyList<IdolStateEntry> Entries => _state.Entries;
        public bool HasAnyKnownPatterns => _state.Entries.Any(e => e.PatternKnown);
        public bool HasAnyFixtureMasteryProgress => _state.ShipwrightFixtureMastery.Any(e => e.Count > 0);

        public void ApplySync(IdolStateSyncPacket packet)
        {
            // A null packet resets to an empty state instead of leaving the old one in place.
            _state = packet ?? new IdolStateSyncPacket();
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Template ids match case-insensitively, and with duplicate entries the first one wins.
        /// </summary>
        private IdolStateEntry Get(string templateId)
            => _state.Entries.FirstOrDefault(e => string.Equals(e.TemplateId, templateId, StringComparison.OrdinalIgnoreCase));

        public bool KnowsPattern(string templateId) => Get(templateId)?.PatternKnown == true;

        /// <summary>
        /// A missing entry and an empty tier string both read as novice.
        /// </summary>
        public string GetMasteryTier(string templateId)
            => Get(templateId)?.MasteryTier is string t && t != "" ? t : RenteVo.Util.IdolTiers.NOVICE;

        /// <summary>
        /// True when the four per-tier counts sum above zero; an unknown template gives false.
        /// </summary>
        public bool HasAnyPopOff(string templateId)
            => Get(templateId) is IdolStateEntry e && e.NoviceCount + e.PracticedCount + e.SkilledCount + e.MasterCount > 0;

        public bool HasPoppedMultiblock(string multiblockId)
            => _state.PoppedMultiblockIds.Contains(multiblockId, StringComparer.OrdinalIgnoreCase);

        public void MarkSeen() => _seenKnownCount = _state.Entries.Count(e => e.PatternKnown);
    }
}
