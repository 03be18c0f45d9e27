using System;
using System.Collections.Generic;
using System.Numerics;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>
    /// Outboard detection for the fixture's yard cell: the extent of every cuboid row
    /// that is not part of the mast, in the cell's own box-local space
    /// (16 sub-voxels/block).
    /// </summary>
    public static class SailYardReader
    {
        public const int VoxelsPerBlock = 16;

        // How far the mast mask is grown, in voxels.
        public const int MastMaskDilationVoxels = 1;

        /// <summary>
        /// Result of an outboard read. The Min/Max extents are in box-local micro-voxel
        /// space; Any is false when the layer holds no cuboid outside the mast.
        /// </summary>
        public readonly struct OutboardRead
        {
            public readonly bool Any;
            public readonly int MinX, MaxX, MinZ, MaxZ, MinY, MaxY;

            public OutboardRead(bool any, int minX, int maxX, int minZ, int maxZ, int minY, int maxY)
            {
                Any = any;
                MinX = minX; MaxX = maxX;
                MinZ = minZ; MaxZ = maxZ;
                MinY = minY; MaxY = maxY;
            }

            public int ExtentX => MaxX - MinX;
            public int ExtentZ => MaxZ - MinZ;
        }

        public static OutboardRead ReadOutboard(List<uint> cellCuboids, List<uint> cellBelowCuboids)
        {
            var none = new OutboardRead(false, 0, 0, 0, 0, 0, 0);
            // A null or empty cell has no outboard, so Any is false.
            if (cellCuboids == null || cellCuboids.Count == 0) return none;

            // The mast's columns, to be left out of the yard.
            Span<ushort> mastRows = stackalloc ushort[VoxelsPerBlock];
            // Mast columns are built first so cuboids that are only mast contribute nothing to the
            // extents.
            BuildMastColumnMask(cellCuboids, cellBelowCuboids, mastRows);

            // Minimums start at 16 and maximums at 0 so the first included row replaces both;
            // maximums are exclusive.
            int oMin = VoxelsPerBlock, oMax = 0; // along x
            int twMin = VoxelsPerBlock, twMax = 0; // along z
            int ySpanMin = VoxelsPerBlock, ySpanMax = 0; // vertical extent of included rows
            bool any = false;

            for (int i = 0; i < cellCuboids.Count; i++)
            {
                BlockEntityMicroBlock.FromUint(
                    cellCuboids[i],
                    out int xMg, out int yMg, out int zMg,
                    out int xMaxMg, out int yMaxMg, out int zMaxMg, out int material);

                // One bit per x column of this cuboid.
                ushort rowMask = RowMask(xMg, xMaxMg);
                if (rowMask == 0) continue;

                bool included = false;
                int wsLo = Math.Max(0, zMg), wsHi = Math.Min(VoxelsPerBlock, zMaxMg);
                for (int ws = wsLo; ws < wsHi; ws++)
                {
                    // Columns of this cuboid in row ws that lie clear of the mast mask.
                    int hit = rowMask & ~mastRows[ws];
                    if (hit == 0) continue;

                    included = true;
                    int low = BitOperations.TrailingZeroCount((uint)hit);
                    // Bit index of the highest clear column; e.g. hit 0b0111_0000 gives low 4,
                    // high 6, so oMax becomes 7 (exclusive).
                    int high = 31 - BitOperations.LeadingZeroCount((uint)hit);
                    if (low < oMin) oMin = low;
                    if (high + 1 > oMax) oMax = high + 1;
                    if (ws < twMin) twMin = ws;
                    if (ws + 1 > twMax) twMax = ws + 1;
                }

                if (!included) continue;

                // The cuboid's vertical extent counts once any of its columns lies clear
                // of the mast.
                any = true;
                // The whole cuboid's vertical span counts, including parts of it that lie inside
                // the mast mask.
                if (yMg < ySpanMin) ySpanMin = yMg;
                if (yMaxMg > ySpanMax) ySpanMax = yMaxMg;
            }

            if (!any) return none;

            return new OutboardRead(true, oMin, oMax, twMin, twMax, ySpanMin, ySpanMax);
        }

        /// <summary>
        /// Columns occupied by the mast: every column filled in the cell below, plus every
        /// column where the cell holds both a cuboid reaching its bottom and one reaching
        /// its top. The result is grown by the dilation.
        /// </summary>
        private static void BuildMastColumnMask(List<uint> cell, List<uint> below, Span<ushort> mast)
        {
            Span<ushort> hasAbove = stackalloc ushort[VoxelsPerBlock];
            Span<ushort> hasBelow = stackalloc ushort[VoxelsPerBlock];
            hasAbove.Clear();
            hasBelow.Clear();
            // The caller's span comes from uninitialised stackalloc, so it must be cleared before
            // bits are ORed in.
            mast.Clear();

            if (below != null)
            {
                for (int i = 0; i < below.Count; i++)
                {
                    BlockEntityMicroBlock.FromUint(
                        below[i],
                        out int xMg, out int yMg, out int zMg,
                        out int xMaxMg, out int yMaxMg, out int zMaxMg, out int material);

                    ushort rowMask = RowMask(xMg, xMaxMg);
                    if (rowMask == 0) continue;

                    int wsLo = Math.Max(0, zMg), wsHi = Math.Min(VoxelsPerBlock, zMaxMg);
                    for (int ws = wsLo; ws < wsHi; ws++)
                        mast[ws] |= rowMask;
                }
            }

            for (int i = 0; i < cell.Count; i++)
            {
                BlockEntityMicroBlock.FromUint(
                    cell[i],
                    out int xMg, out int yMg, out int zMg,
                    out int xMaxMg, out int yMaxMg, out int zMaxMg, out int material);

                // A cuboid touching the cell's bottom layer (y = 0).
                bool caps = yMg <= 0 && yMaxMg > 0;
                // A cuboid touching the cell's top layer (y = 15); only columns that have both
                // kinds count as mast.
                bool reachesTop = yMg <= 15 && yMaxMg > 15;
                if (!caps && !reachesTop) continue;

                ushort rowMask = RowMask(xMg, xMaxMg);
                if (rowMask == 0) continue;
                int wsLo = Math.Max(0, zMg), wsHi = Math.Min(VoxelsPerBlock, zMaxMg);
                for (int ws = wsLo; ws < wsHi; ws++)
                {
                    if (caps) hasAbove[ws] |= rowMask;
                    if (reachesTop) hasBelow[ws] |= rowMask;
                }
            }

            for (int i = 0; i < VoxelsPerBlock; i++)
                mast[i] |= (ushort)(hasAbove[i] & hasBelow[i]);

            Dilate(mast, MastMaskDilationVoxels);
        }

        /// <summary>Grow a per-row column mask by a number of voxel steps in both axes.</summary>
        private static void Dilate(Span<ushort> mask, int steps)
        {
            if (steps <= 0) return;

            // Each step reads from a snapshot so growth from one row does not chain into the next
            // within the same step.
            Span<ushort> copy = stackalloc ushort[VoxelsPerBlock];
            for (int step = 0; step < steps; step++)
            {
                mask.CopyTo(copy);
                for (int i = 0; i < VoxelsPerBlock; i++)
                {
                    int grown = copy[i];
                    if (i > 0) grown |= copy[i - 1];
                    if (i < VoxelsPerBlock - 1) grown |= copy[i + 1];
                    // Grows one column each way; the mask to 16 bits drops bit 16 pushed out by
                    // the left shift.
                    grown |= grown << 1;
                    grown |= (grown >> 1);

                    mask[i] = (ushort)(grown & 0xFFFF);
                }
            }
        }

        /// <summary>x0 inclusive, x1 exclusive, in sub-voxels; one bit per column.</summary>
        private static ushort RowMask(int x0, int x1)
        {
            if (x0 < 0) x0 = 0;
            if (x1 > VoxelsPerBlock) x1 = VoxelsPerBlock;
            if (x1 <= x0) return 0;

            // Bits x0 through x1 - 1 set; e.g. x0 3, x1 6 gives 0b0011_1000. After clamping, x1 is
            // at most 16, so the shift stays in int range.
            return (ushort)((((1 << x1) - 1) & ~((1 << x0) - 1)));
        }
    }
}
