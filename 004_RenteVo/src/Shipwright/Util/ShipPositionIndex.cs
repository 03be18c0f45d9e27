using System;
using System.Collections.Generic;
using System.Linq;

namespace RenteVo.Shipwright.Util
{
    /// <summary>
    /// Server-side index of every known ship's last position, kept across unloads so ships can be
    /// found, listed and rebound; saved with the world and loaded at start.
    /// </summary>
    public static class ShipPositionIndex
    {
        private static readonly Dictionary<long, ShipPositionRecord> records = new Dictionary<long, ShipPositionRecord>();

        public static int Count => records.Count;

        public static void Record(long shipId, double x, double y, double z, int subDimensionId)
        {
            if (!records.TryGetValue(shipId, out var rec))
            {
                rec = new ShipPositionRecord { ShipId = shipId, SequenceNumber = records.Count == 0 ? 1 : records.Values.Max(r => r.SequenceNumber) + 1 };
                records[shipId] = rec;
            }
            rec.X = x; rec.Y = y; rec.Z = z;
            rec.SubDimensionId = subDimensionId;
            rec.LastUpdatedIsoUtc = DateTime.UtcNow.ToString("o");
        }

        public static ShipPositionRecord? Get(long shipId) => records.TryGetValue(shipId, out var rec) ? rec : null;

        public static bool Forget(long shipId) => records.Remove(shipId);

        public static IEnumerable<ShipPositionRecord> All() => records.Values.ToList();

        public static Dictionary<long, ShipPositionRecord> ToSnapshot() => new Dictionary<long, ShipPositionRecord>(records);

        /// <summary>Replaces the index with a loaded snapshot; null starts empty.</summary>
        public static void LoadSnapshot(Dictionary<long, ShipPositionRecord>? snapshot)
        {
            records.Clear();
            if (snapshot == null) return;
            foreach (var kv in snapshot) records[kv.Key] = kv.Value;
        }
    }
}
