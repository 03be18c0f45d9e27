using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Util
{
    /// <summary>
    /// Pure state holder for fluid-displacement diffs. Owns
    /// <c>_applied</c>: pos -&gt; original fluid block ID at every
    /// currently-displaced position. The caller drives this tracker via
    /// <see cref="ComputeDelta"/> and commits with
    /// <see cref="CommitEntrants"/> / <see cref="CommitExits"/>; teardown
    /// and persistence go through <see cref="ClearAndProduceRestoreDelta"/>,
    /// <see cref="SaveState"/> and <see cref="LoadState"/>.
    ///
    /// Reads only via <see cref="IBlockAccessor.GetBlock(BlockPos,int)"/>
    /// at the fluid layer — no world mutations.
    ///
    /// Silent per call. Two counters record anomalies:
    ///   - <c>MissingExitWarnCount</c> — an exit whose entry was already gone.
    ///   - <c>DuplicateEntrantWarnCount</c> — an entrant whose position was
    ///     already applied. First-occurrence wins; the second is dropped + counted.
    /// </summary>
    public sealed class WorldFluidDisplacementTracker
    {
        // Pos → original fluid block ID.
        private readonly Dictionary<BlockPos, int> _applied;

        /// <summary>Read-only view of the applied state, consumed by the save path and tests.</summary>
        public IReadOnlyDictionary<BlockPos, int> AppliedSet => _applied;

        /// <summary>
        /// Count of exits whose <c>Remove(pos)</c> found no entry.
        /// 0 in normal operation.
        /// </summary>
        public int MissingExitWarnCount { get; private set; }

        /// <summary>
        /// Count of entrants in <see cref="CommitEntrants"/> whose position
        /// was already applied. First occurrence wins.
        /// </summary>
        public int DuplicateEntrantWarnCount { get; private set; }

        /// <summary>
        /// Constructs an empty tracker. Pre-sized dictionary capacity is an
        /// optional optimization for callers that already know the expected
        /// displacement footprint.
        /// </summary>
        public WorldFluidDisplacementTracker(int initialCapacity = 512)
        {
            // Capacity only sizes the initial buckets; the dictionary still grows past it, so a
            // footprint larger than 512 positions costs a resize, not lost entries.
            _applied = new Dictionary<BlockPos, int>(initialCapacity);
        }

        /// <summary>
        /// Compute entrants + exits delta. Reads only — caller commits
        /// after applying the block mutations.
        ///
        /// Both lists are caller-owned and may be reused across ticks to
        /// avoid per-tick allocations. The caller clears them before
        /// passing in; this method only ADDS.
        ///
        /// Entrants: positions in <paramref name="desiredDisplaced"/> not
        /// yet in <c>_applied</c>. The fluid block ID at each position is
        /// read via <paramref name="reads"/> at the fluid layer. Caller
        /// mutates the world and then calls <see cref="CommitEntrants"/>.
        ///
        /// Exits: positions in <c>_applied</c> not in
        /// <paramref name="desiredDisplaced"/>. The stored value is the
        /// fluid ID to restore. The caller restores from the exits list,
        /// then commits exits via <see cref="CommitExits"/>.
        /// </summary>
        public void ComputeDelta(
            IReadOnlySet<BlockPos> desiredDisplaced,
            IBlockAccessor reads,
            List<DisplacementEntry> entrants,
            List<DisplacementEntry> exits)
        {
            // All four arguments are checked before either list is touched, so a null argument
            // leaves the caller's lists unchanged.
            if (desiredDisplaced == null) throw new ArgumentNullException(nameof(desiredDisplaced));
            if (reads == null) throw new ArgumentNullException(nameof(reads));
            if (entrants == null) throw new ArgumentNullException(nameof(entrants));
            if (exits == null) throw new ArgumentNullException(nameof(exits));

            // Entrants: desired - applied. Capture the original fluid ID
            // at each new position.
            foreach (BlockPos p in desiredDisplaced)
            {
                // Lookup is by BlockPos value, so each position is captured once, when it first
                // becomes displaced; later ticks never re-read it, which keeps the original fluid
                // even after the hull block has overwritten it.
                if (!_applied.ContainsKey(p))
                {
                    // The read happens before the caller writes the hull block, so this is the
                    // pre-displacement fluid; reading after the write would capture the hull's own
                    // fluid-layer state instead.
                    int origId = reads.GetBlock(p, BlockLayersAccess.Fluid).BlockId;
                    entrants.Add(new DisplacementEntry(p, origId));
                }
            }

            // Exits: applied - desired. The applied value is the fluid ID
            // to restore at the entry.
            foreach (KeyValuePair<BlockPos, int> e in _applied)
            {
                // Contains here must match BlockPos by value; a set that compares by reference
                // would report every applied position as an exit on every tick.
                if (!desiredDisplaced.Contains(e.Key))
                {
                    // The stored ID is handed back unchanged, so an exit restores exactly what was
                    // captured when the position entered, even if the surrounding water changed
                    // meanwhile.
                    exits.Add(new DisplacementEntry(e.Key, e.Value));
                }
            }
        }

        /// <summary>
        /// Commit entrants after the caller has written the displacing
        /// blocks. First-occurrence-wins duplicate handling; duplicates
        /// are counted in <see cref="DuplicateEntrantWarnCount"/>.
        /// </summary>
        public void CommitEntrants(IReadOnlyList<DisplacementEntry> entrants)
        {
            if (entrants == null) throw new ArgumentNullException(nameof(entrants));
            int n = entrants.Count;
            for (int i = 0; i < n; i++)
            {
                DisplacementEntry e = entrants[i];
                // Copy the key so a caller mutating its BlockPos later
                // can't corrupt the dictionary.
                BlockPos key = e.Pos.Copy();
                // TryAdd keeps the first original ID; a second entrant for the same position would
                // otherwise overwrite it with whatever fluid it read, possibly the hull's.
                if (!_applied.TryAdd(key, e.OriginalFluidId))
                {
                    DuplicateEntrantWarnCount++;
                }
            }
        }

        /// <summary>Commit exits after the caller has restored the original
        /// fluid blocks. MissingExitWarnCount increments if the
        /// entry is already gone.</summary>
        public void CommitExits(IReadOnlyList<DisplacementEntry> exits)
        {
            if (exits == null) throw new ArgumentNullException(nameof(exits));
            int n = exits.Count;
            for (int i = 0; i < n; i++)
            {
                DisplacementEntry e = exits[i];
                // Remove uses value equality, so the exit's own BlockPos need not be the stored
                // key instance; a position that is already gone only bumps the counter and never
                // throws.
                if (!_applied.Remove(e.Pos))
                {
                    MissingExitWarnCount++;
                }
            }
        }

        /// <summary>
        /// Clears <c>_applied</c> and returns a snapshot of its
        /// pre-clear contents, so the caller can write back the original
        /// fluid blocks at every displaced position on teardown.
        ///
        /// Returns a fresh <see cref="List{T}"/> so the caller can iterate
        /// without aliasing the cleared dict.
        /// </summary>
        public IReadOnlyList<DisplacementEntry> ClearAndProduceRestoreDelta()
        {
            // The snapshot is filled before Clear, so the caller gets every displaced position
            // exactly once; on an empty tracker it returns an empty list.
            var snapshot = new List<DisplacementEntry>(_applied.Count);
            foreach (KeyValuePair<BlockPos, int> kv in _applied)
            {
                snapshot.Add(new DisplacementEntry(kv.Key, kv.Value));
            }
            _applied.Clear();
            return snapshot;
        }

        /// <summary>
        /// Snapshot the live applied-state into a <see cref="DisplacementSaveState"/>
        /// as parallel lists of positions and fluid IDs. <see cref="LoadState"/>
        /// rebuilds the dictionary from them.
        /// </summary>
        public DisplacementSaveState SaveState()
        {
            var positions = new List<BlockPos>(_applied.Count);
            var fluidIds = new List<int>(_applied.Count);
            foreach (KeyValuePair<BlockPos, int> kv in _applied)
            {
                // Keys are copied so the save state holds positions that later changes to the live
                // keys cannot reach.
                positions.Add(kv.Key.Copy());
                fluidIds.Add(kv.Value);
            }
            return new DisplacementSaveState(positions, fluidIds);
        }

        /// <summary>
        /// Repopulates _applied from a previously-serialized snapshot.
        /// Clears before populating so a second LoadState call doesn't
        /// accumulate stale entries. A snapshot with mismatched
        /// parallel-list lengths throws rather than silently truncating.
        /// </summary>
        public void LoadState(DisplacementSaveState state)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            // Clearing happens before the length check, so a mismatched snapshot still leaves the
            // tracker empty rather than holding its old contents.
            _applied.Clear();
            IReadOnlyList<BlockPos> positions = state.Positions;
            IReadOnlyList<int> fluidIds = state.OriginalFluidIds;
            int n = positions.Count;
            if (n != fluidIds.Count)
            {
                throw new InvalidOperationException(
                    $"DisplacementSaveState parallel-list length mismatch: " +
                    $"positions={n}, fluidIds={fluidIds.Count}. " +
                    "The snapshot was probably built outside SaveState's contract.");
            }
            // The indexer overwrites, so a position repeated in the snapshot keeps its last fluid
            // ID and does not count as a duplicate.
            for (int i = 0; i < n; i++)
            {
                // Copy positions again in case caller mutates the
                // snapshot's underlying list post-load (defensive
                // symmetry with CommitEntrants).
                _applied[positions[i].Copy()] = fluidIds[i];
            }
        }

        /// <summary>Resets the warn counters. Useful between
        /// test runs or when forcing a fresh warn cycle for diag.</summary>
        public void ResetWarnCounters()
        {
            // Only the counters reset; applied positions are left untouched.
            MissingExitWarnCount = 0;
            DuplicateEntrantWarnCount = 0;
        }
    }

    /// <summary>
    /// (Pos, OriginalFluidId) pair for an entrant or exit. For an entrant
    /// the ID is the fluid captured before displacement; for an exit it is
    /// the fluid to restore at this position.
    /// </summary>
    public readonly struct DisplacementEntry
    {
        public readonly BlockPos Pos;
        public readonly int OriginalFluidId;

        /// <summary>
        /// Pos is stored by reference, not copied; CommitEntrants copies it when it becomes a key.
        /// </summary>
        public DisplacementEntry(BlockPos pos, int originalFluidId)
        {
            Pos = pos;
            OriginalFluidId = originalFluidId;
        }
    }

    /// <summary>
    /// Persist-shape for the tracker's <c>_applied</c> dictionary as
    /// parallel lists of positions and original fluid IDs.
    /// </summary>
    public sealed class DisplacementSaveState
    {
        public IReadOnlyList<BlockPos> Positions { get; }
        public IReadOnlyList<int> OriginalFluidIds { get; }

        public DisplacementSaveState(
            IReadOnlyList<BlockPos> positions,
            IReadOnlyList<int> originalFluidIds)
        {
            if (positions == null) throw new ArgumentNullException(nameof(positions));
            if (originalFluidIds == null) throw new ArgumentNullException(nameof(originalFluidIds));
            // This check rejects mismatched lists at construction, so LoadState's own check only
            // matters if the lists change length afterwards.
            if (positions.Count != originalFluidIds.Count)
            {
                throw new ArgumentException(
                    $"DisplacementSaveState parallel-list length mismatch: " +
                    $"positions={positions.Count}, originalFluidIds={originalFluidIds.Count}.",
                    nameof(originalFluidIds));
            }
            Positions = positions;
            OriginalFluidIds = originalFluidIds;
        }

        /// <summary>Empty snapshot. LoadState with Empty clears the tracker.</summary>
        public static DisplacementSaveState Empty { get; } = new DisplacementSaveState(
            Array.Empty<BlockPos>(),
            Array.Empty<int>());
    }
}
