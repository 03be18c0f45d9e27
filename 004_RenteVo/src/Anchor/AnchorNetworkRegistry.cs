using System;
using System.Collections.Generic;
using ProtoBuf;
using Vintagestory.API.Server;

namespace RenteVo.Anchor
{
    /// <summary>
    /// In-memory index of every Anchor Stone ever placed: the permanent
    /// (signature → location/owner) mapping, each owner's placed count, their peak-since-clean
    /// high-water mark, and the cached network geometry (center, radius, minimum tier).
    /// </summary>
    /// <remarks>
    /// Records are never deleted. <see cref="TryMarkDestroyedAt"/> only flips a record's
    /// <see cref="AnchorRecord.Destroyed"/> flag, so no held signature ever enters reuse.
    /// </remarks>
    public sealed class AnchorNetworkRegistry : IAnchorNetworkView
    {
        public const string SaveKey = "rentevo:anchorregistry";

        public const int SchemaVersion = 1;

        /// <summary>
        /// Primary index, keyed ordinally. Destroyed records stay here, so a signature is never
        /// removed once registered.
        /// </summary>
        private readonly Dictionary<string, AnchorRecord> _bySignature = new Dictionary<string, AnchorRecord>(StringComparer.Ordinal);
        /// <summary>
        /// Holds only live records: destruction removes the entry and a move re-keys it. A position
        /// lookup therefore never finds a destroyed anchor.
        /// </summary>
        private readonly Dictionary<long, string> _signatureByPos = new Dictionary<long, string>();
        /// <summary>
        /// An owner with zero live anchors has no entry here, because BumpLive removes it rather
        /// than storing 0.
        /// </summary>
        private readonly Dictionary<string, int> _liveCountByOwner = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _peakByOwner = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, AnchorNetworkGeometry> _geometryCache = new Dictionary<string, AnchorNetworkGeometry>(StringComparer.Ordinal);

        /// <summary>
        /// Records a placement, creating or reactivating the signature's permanent record. Returns
        /// the record and an outcome; never deletes.
        /// </summary>
        public PlacementOutcome RegisterPlacement(string signature, int x, int y, int z, string ownerUid, string hotspotKey, int tier, double createdDay, out AnchorRecord record)
        {
            if (string.IsNullOrEmpty(signature))
                throw new ArgumentException("empty signature", nameof(signature));
            // A null owner becomes "". BumpLive and InvalidateGeometry ignore empty owners, so
            // ownerless anchors never count toward any live total or peak.
            ownerUid ??= "";
            hotspotKey ??= "";

            if (_bySignature.TryGetValue(signature, out AnchorRecord existing))
            {
                record = existing;

                if (!existing.Destroyed)
                {
                    // A live record at the same position is a rehydration. At a new position it is a
                    // move: the old position's entry in the position→signature index is dropped.
                    if (existing.X == x && existing.Y == y && existing.Z == z)
                        return PlacementOutcome.Rehydrated;

                    // A move keeps the record live. The live count and peak are not bumped and no
                    // placed event is raised; only the position index and geometry change.
                    _signatureByPos.Remove(existing.PosKey);
                    existing.X = x;
                    existing.Y = y;
                    existing.Z = z;
                    // The existing hotspot is kept when the caller passes none. Tier is left as
                    // stored on this path.
                    if (hotspotKey.Length > 0) existing.HotspotKey = hotspotKey;
                    _signatureByPos[existing.PosKey] = signature;
                    InvalidateGeometry(existing.OwnerUid);
                    return PlacementOutcome.MovedDivergence;
                }

                // Reactivation keeps the record's original OwnerUid and CreatedDay. The ownerUid
                // and createdDay arguments apply only to brand-new records.
                existing.Destroyed = false;
                existing.X = x;
                existing.Y = y;
                existing.Z = z;
                existing.HotspotKey = hotspotKey;
                existing.Tier = tier;
                // If another live record already maps to this position, its index entry is
                // overwritten by this signature.
                _signatureByPos[existing.PosKey] = signature;
                BumpLive(existing.OwnerUid, +1);
                InvalidateGeometry(existing.OwnerUid);
                AnchorEvents.RaisePlaced(existing);
                return PlacementOutcome.Reactivated;
            }

            record = new AnchorRecord
            {
                Signature = signature,
                X = x,
                Y = y,
                Z = z,
                OwnerUid = ownerUid,
                HotspotKey = hotspotKey,
                Tier = tier,
                CreatedDay = createdDay,
                Destroyed = false,
            };
            _bySignature[signature] = record;
            _signatureByPos[record.PosKey] = signature;
            BumpLive(ownerUid, +1);
            InvalidateGeometry(ownerUid);
            AnchorEvents.RaisePlaced(record);
            return PlacementOutcome.New;
        }

