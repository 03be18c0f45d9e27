using System.Collections.Generic;
using System.Linq;

namespace RenteVo.Systems
{
    /// <summary>
    /// Read/write registry for loaded <see cref="ScrollClueDefinition"/> instances,
    /// with lookups by id, ritual and drop tag.
    /// </summary>
    public class ScrollClueRegistry
    {
        /// <summary>
        /// Register replaces an existing entry, so a later definition with the same ClueId
        /// overwrites the earlier one.
        /// </summary>
        private readonly Dictionary<string, ScrollClueDefinition> _byId
            = new Dictionary<string, ScrollClueDefinition>();

        // Lazy indices, invalidated by Register/Clear. Index construction is deferred
        // until the first GetByRitual() / GetByDropTag() call after a change, so a bulk
        // load does not rebuild them once per Register. Get() does not need an index and
        // stays a direct dict lookup.
        private Dictionary<string, List<ScrollClueDefinition>> _byRitual;
        private Dictionary<string, List<ScrollClueDefinition>> _byDropTag;

        /// <summary>
        /// Adds or replaces a scroll definition (upsert by ClueId).
        /// </summary>
        public void Register(ScrollClueDefinition def)
        {
            _byId[def.ClueId] = def;
            // Both indices are dropped on every upsert, even when the ritual and tags did not
            // change.
            InvalidateIndices();
        }

        public void Clear()
        {
            _byId.Clear();
            InvalidateIndices();
        }

        /// <summary>Total loaded scrolls across all rituals.</summary>
        public int Count => _byId.Count;

        /// <summary>
        /// Every defined scroll, in arbitrary order.
        /// </summary>
        public IEnumerable<ScrollClueDefinition> AllDefinitions => _byId.Values;

        /// <summary>
        /// Distinct <see cref="ScrollClueDefinition.RitualId"/> values across every loaded
        /// clue, in the registry's enumeration order.
        /// </summary>
        public IReadOnlyList<string> AllRitualIds
        {
            get
            {
                HashSet<string> seen = new HashSet<string>();
                List<string> ids = new List<string>();
                foreach (var clue in _byId.Values)
                {
                    if (seen.Add(clue.RitualId)) ids.Add(clue.RitualId);
                }
                // A new list is built on every read; cache it if used in a loop.
                return ids;
            }
        }

        public ScrollClueDefinition Get(string clueId)
        {
            _byId.TryGetValue(clueId, out var def);
            // Returns null for an unknown id. A null clueId makes TryGetValue throw.
            return def;
        }

        public IReadOnlyList<ScrollClueDefinition> GetByRitual(string ritualId)
        {
            EnsureRitualIndex();
            // The list returned is the index's own bucket, not a copy, and it stays valid until
            // the next Register or Clear.
            return _byRitual.TryGetValue(ritualId, out var list) ? list : System.Array.Empty<ScrollClueDefinition>();
        }

        public IReadOnlyList<ScrollClueDefinition> GetByDropTag(string tag)
        {
            EnsureDropTagIndex();
            // Unknown tags return a shared empty array, never null, so callers can iterate without
            // checking.
            return _byDropTag.TryGetValue(tag, out var list) ? list : System.Array.Empty<ScrollClueDefinition>();
        }

        /// <summary>
        /// Returns the clue ids of <paramref name="ritualId"/>, in ascending
        /// <see cref="ScrollClueDefinition.SortOrder"/> order, as a new list.
        /// </summary>
        public IReadOnlyList<string> GetClueIdPoolForRitual(string ritualId)
            => GetByRitual(ritualId).Select(c => c.ClueId).ToList();

        public IReadOnlyList<string> GetClueIdPoolForDropTag(string tag)
            => GetByDropTag(tag).Select(c => c.ClueId).ToList();

        // ------------------------------------------------------------------
        // Lazy indices
        // ------------------------------------------------------------------

        private void InvalidateIndices()
        {
            _byRitual = null;
            _byDropTag = null;
        }

        private void EnsureRitualIndex()
        {
            if (_byRitual != null) return;
            _byRitual = new Dictionary<string, List<ScrollClueDefinition>>();
            foreach (var d in _byId.Values)
            {
                if (!_byRitual.TryGetValue(d.RitualId, out var list))
                {
                    list = new List<ScrollClueDefinition>();
                    _byRitual[d.RitualId] = list;
                }
                list.Add(d);
            }
            // Sort each ritual's bucket by SortOrder so GetByRitual(ritualId) does not
            // depend on _byId dictionary iteration order. List.Sort is not stable, so
            // entries with equal SortOrder have no guaranteed relative order.
            foreach (var bucket in _byRitual.Values)
            {
                bucket.Sort((a, b) => a.SortOrder.CompareTo(b.SortOrder));
            }
        }

        private void EnsureDropTagIndex()
        {
            if (_byDropTag != null) return;
            _byDropTag = new Dictionary<string, List<ScrollClueDefinition>>();
            foreach (var d in _byId.Values)
            {
                // A definition listing the same tag twice appears twice in that tag's bucket.
                foreach (var tag in d.DropTags)
                {
                    if (!_byDropTag.TryGetValue(tag, out var list))
                    {
                        list = new List<ScrollClueDefinition>();
                        _byDropTag[tag] = list;
                    }
                    list.Add(d);
                }
            }
        }
    }
}
