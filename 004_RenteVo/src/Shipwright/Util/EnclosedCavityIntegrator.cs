/*
 * Sorts the empty cells of a hull below a waterline into those open to the outside and those
 * sealed inside the solid hull, and sums the submerged volume of each group. All public overloads
 * lead to one core method. It floods from the empty cells on the bounding box faces below the
 * waterline, spreading through non-solid cells in six directions without rising to or above the
 * waterline. It then sweeps every cell below the waterline, counting reached cells as flooded and
 * unreached non-solid cells as sealed. Callers can pass scratch sets and a queue to reuse between
 * calls; they are cleared at the start of each call.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Util
{
    /// <summary>
    /// Integrates sealed interior air pockets of a hull <see cref="HullSurfaceResult"/>
    /// below a waterline, plus the outside-reachable (flooded) cells below it.
    /// </summary>
    public static class EnclosedCavityIntegrator
    {
        /// <summary>
        /// Convenience variant that allocates its own scratch collections.
        /// </summary>
        public static EnclosedCavityResult IntegrateAirPockets(
            HullSurfaceResult surface,
            Cuboidi hullBounds,
            double waterlineY)
        {
            // Initial capacity of 4096 entries each; growing past that only costs reallocation.
            HashSet<long> visited = new HashSet<long>(1 << 12);
            Queue<long> queue = new Queue<long>(1 << 12);
            return IntegrateAirPockets(surface, hullBounds, waterlineY, visited, queue);
        }

        /// <summary>
        /// Allocation-pool variant for repeated calls inside one probe. Both
        /// <paramref name="scratchVisited"/> and <paramref name="scratchQueue"/>
        /// must be caller-owned and not read concurrently.
        /// </summary>
        public static EnclosedCavityResult IntegrateAirPockets(
            HullSurfaceResult surface,
            Cuboidi hullBounds,
            double waterlineY,
            HashSet<long> scratchVisited,
            Queue<long> scratchQueue)
        {
            // A null sealed-cell set tells the core not to collect sealed keys, and lets it return
            // Empty when nothing lies below the waterline.
            return IntegrateAirPocketsCore(
                surface, hullBounds, waterlineY, scratchVisited, scratchQueue, null);
        }

        /// <summary>
        /// Scratch-pool variant of <see cref="IntegrateAirPockets(HullSurfaceResult, Cuboidi, double, HashSet{long}, Queue{long})"/>
        /// that also deposits the packed local coordinates of every still-sealed
        /// cell (excludes flooded submerged cells) into
        /// <paramref name="scratchSealedCells"/>.
        /// </summary>
        public static EnclosedCavityResult IntegrateAirPockets(
            HullSurfaceResult surface,
            Cuboidi hullBounds,
            double waterlineY,
            HashSet<long> scratchVisited,
            Queue<long> scratchQueue,
            HashSet<long> scratchSealedCells)
        {
            // Null is rejected here because this overload promises to fill the set; the core
            // itself treats null as "do not collect".
            if (scratchSealedCells == null)
            {
                throw new ArgumentNullException(nameof(scratchSealedCells));
            }
            return IntegrateAirPocketsCore(
                surface, hullBounds, waterlineY, scratchVisited, scratchQueue, scratchSealedCells);
        }

        private static EnclosedCavityResult IntegrateAirPocketsCore(
            HullSurfaceResult surface,
            Cuboidi hullBounds,
            double waterlineY,
            HashSet<long> scratchVisited,
            Queue<long> scratchQueue,
            HashSet<long> scratchSealedCells)
        {
            if (scratchVisited == null)
            {
                throw new ArgumentNullException(nameof(scratchVisited));
            }
            if (scratchQueue == null)
            {
                throw new ArgumentNullException(nameof(scratchQueue));
            }

            // Clearing happens before the early returns, so even an Empty result leaves the
            // scratch collections empty rather than holding data from an earlier call.
            scratchVisited.Clear();
            scratchQueue.Clear();
            scratchSealedCells?.Clear();

            if (surface == null)
            {
                return EnclosedCavityResult.Empty;
            }
            // A box with any non-positive size has no cells to integrate.
            if (hullBounds == null || hullBounds.SizeX <= 0 || hullBounds.SizeY <= 0 || hullBounds.SizeZ <= 0)
            {
                return EnclosedCavityResult.Empty;
            }
            IReadOnlySet<long> solid = surface.SolidCells;
            if (solid == null || solid.Count == 0)
            {
                return EnclosedCavityResult.Empty;
            }

            // The loops treat MaxX, MaxY and MaxZ as exclusive, so the last cell index on each
            // axis is one less; these values only serve to detect boundary cells.
            int maxX = hullBounds.MaxX - 1;
            int maxY = hullBounds.MaxY - 1;
            int maxZ = hullBounds.MaxZ - 1;

            for (int y = hullBounds.MinY; y < hullBounds.MaxY; y++)
            {
                // Rows are scanned bottom-up, so the first row at or above the waterline ends the
                // seeding; with waterlineY 5.3, row 5 is still seeded and row 6 is not.
                if (y >= waterlineY)
                {
                    break;
                }
                bool yBoundary = y == hullBounds.MinY || y == maxY;
                for (int z = hullBounds.MinZ; z < hullBounds.MaxZ; z++)
                {
                    bool zBoundary = z == hullBounds.MinZ || z == maxZ;
                    for (int x = hullBounds.MinX; x < hullBounds.MaxX; x++)
                    {
                        // Only cells on one of the six faces of the box are seeds; interior cells
                        // are reached, if at all, through the flood below.
                        bool onBoundary = x == hullBounds.MinX || x == maxX || yBoundary || zBoundary;
                        if (!onBoundary)
                        {
                            continue;
                        }
                        long key = HullSurfaceIntegrator.PackKey(x, y, z);
                        if (solid.Contains(key))
                        {
                            continue;
                        }
                        // HashSet.Add returning false skips cells already queued, so each cell
                        // enters the queue at most once.
                        if (scratchVisited.Add(key))
                        {
                            scratchQueue.Enqueue(key);
                        }
                    }
                }
            }

            // Breadth-first flood in which every visited cell is non-solid, inside the box and
            // below the waterline; the visited set doubles as the flooded set used by the sweep.
            while (scratchQueue.Count > 0)
            {
                long key = scratchQueue.Dequeue();
                HullSurfaceIntegrator.UnpackKey(key, out int x, out int y, out int z);
                if (x - 1 >= hullBounds.MinX)
                {
                    long nkey = HullSurfaceIntegrator.PackKey(x - 1, y, z);
                    if (!solid.Contains(nkey) && scratchVisited.Add(nkey))
                    {
                        scratchQueue.Enqueue(nkey);
                    }
                }
                if (x + 1 < hullBounds.MaxX)
                {
                    long nkey = HullSurfaceIntegrator.PackKey(x + 1, y, z);
                    if (!solid.Contains(nkey) && scratchVisited.Add(nkey))
                    {
                        scratchQueue.Enqueue(nkey);
                    }
                }
                if (y - 1 >= hullBounds.MinY)
                {
                    long nkey = HullSurfaceIntegrator.PackKey(x, y - 1, z);
                    if (!solid.Contains(nkey) && scratchVisited.Add(nkey))
                    {
                        scratchQueue.Enqueue(nkey);
                    }
                }
                if (y + 1 < hullBounds.MaxY)
                {
                    int yAbove = y + 1;
                    // Upward moves are the only direction checked against the waterline; sideways
                    // and downward moves stay in rows already below it because the starting cell
                    // was.
                    if (yAbove < waterlineY)
                    {
                        long nkey = HullSurfaceIntegrator.PackKey(x, yAbove, z);
                        if (!solid.Contains(nkey) && scratchVisited.Add(nkey))
                        {
                            scratchQueue.Enqueue(nkey);
                        }
                    }
                }
                if (z - 1 >= hullBounds.MinZ)
                {
                    long nkey = HullSurfaceIntegrator.PackKey(x, y, z - 1);
                    if (!solid.Contains(nkey) && scratchVisited.Add(nkey))
                    {
                        scratchQueue.Enqueue(nkey);
                    }
                }
                if (z + 1 < hullBounds.MaxZ)
                {
                    long nkey = HullSurfaceIntegrator.PackKey(x, y, z + 1);
                    if (!solid.Contains(nkey) && scratchVisited.Add(nkey))
                    {
                        scratchQueue.Enqueue(nkey);
                    }
                }
            }

            // Per-cell volume bin: submerged depth (waterlineY - cellY), clamped to 1.
            int sealedCount = 0;
            double displacedM3 = 0d;
            int sealedMinY = int.MaxValue;
            int sealedMaxY = int.MinValue;
            int floodedCount = 0;
            double floodedM3 = 0d;
            int floodedMinY = int.MaxValue;
            int floodedMaxY = int.MinValue;
            for (int y = hullBounds.MinY; y < hullBounds.MaxY; y++)
            {
                if (y >= waterlineY)
                {
                    break;
                }
                // Worked example: waterlineY 5.3 gives row 5 a bin of 0.3 and row 4 a bin of
                // min(1.3, 1) = 1, so only the topmost partly submerged row counts fractionally.
                double cellBin = waterlineY - y;
                if (cellBin > 1d) cellBin = 1d;
                for (int z = hullBounds.MinZ; z < hullBounds.MaxZ; z++)
                {
                    for (int x = hullBounds.MinX; x < hullBounds.MaxX; x++)
                    {
                        long key = HullSurfaceIntegrator.PackKey(x, y, z);
                        if (solid.Contains(key))
                        {
                            continue;
                        }
                        // Membership in the visited set means the flood reached the cell from
                        // outside, so it counts as flooded rather than sealed.
                        if (scratchVisited.Contains(key))
                        {
                            floodedCount++;
                            floodedM3 += cellBin;
                            if (y < floodedMinY)
                            {
                                floodedMinY = y;
                            }
                            if (y > floodedMaxY)
                            {
                                floodedMaxY = y;
                            }
                        }
                        else
                        {
                            sealedCount++;
                            displacedM3 += cellBin;
                            if (y < sealedMinY)
                            {
                                sealedMinY = y;
                            }
                            if (y > sealedMaxY)
                            {
                                sealedMaxY = y;
                            }
                            // Only sealed cells are added; flooded cells never appear in the
                            // caller's set.
                            scratchSealedCells?.Add(key);
                        }
                    }
                }
            }

            // When a sealed-cell set was supplied, the result is built even with zero counts, so
            // SealedCells still refers to the empty caller set instead of being null.
            if (sealedCount == 0 && floodedCount == 0 && scratchSealedCells == null)
            {
                return EnclosedCavityResult.Empty;
            }
            // Zero counts get 0 for both bounds in place of the int.MaxValue and int.MinValue
            // starting values, so a bound of 0 only means a real row when the matching count is
            // non-zero.
            if (sealedCount == 0)
            {
                sealedMinY = 0;
                sealedMaxY = 0;
            }
            if (floodedCount == 0)
            {
                floodedMinY = 0;
                floodedMaxY = 0;
            }

            // The result keeps a reference to the caller's set, not a copy; the next call with the
            // same set clears and refills it.
            IReadOnlySet<long> capturedSealedCells = scratchSealedCells;
            return new EnclosedCavityResult(
                sealedCount,
                displacedM3,
                sealedMinY,
                sealedMaxY,
                floodedCount,
                floodedM3,
                floodedMinY,
                floodedMaxY,
                capturedSealedCells);
        }
    }

    /// <summary>
    /// Result of <see cref="EnclosedCavityIntegrator.IntegrateAirPockets(HullSurfaceResult, Cuboidi, double)"/>.
    /// </summary>
    public readonly struct EnclosedCavityResult
    {
        /// <summary>
        /// Number of non-solid cells below the waterline that the outside flood never reached.
        /// </summary>
        public readonly int SealedCellCount;
        /// <summary>
        /// Sum of the per-cell bins for sealed cells, one unit per fully submerged cell.
        /// </summary>
        public readonly double DisplacedVolumeM3;
        /// <summary>
        /// Lowest and highest row holding a sealed cell, or 0 and 0 when there are none.
        /// </summary>
        public readonly int SealedMinArrayY;
        public readonly int SealedMaxArrayY;
        public readonly int FloodedCellCount;
        public readonly double FloodedVolumeM3;
        public readonly int FloodedMinArrayY;
        public readonly int FloodedMaxArrayY;
        /// <summary>
        /// Null unless the collecting overload was used, in which case it is the caller's scratch
        /// set.
        /// </summary>
        public readonly IReadOnlySet<long> SealedCells;

        public EnclosedCavityResult(
            int sealedCellCount,
            double displacedVolumeM3,
            int sealedMinArrayY,
            int sealedMaxArrayY,
            int floodedCellCount,
            double floodedVolumeM3,
            int floodedMinArrayY,
            int floodedMaxArrayY,
            IReadOnlySet<long> sealedCells)
        {
            SealedCellCount = sealedCellCount;
            DisplacedVolumeM3 = displacedVolumeM3;
            SealedMinArrayY = sealedMinArrayY;
            SealedMaxArrayY = sealedMaxArrayY;
            FloodedCellCount = floodedCellCount;
            FloodedVolumeM3 = floodedVolumeM3;
            FloodedMinArrayY = floodedMinArrayY;
            FloodedMaxArrayY = floodedMaxArrayY;
            SealedCells = sealedCells;
        }

        public EnclosedCavityResult(
            int sealedCellCount,
            double displacedVolumeM3,
            int sealedMinArrayY,
            int sealedMaxArrayY,
            int floodedCellCount,
            double floodedVolumeM3,
            int floodedMinArrayY,
            int floodedMaxArrayY)
            : this(
                sealedCellCount,
                displacedVolumeM3,
                sealedMinArrayY,
                sealedMaxArrayY,
                floodedCellCount,
                floodedVolumeM3,
                floodedMinArrayY,
                floodedMaxArrayY,
                null)
        {
        }

        /// <summary>
        /// Shorthand for results that carry only sealed figures; flooded values are zero and
        /// SealedCells is null.
        /// </summary>
        public EnclosedCavityResult(
            int sealedCellCount,
            double displacedVolumeM3,
            int sealedMinArrayY,
            int sealedMaxArrayY)
            : this(sealedCellCount, displacedVolumeM3, sealedMinArrayY, sealedMaxArrayY, 0, 0d, 0, 0)
        {
        }

        /// <summary>
        /// The default value has every count, volume and bound at zero and SealedCells null,
        /// matching what the early returns expect.
        /// </summary>
        public static EnclosedCavityResult Empty => default;
    }
}