        /// <summary>
        /// Marks the live anchor record at a position destroyed (record retained). Returns false if
        /// the position holds no live anchor.
        /// </summary>
        public bool TryMarkDestroyedAt(int x, int y, int z, bool ruined, out AnchorRecord record)
        {
            record = null;
            var pos = AnchorRecord.PackPos(x, y, z);
            if (!_signatureByPos.TryGetValue(pos, out var signature)) return false;
            // The position index and the signature map should agree. This keeps a stray position
            // entry from throwing.
            if (!_bySignature.TryGetValue(signature, out var rec)) return false;
            // A record that is already destroyed reports false, so a second destroy never
            // decrements the live count twice.
            if (rec.Destroyed) return false;

            rec.Destroyed = true;
            _signatureByPos.Remove(pos);
            BumpLive(rec.OwnerUid, -1);
            InvalidateGeometry(rec.OwnerUid);
            record = rec;
            // Both paths retire the record the same way; only the event raised differs.
            if (ruined) AnchorEvents.RaiseDestroyed(rec);
            else AnchorEvents.RaiseRemoved(rec);
            return true;
        }

        /// <summary>
        /// Replaces a record's structural tier (a completed upgrade). Invalidates the cached network
        /// geometry for the owner. Returns true if the record existed and was updated.
        /// </summary>
        public bool TryUpdateTier(string signature, int tier)
        {
            if (string.IsNullOrEmpty(signature)) return false;
            if (!_bySignature.TryGetValue(signature, out var record)) return false;
            // An unchanged tier returns false without invalidating geometry, so callers can treat
            // true as "something changed".
            if (record.Destroyed || record.Tier == tier) return false;
            record.Tier = tier;
            InvalidateGeometry(record.OwnerUid);
            return true;
        }

        /// <summary>Looks up a record by world position.</summary>
        public bool TryGetAt(int x, int y, int z, out AnchorRecord record)
        {
            record = null;
            var pos = AnchorRecord.PackPos(x, y, z);
            // Only live records are in the position index, so this never returns a destroyed
            // record.
            return _signatureByPos.TryGetValue(pos, out var sig) && _bySignature.TryGetValue(sig, out record);
        }

        /// <summary>
        /// Collapses the peak-since-clean baseline to the owner's current live count.
        /// </summary>
        public void ResetPeakSinceClean(string ownerUid)
        {
            if (string.IsNullOrEmpty(ownerUid)) return;
            int count = CountPlaced(ownerUid);
            // With no live anchors the baseline entry is dropped, and PeakSinceClean reads 0.
            if (count > 0) _peakByOwner[ownerUid] = count;
            else _peakByOwner.Remove(ownerUid);
        }

        /// <summary>Looks up a record by signature.</summary>
        public bool TryGet(string signature, out AnchorRecord record)
        {
            record = null;
            return !string.IsNullOrEmpty(signature) && _bySignature.TryGetValue(signature, out record);
        }

        /// <summary>All records owned by an owner, optionally including destroyed ones.</summary>
        public IReadOnlyList<AnchorRecord> GetOwnedBy(string ownerUid, bool includeDestroyed = false)
        {
            var list = new List<AnchorRecord>();
            if (string.IsNullOrEmpty(ownerUid)) return list;
            foreach (var rec in _bySignature.Values)
            {
                if (!string.Equals(rec.OwnerUid, ownerUid, StringComparison.Ordinal)) continue;
                if (rec.Destroyed && !includeDestroyed) continue;
                list.Add(rec);
            }
            return list;
        }

