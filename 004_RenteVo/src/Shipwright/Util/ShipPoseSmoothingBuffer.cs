using System;
using System.Collections.Generic;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Util
{
    /// <summary>
    /// The last few server poses of a ship (time, position, yaw), oldest first, sampled a little in
    /// the past so rendering interpolates between two received poses instead of jumping.
    /// </summary>
    public class ShipPoseSmoothingBuffer
    {
        private readonly int capacity;
        private readonly List<(long TimeMs, Vec3d Pos, float Yaw)> snapshots = new();

        public ShipPoseSmoothingBuffer(int capacity) { this.capacity = Math.Max(2, capacity); }

        public int Count => snapshots.Count;

        public void PushSnapshot(long timeMs, Vec3d pos, float yaw)
        {
            snapshots.Add((timeMs, pos, yaw));
            if (snapshots.Count > capacity) snapshots.RemoveAt(0);
        }

        public void Clear() => snapshots.Clear();

        /// <summary>The pose at renderTimeMs − lagMs: interpolated between the two snapshots around it,
        /// clamped to the oldest or newest; not ok when the buffer is empty.</summary>
        public (Vec3d Pos, float Yaw, bool Ok) SampleAtTime(long renderTimeMs, long lagMs)
        {
            if (snapshots.Count == 0) return (null, 0f, false);
            long t = renderTimeMs - lagMs;
            if (t <= snapshots[0].TimeMs) return (snapshots[0].Pos.Clone(), snapshots[0].Yaw, true);
            for (int i = 1; i < snapshots.Count; i++)
            {
                var b = snapshots[i];
                if (t > b.TimeMs) continue;
                var a = snapshots[i - 1];
                double f = b.TimeMs == a.TimeMs ? 1 : (double)(t - a.TimeMs) / (b.TimeMs - a.TimeMs);
                float dyaw = b.Yaw - a.Yaw;
                // The yaw takes the short way round across the 0/2π seam.
                if (dyaw > Math.PI) dyaw -= 2 * (float)Math.PI;
                if (dyaw < -Math.PI) dyaw += 2 * (float)Math.PI;
                return (new Vec3d(a.Pos.X + (b.Pos.X - a.Pos.X) * f, a.Pos.Y + (b.Pos.Y - a.Pos.Y) * f, a.Pos.Z + (b.Pos.Z - a.Pos.Z) * f),
                        a.Yaw + dyaw * (float)f, true);
            }
            var last = snapshots[snapshots.Count - 1];
            return (last.Pos.Clone(), last.Yaw, true);
        }
    }

    /// <summary>One smoothing buffer per ship entity, shared by the behaviours that sample it.</summary>
    public static class ShipPoseSmoothingBuffers
    {
        private static readonly Dictionary<long, ShipPoseSmoothingBuffer> buffers = new();
        public static ShipPoseSmoothingBuffer GetOrCreate(long entityId)
        {
            if (!buffers.TryGetValue(entityId, out var b)) buffers[entityId] = b = new ShipPoseSmoothingBuffer(16);
            return b;
        }
        public static void Forget(long entityId) => buffers.Remove(entityId);
    }
}
