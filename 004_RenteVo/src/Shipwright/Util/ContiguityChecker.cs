using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Util
{
    /// <summary>
    /// Flood-fill contiguity check for shipwright deployment.
    /// Detects disconnected structural components within a scanned region.
    /// </summary>
    public static class ContiguityChecker
    {
        // 6-connected neighbor offsets (axis-aligned only, no diagonal)
        private static readonly (int dx, int dy, int dz)[] Neighbors =
        {
            (1, 0, 0), (-1, 0, 0),
            (0, 1, 0), (0, -1, 0),
            (0, 0, 1), (0, 0, -1)
        };

        public readonly struct ContiguityResult(bool allContiguous, int total, int reached, int orphans, BlockPos firstOrphanPos)
        {
            public readonly bool AllContiguous = allContiguous;
            public readonly int TotalBlocks = total;
            public readonly int ReachedBlocks = reached;
            public readonly int OrphanBlocks = orphans;
            public readonly BlockPos FirstOrphanPos = firstOrphanPos;
        }

        // ------------------------------------------------------------------
        //  MAIN ENTRY POINT
        // ------------------------------------------------------------------

        /// <summary>
        /// Verify that all non-air, non-liquid blocks in the region are connected via
        /// 6-neighbor flood-fill starting from the first such block found.
        /// Excluded positions (ritual blocks) are left out of the flood fill.
        /// </summary>
        public static ContiguityResult Check(IWorldAccessor world,
            int minX, int maxX, int minY, int maxY, int minZ, int maxZ,
            int dimension = 0, IEnumerable<BlockPos>? excludePositions = null)
        {
            // Build exclusion set from provided positions (ritual blocks)
            HashSet<long>? excludeSet = null;
            if (excludePositions != null)
            {
                excludeSet = new HashSet<long>();
                foreach (var pos in excludePositions)
                {
                    // The dimension of excluded positions is ignored, so only X, Y and Z have to
                    // match.
                    excludeSet.Add(PackCoord(pos.X, pos.Y, pos.Z));
                }
            }

            // Collect all non-air positions (excluding ritual blocks)
            var allBlocks = new HashSet<long>();
            BlockPos? seed = null;
            // One BlockPos is reused for every lookup to avoid an allocation per scanned cell.
            var tmp = new BlockPos(0, 0, 0, dimension);

            // Bounds are half-open: max values are exclusive, so a region from 0 to 10 scans 0..9
            // on each axis. If any min is at or above its max, nothing is scanned and the result
            // is an empty, contiguous region.
            for (int y = minY; y < maxY; y++)
            {
                for (int x = minX; x < maxX; x++)
                {
                    for (int z = minZ; z < maxZ; z++)
                    {
                        tmp.Set(x, y, z);
                        var block = world.BlockAccessor.GetBlock(tmp);
                        // Block id 0 is treated as empty, and liquids are skipped, so water
                        // between hull parts never joins them.
                        if (block == null || block.Id == 0 || block.IsLiquid()) continue;

                        long key = PackCoord(x, y, z);

                        // Skip ritual blocks
                        if (excludeSet != null && excludeSet.Contains(key)) continue;

                        allBlocks.Add(key);

                        // The seed is the first block in y, then x, then z order, so the fill
                        // always starts from the lowest layer present.
                        if (seed == null)
                        {
                            seed = new BlockPos(x, y, z, dimension);
                        }
                    }
                }
            }

            // Empty region — trivially contiguous
            if (seed == null)
            {
                return new ContiguityResult(true, 0, 0, 0, null); // AllContiguous=true, TotalBlocks=0, ReachedBlocks=0, OrphanBlocks=0, FirstOrphanPos=null
            }

            // BFS flood fill from seed
            var visited = new HashSet<long> { PackCoord(seed.X, seed.Y, seed.Z) };
            var queue = new Queue<(int x, int y, int z)>();
            queue.Enqueue((seed.X, seed.Y, seed.Z));

            while (queue.Count > 0)
            {
                var (cx, cy, cz) = queue.Dequeue();

                foreach (var (dx, dy, dz) in Neighbors)
                {
                    int nx = cx + dx, ny = cy + dy, nz = cz + dz;

                    // Bounds check
                    if (nx < minX || nx >= maxX || ny < minY || ny >= maxY || nz < minZ || nz >= maxZ)
                        continue;

                    long nKey = PackCoord(nx, ny, nz);

                    // Only traverse blocks that exist and haven't been visited
                    if (!allBlocks.Contains(nKey) || !visited.Add(nKey))
                        continue;

                    queue.Enqueue((nx, ny, nz));
                }
            }

            int total = allBlocks.Count;
            int reached = visited.Count;
            // Every reached key comes from allBlocks, so reached never exceeds total and orphans
            // is never negative.
            int orphans = total - reached;

            // Find the first orphan position for debug readout
            BlockPos? firstOrphanPos = null;
            if (orphans > 0)
            {
                // HashSet order is unspecified, so the reported orphan may be any unreached block
                // rather than the nearest one or the first scanned.
                foreach (long key in allBlocks)
                {
                    if (!visited.Contains(key))
                    {
                        UnpackCoord(key, out int ox, out int oy, out int oz);
                        firstOrphanPos = new BlockPos(ox, oy, oz, dimension);
                        break;
                    }
                }
            }

            return new ContiguityResult(
                orphans == 0,
                total,
                reached,
                orphans,
                firstOrphanPos
            );
        }

        // ------------------------------------------------------------------
        //  HELPERS
        // ------------------------------------------------------------------

        private static long PackCoord(int x, int y, int z)
        {
            // Each axis is offset by 2^20 and kept to 21 bits, so coordinates from -1048576 to
            // 1048575 round-trip exactly. Values outside that range wrap and can collide with
            // other positions. Example: x = -1 packs to 1048575.
            const long MASK = 0x1FFFFF; // 21 bits
            return ((x + 1048576) & MASK)
                 | (((y + 1048576) & MASK) << 21)
                 | (((z + 1048576) & MASK) << 42);
        }

        private static void UnpackCoord(long key, out int x, out int y, out int z)
        {
            const long MASK = 0x1FFFFF;
            // Reverses PackCoord and is exact only for coordinates that were in range when packed.
            // The top bit of the long is never set, so the shifts see no sign bits.
            x = (int)(key & MASK) - 1048576;
            y = (int)((key >> 21) & MASK) - 1048576;
            z = (int)((key >> 42) & MASK) - 1048576;
        }
    }
}