        /// <summary>Current live placed count for an owner.</summary>
        public int CountPlaced(string ownerUid)
        {
            if (string.IsNullOrEmpty(ownerUid)) return 0;
            return _liveCountByOwner.TryGetValue(ownerUid, out var c) ? c : 0;
        }

        /// <summary>Peak attained since the last clean for an owner.</summary>
        public int PeakSinceClean(string ownerUid)
        {
            if (string.IsNullOrEmpty(ownerUid)) return 0;
            return _peakByOwner.TryGetValue(ownerUid, out var c) ? c : 0;
        }

        /// <summary>
        /// Cached network geometry (MEC center + minimum-tier fold) for an owner's live records, or
        /// null when the owner has no live records. Rebuilt lazily whenever the cache was invalidated
        /// by a placement/ removal/ tier change.
        /// </summary>
        public AnchorNetworkGeometry GetNetworkGeometry(string ownerUid)
        {
            if (string.IsNullOrEmpty(ownerUid)) return null;
            // A null geometry is cached too. An owner with no live records keeps returning null
            // without rescanning until the next invalidation.
            if (_geometryCache.TryGetValue(ownerUid, out var cached)) return cached;

            AnchorNetworkGeometry geom = null;
            var live = GetOwnedBy(ownerUid);
            if (live.Count > 0)
            {
                var points = new List<(double, double)>(live.Count);
                // Minimum over live records only. For tiers 3, 1 and 2, MinTier is 1.
                int minTier = int.MaxValue;
                foreach (var r in live)
                {
                    // The circle is planar over X and Z. Height (Y) never affects center or
                    // radius.
                    points.Add((r.X, r.Z));
                    if (r.Tier < minTier) minTier = r.Tier;
                }
                var c = NetworkGeometry.ComputeMec(points);
                geom = new AnchorNetworkGeometry
                {
                    CenterX = c.Cx,
                    CenterZ = c.Cz,
                    Radius = c.R,
                    MinTier = minTier,
                    LiveCount = live.Count,
                };
            }

            _geometryCache[ownerUid] = geom;
            return geom;
        }

        /// <summary>Enumerates every record (for diagnostics / save).</summary>
        public IEnumerable<AnchorRecord> AllRecords() => _bySignature.Values;

        public AnchorRegistrySnapshot ToSnapshot()
        {
            var snap = new AnchorRegistrySnapshot();
            // Records are ordered by signature so the same registry always serializes to the same
            // record order.
            foreach (var rec in System.Linq.Enumerable.OrderBy(_bySignature.Values, r => r.Signature, StringComparer.Ordinal))
            {
                snap.Records.Add(new AnchorRecordSnapshot
                {
                    Signature = rec.Signature,
                    X = rec.X,
                    Y = rec.Y,
                    Z = rec.Z,
                    OwnerUid = rec.OwnerUid,
                    HotspotKey = rec.HotspotKey,
                    Tier = rec.Tier,
                    CreatedDay = rec.CreatedDay,
                    Destroyed = rec.Destroyed,
                });
            }
            // PeakOwners and PeakValues are parallel lists: index i of one pairs with index i of
            // the other.
            foreach (var kv in _peakByOwner)
            {
                snap.PeakOwners.Add(kv.Key);
                snap.PeakValues.Add(kv.Value);
            }
            return snap;
        }

