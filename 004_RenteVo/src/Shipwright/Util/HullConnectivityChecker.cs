/*
 * Finds solid hull cells that are not linked to any cell carrying a hull marker flagged IsHull.
 * Every solid cell is checked for such a marker in the mini-dimension, and those found seed a
 * breadth-first search. The search moves only along the neighbour bits stored in the surface's
 * adjacency map. Cells the search never reaches are returned as local coordinates; an empty array
 * is returned when all are reached or the input is missing.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using RenteVo.Shipwright.BlockEntities;

namespace RenteVo.Shipwright.Util
{
    /// <summary>
    /// Detector for voxels in the hull's solid set that are not reachable from
    /// any voxel whose BEBehaviorHullMarker is flagged as hull.
    /// </summary>
    public static class HullConnectivityChecker
    {
        /// <summary>
        /// Returns mini-dim local coordinates of every voxel in
        /// <see cref="HullSurfaceResult.SolidCells"/> that the BFS from
        /// marker-bearing voxels could not reach.
        /// </summary>
        public static IReadOnlyList<Vec3i> FindOrphans(HullSurfaceResult surface, IMiniDimension miniDim)
        {
            if (surface == null || miniDim == null)
            {
                return Array.Empty<Vec3i>();
            }
            int solidCount = surface.SolidVoxelCount;
            if (solidCount == 0)
            {
                return Array.Empty<Vec3i>();
            }

            HashSet<long> visited = new HashSet<long>(solidCount);
            Queue<long> queue = new Queue<long>();
            BlockPos localPos = new BlockPos(0, 0, 0, 0);

            foreach (long key in surface.SolidCells)
            {
                HullSurfaceIntegrator.UnpackKey(key, out int lx, out int ly, out int lz);
                localPos.Set(lx, ly, lz);
                miniDim.AdjustPosForSubDimension(localPos);
                // Local coordinates are shifted into the mini-dimension's space and tagged with
                // dimension 1 before the block-entity lookup.
                localPos.SetDimension(1);
                BlockEntity be = miniDim.GetBlockEntity(localPos);
                if (be == null)
                {
                    continue;
                }
                BEBehaviorHullMarker marker = be.GetBehavior<BEBehaviorHullMarker>();
                // Cells without a block entity, without the behaviour, or with IsHull false are
                // not seeds; if no cell qualifies, every solid cell is reported.
                if (marker == null || !marker.IsHull)
                {
                    continue;
                }
                visited.Add(key);
                queue.Enqueue(key);
            }

            IReadOnlyDictionary<long, byte> adjacency = surface.Adjacency;
            while (queue.Count > 0)
            {
                long key = queue.Dequeue();
                // A key missing from the adjacency map has no recorded neighbours and ends its
                // branch.
                if (!adjacency.TryGetValue(key, out byte bitmap))
                {
                    continue;
                }
                HullSurfaceIntegrator.UnpackKey(key, out int lx, out int ly, out int lz);
                // Bits 1, 2, 4, 8, 16 and 32 allow steps to −x, +x, −y, +y, −z and +z; for
                // example, bitmap 6 allows only +x and −y.
                if ((bitmap & 1) != 0)
                {
                    TryEnqueue(visited, queue, lx - 1, ly, lz);
                }
                if ((bitmap & 2) != 0)
                {
                    TryEnqueue(visited, queue, lx + 1, ly, lz);
                }
                if ((bitmap & 4) != 0)
                {
                    TryEnqueue(visited, queue, lx, ly - 1, lz);
                }
                if ((bitmap & 8) != 0)
                {
                    TryEnqueue(visited, queue, lx, ly + 1, lz);
                }
                if ((bitmap & 16) != 0)
                {
                    TryEnqueue(visited, queue, lx, ly, lz - 1);
                }
                if ((bitmap & 32) != 0)
                {
                    TryEnqueue(visited, queue, lx, ly, lz + 1);
                }
            }

            // A difference of zero or less means the search reached at least as many keys as there
            // are solid cells, and nothing is reported.
            int orphanCount = solidCount - visited.Count;
            if (orphanCount <= 0)
            {
                return Array.Empty<Vec3i>();
            }

            List<Vec3i> orphans = new List<Vec3i>(orphanCount);
            foreach (long key in surface.SolidCells)
            {
                if (visited.Contains(key))
                {
                    continue;
                }
                HullSurfaceIntegrator.UnpackKey(key, out int lx, out int ly, out int lz);
                orphans.Add(new Vec3i(lx, ly, lz));
            }
            return orphans;
        }

        private static void TryEnqueue(HashSet<long> visited, Queue<long> queue, int lx, int ly, int lz)
        {
            long key = HullSurfaceIntegrator.PackKey(lx, ly, lz);
            // Add returning false means the key was already seen, so no cell is queued twice.
            if (visited.Add(key))
            {
                queue.Enqueue(key);
            }
        }
    }
}
