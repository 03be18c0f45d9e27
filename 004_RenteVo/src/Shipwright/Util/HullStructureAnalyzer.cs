/*
 * Classifies the solid blocks of a build box into the main hull, disconnected groups, and blocks
 * hanging below the floor. Analyze scans the box once into a set of packed coordinates and a scan
 * order, and flood-fills that set into 6-connected groups. It then flood-fills downward from the
 * floor layer within the footprint. Counts cover every block, while each returned position list
 * stops at maxCellsPerKind.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Util
{
    /// <summary>
    /// Hull structure of a shipyard build box (inclusive bounds): the main hull is the largest
    /// 6-connected group of blocks in the box; the other groups are disconnected (amber). Blocks
    /// below the frame floor within the footprint that join the build, up to
    /// <c>belowReach</c> blocks down, sit out of bounds (purple).
    /// </summary>
    public static class HullStructureAnalyzer
    {
        public class Result
        {
            public List<BlockPos> PurpleCells = new List<BlockPos>();
            public List<BlockPos> AmberCells = new List<BlockPos>();
            /// <summary>
            /// HullBlocks counts every solid cell in the box, amber ones included.
            /// </summary>
            public int PurpleCount, AmberCount, HullBlocks;
        }

        private static readonly int[][] Neighbors = { new[] { 1, 0, 0 }, new[] { -1, 0, 0 }, new[] { 0, 1, 0 }, new[] { 0, -1, 0 }, new[] { 0, 0, 1 }, new[] { 0, 0, -1 } };

        /// <summary>
        /// Each axis is shifted by 1,048,576 and masked to 21 bits, so coordinates from -1,048,576
        /// to 1,048,575 pack without overlap, with x in the low bits, y in the middle and z at the
        /// top; (0,0,0) gives 1,048,576 in each field.
        /// </summary>
        public static long PackCoord(int x, int y, int z)
        {
            const long MASK = 0x1FFFFF;
            return ((x + 1048576) & MASK) | (((y + 1048576) & MASK) << 21) | (((z + 1048576) & MASK) << 42);
        }

        public static Result Analyze(IWorldAccessor world, int minX, int maxX, int minZ, int maxZ, int entryY, int topY,
            int belowReach, int dim, IEnumerable<BlockPos> exclusions, int maxCellsPerKind)
        {
            var excl = new HashSet<long>();
            if (exclusions != null) foreach (var p in exclusions) excl.Add(PackCoord(p.X, p.Y, p.Z));
            var tmp = new BlockPos(0, 0, 0, dim);
            // Excluded positions count as empty; otherwise a cell is solid when its block exists,
            // is not id 0 and is not a liquid. The shared probe position is reused for every
            // lookup.
            bool Solid(int x, int y, int z)
            {
                if (excl.Contains(PackCoord(x, y, z))) return false;
                tmp.Set(x, y, z);
                Block b = world.BlockAccessor.GetBlock(tmp);
                return b != null && b.Id != 0 && !b.IsLiquid();
            }
            bool InFootprint(int x, int z) => x >= minX && x <= maxX && z >= minZ && z <= maxZ;

            var inBox = new HashSet<long>();
            var order = new List<(int x, int y, int z)>();
            // The y, x, z loop order fixes the scan order, which decides group numbering and where
            // each flood fill starts.
            for (int y = entryY; y <= topY; y++)
                for (int x = minX; x <= maxX; x++)
                    for (int z = minZ; z <= maxZ; z++)
                        if (Solid(x, y, z)) { inBox.Add(PackCoord(x, y, z)); order.Add((x, y, z)); }

            var res = new Result { HullBlocks = inBox.Count };
            // Groups inside the box; the largest is the main hull.
            var groupOf = new Dictionary<long, int>();
            var groups = new List<List<(int x, int y, int z)>>();
            foreach (var c in order)
            {
                if (groupOf.ContainsKey(PackCoord(c.x, c.y, c.z))) continue;
                var g = new List<(int x, int y, int z)>();
                var q = new Queue<(int x, int y, int z)>();
                q.Enqueue(c);
                // A cell is tagged with its group when queued, not when dequeued, so no cell
                // enters the queue twice.
                groupOf[PackCoord(c.x, c.y, c.z)] = groups.Count;
                while (q.Count > 0)
                {
                    var (cx, cy, cz) = q.Dequeue();
                    g.Add((cx, cy, cz));
                    foreach (var n in Neighbors)
                    {
                        long k = PackCoord(cx + n[0], cy + n[1], cz + n[2]);
                        if (!inBox.Contains(k) || groupOf.ContainsKey(k)) continue;
                        groupOf[k] = groups.Count;
                        q.Enqueue((cx + n[0], cy + n[1], cz + n[2]));
                    }
                }
                groups.Add(g);
            }
            // On a tie, the group found first in scan order stays main. With no solid cells there
            // are no groups and both loops do nothing.
            int main = 0;
            for (int i = 1; i < groups.Count; i++) if (groups[i].Count > groups[main].Count) main = i;
            for (int i = 0; i < groups.Count; i++)
            {
                if (i == main) continue;
                foreach (var (x, y, z) in groups[i])
                {
                    res.AmberCount++;
                    if (res.AmberCells.Count < maxCellsPerKind) res.AmberCells.Add(new BlockPos(x, y, z, dim));
                }
            }

            // Below the frame: blocks under the footprint joined to the build from the floor layer down.
            var seen = new HashSet<long>();
            var below = new Queue<(int x, int y, int z)>();
            // Seeds are the solid cells directly under every floor-layer cell, amber groups
            // included. They are taken without the reach check, so that layer counts even when
            // belowReach is 0.
            foreach (var (x, y, z) in order)
                if (y == entryY && Solid(x, y - 1, z) && seen.Add(PackCoord(x, y - 1, z))) below.Enqueue((x, y - 1, z));
            while (below.Count > 0)
            {
                var (cx, cy, cz) = below.Dequeue();
                res.PurpleCount++;
                if (res.PurpleCells.Count < maxCellsPerKind) res.PurpleCells.Add(new BlockPos(cx, cy, cz, dim));
                foreach (var n in Neighbors)
                {
                    int nx = cx + n[0], ny = cy + n[1], nz = cz + n[2];
                    // Neighbours stay inside the footprint and between entryY - belowReach and
                    // entryY - 1; with entryY 10 and belowReach 3 that is y 7 to 9.
                    if (ny >= entryY || ny < entryY - belowReach || !InFootprint(nx, nz)) continue;
                    if (!Solid(nx, ny, nz) || !seen.Add(PackCoord(nx, ny, nz))) continue;
                    below.Enqueue((nx, ny, nz));
                }
            }
            return res;
        }
    }
}