        public void LoadSnapshot(AnchorRegistrySnapshot snapshot)
        {
            // Everything is cleared before the null check, so loading a null snapshot leaves an
            // empty registry.
            _bySignature.Clear();
            _signatureByPos.Clear();
            _liveCountByOwner.Clear();
            _peakByOwner.Clear();
            _geometryCache.Clear();

            if (snapshot == null) return;

            foreach (var s in snapshot.Records ?? new List<AnchorRecordSnapshot>())
            {
                if (s == null || string.IsNullOrEmpty(s.Signature)) continue;
                var rec = new AnchorRecord
                {
                    Signature = s.Signature,
                    X = s.X,
                    Y = s.Y,
                    Z = s.Z,
                    OwnerUid = s.OwnerUid ?? "",
                    HotspotKey = s.HotspotKey ?? "",
                    Tier = s.Tier,
                    CreatedDay = s.CreatedDay,
                    Destroyed = s.Destroyed,
                };
                // When signatures repeat, the later entry replaces the earlier record in the map.
                _bySignature[rec.Signature] = rec;
                if (!rec.Destroyed)
                {
                    // Live counts are rebuilt from the records themselves, not persisted.
                    // Destroyed records get no position entry.
                    _signatureByPos[rec.PosKey] = rec.Signature;
                    BumpLive(rec.OwnerUid, +1);
                }
            }

            // If the two parallel lists differ in length, pairs past the shorter list are ignored.
            int peakCount = Math.Min(snapshot.PeakOwners?.Count ?? 0, snapshot.PeakValues?.Count ?? 0);
            for (int i = 0; i < peakCount; i++)
            {
                var owner = snapshot.PeakOwners[i];
                if (string.IsNullOrEmpty(owner)) continue;
                int persisted = snapshot.PeakValues[i];
                // Never load a peak below the owner's actual placed count.
                int live = CountPlaced(owner);
                // Persisted peak 3 with 5 live anchors loads as 5. Persisted 7 with 5 live stays
                // 7.
                _peakByOwner[owner] = Math.Max(persisted, live);
            }

            // Fill in peaks for any live owner that didn't have a persisted peak.
            foreach (var kv in _liveCountByOwner)
            {
                if (!_peakByOwner.ContainsKey(kv.Key) && kv.Value > 0)
                    _peakByOwner[kv.Key] = kv.Value;
            }
        }

        // --- internals ---

        private void BumpLive(string ownerUid, int delta)
        {
            if (string.IsNullOrEmpty(ownerUid)) return;
            int live = CountPlaced(ownerUid) + delta;
            // At zero or below the entry is removed, keeping the invariant that stored counts are
            // positive.
            if (live <= 0) _liveCountByOwner.Remove(ownerUid);
            else _liveCountByOwner[ownerUid] = live;
            // Only increments can raise the peak, and decrements never lower it. Going from live 4
            // (peak 4) down to 3 and back to 4 leaves the peak at 4; going up to 5 makes it 5.
            if (delta > 0 && live > PeakSinceClean(ownerUid)) _peakByOwner[ownerUid] = live;
        }

        private void InvalidateGeometry(string ownerUid)
        {
            if (!string.IsNullOrEmpty(ownerUid)) _geometryCache.Remove(ownerUid);
        }

        public enum PlacementOutcome
        {
            New = 0,
            Reactivated = 1,
            Rehydrated = 2,
            MovedDivergence = 3,
        }
    }

    /// <summary>Protobuf snapshot of one anchor record.</summary>
    [ProtoContract]
    public sealed class AnchorRecordSnapshot
    {
        [ProtoMember(1)] public string Signature { get; set; } = "";
        [ProtoMember(2)] public int X { get; set; }
        [ProtoMember(3)] public int Y { get; set; }
        [ProtoMember(4)] public int Z { get; set; }
        [ProtoMember(5)] public string OwnerUid { get; set; } = "";
        [ProtoMember(6)] public string HotspotKey { get; set; } = "";
        [ProtoMember(7)] public int Tier { get; set; }
        [ProtoMember(8)] public double CreatedDay { get; set; }
        [ProtoMember(9)] public bool Destroyed { get; set; }
    }

    [ProtoContract]
    public sealed class AnchorRegistrySnapshot
    {
        [ProtoMember(1)]
        public List<AnchorRecordSnapshot> Records { get; set; } = new List<AnchorRecordSnapshot>();

        [ProtoMember(2)]
        public List<string> PeakOwners { get; set; } = new List<string>();

        [ProtoMember(3)]
        public List<int> PeakValues { get; set; } = new List<int>();
    }
}
