using System;
using System.Collections.Generic;

namespace RenteVo.Systems
{
    /// <summary>
    /// Per-player set of clue IDs the player has already received or observed.
    /// <see cref="PickUnseen"/> filters a candidate grant pool against the player's
    /// history so the player always gets a fresh scroll until the pool is exhausted,
    /// after which it returns null.
    ///
    /// This is purely the "don't give me what I already have" layer. Persistence goes
    /// through <see cref="ToSnapshot"/> and <see cref="LoadSnapshot"/>.
    /// </summary>
    public class ScrollUniquenessTracker
    {
        // playerUid -> set of ClueIds that player has previously been granted or observed.
        private readonly Dictionary<string, HashSet<string>> _seen
            = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// Returns a random ClueId from <paramref name="pool"/> the player has not yet
        /// seen, or null if the pool is empty or every candidate has already been seen.
        /// <paramref name="rng"/> picks among the unseen candidates so the player does not
        /// always cycle through the pool in declared order.
        /// </summary>
        public string? PickUnseen(Random rng, string playerUid, IReadOnlyList<string> pool)
        {
            // A null pool throws here; an empty pool returns null without creating an entry for
            // the player.
            if (pool.Count == 0) return null;

            // Creates an entry for an unknown player, so SeenCount is 0 and ToSnapshot includes
            // that player even with no grant.
            HashSet<string> seen = GetOrCreate(playerUid);

            // Filter out seen ids, then pick one of the remaining candidates at random.
            var candidates = new List<string>(pool.Count);
            foreach (var id in pool)
            {
                if (!seen.Contains(id)) candidates.Add(id);
            }
            if (candidates.Count == 0) return null;

            // Picks uniformly among the unseen candidates. A pool that lists an id twice gives
            // that id twice the chance.
            return candidates[rng.Next(candidates.Count)];
        }

        /// <summary>Records that <paramref name="scrollId"/> has been granted to or
        /// observed by <paramref name="playerUid"/>. Idempotent. Callers must persist
        /// the change themselves.</summary>
        public void MarkSeen(string playerUid, string scrollId)
        {
            GetOrCreate(playerUid).Add(scrollId);
        }

        /// <summary>Drops <paramref name="scrollId"/> from the player's seen set, if
        /// present, so a later grant can pick it again.</summary>
        public void MarkUnseen(string playerUid, string scrollId)
        {
            // An unknown player is a no-op; no empty set is created.
            if (_seen.TryGetValue(playerUid, out var set)) set.Remove(scrollId);
        }

        /// <summary>True if this player has received or observed the given scroll.</summary>
        public bool HasSeen(string playerUid, string scrollId)
        {
            return _seen.TryGetValue(playerUid, out var set) && set.Contains(scrollId);
        }

        /// <summary>Number of distinct scrolls this player has already received or
        /// observed; 0 for an unknown player.</summary>
        public int SeenCount(string playerUid)
        {
            return _seen.TryGetValue(playerUid, out var set) ? set.Count : 0;
        }

        /// <summary>Clears a single player's history.</summary>
        public void ResetPlayer(string playerUid)
        {
            _seen.Remove(playerUid);
        }

        /// <summary>Clears all players' history.</summary>
        public void ResetAll()
        {
            _seen.Clear();
        }

        // ------------------------------------------------------------------
        // Persistence helpers
        // ------------------------------------------------------------------

        /// <summary>Snapshot the tracker into a plain dictionary of player UID to a list
        /// of clue ids, suitable for serialization. Cheap copy.</summary>
        public Dictionary<string, List<string>> ToSnapshot()
        {
            var snapshot = new Dictionary<string, List<string>>(_seen.Count);
            foreach (var (uid, set) in _seen)
            {
                // Each set is copied into a new list, so later changes to the tracker do not alter
                // a snapshot already taken.
                snapshot[uid] = new List<string>(set);
            }
            return snapshot;
        }

        /// <summary>Restores the tracker from a previously-snapshotted dictionary.
        /// Drops any prior in-memory state.</summary>
        public void LoadSnapshot(Dictionary<string, List<string>> snapshot)
        {
            // Clears before loading, so a player missing from the snapshot loses any in-memory
            // history.
            _seen.Clear();
            foreach (var (uid, ids) in snapshot)
            {
                // Duplicate ids in a saved list collapse into one entry in the set.
                _seen[uid] = new HashSet<string>(ids);
            }
        }

        private HashSet<string> GetOrCreate(string playerUid)
        {
            if (!_seen.TryGetValue(playerUid, out var set))
            {
                set = new HashSet<string>();
                _seen[playerUid] = set;
            }
            return set;
        }
    }
}
