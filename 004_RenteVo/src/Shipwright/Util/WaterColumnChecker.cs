/*
 * Decides whether the water under a shipyard footprint is deep enough and which edge the bow
 * should face. ScanColumn is the one column walker. CheckFootprint runs it over every column and
 * keeps the first failure, FormatFailureMessage turns that result into text for the player, and
 * ComputeBowFacingByDeepestEdge averages the scanned depths along the four edges. Within one call
 * a single BlockPos cursor is reused for every block read.
 */
using System;
using RenteVo.Systems;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Util
{
    /// <summary>
    /// Water under a shipyard: each column below the frame is walked down from the frame level
    /// through open air to the water surface, and the water below it is counted until something
    /// that is not water (or the 64-block window) ends it.
    /// </summary>
    public static class WaterColumnChecker
    {
        /// <summary>
        /// This is the number of blocks a column scan reads going down, with topY itself counted as
        /// the first.
        /// </summary>
        public const int ScanWindow = 64;

        public enum ColumnStopReason { ChunkNotLoaded, ObstructedBeforeWater, NoWaterInWindow, EndedAtNonWater, WindowExhaustedInWater }

        public struct ColumnScanDetail
        {
            public int X, Z, Depth, StopY;
            /// <summary>
            /// SurfaceY stays int.MinValue until the first water block is met, so columns that
            /// never reach water keep that value.
            /// </summary>
            public int SurfaceY;
            public ColumnStopReason Reason;
            public string StopSolidCode, StopFluidCode;
        }

        public struct WaterColumnResult
        {
            public bool AllColumnsOk;
            public int ColumnsChecked, ColumnsFailed, RequiredDepth, FirstFailureDepth;
            public BlockPos FirstFailurePos;
            public ColumnStopReason FirstFailureReason;
        }

        public struct BowEdgeMeans
        {
            public BowDirection Bow;
            public double NorthMean, EastMean, SouthMean, WestMean;
        }

        /// <summary>Size-scaled depth: clamp(ceil(sqrt(x*z)/4), 3, 8).</summary>
        public static int RequiredDepthForFootprint(int sizeX, int sizeZ)
            => Math.Clamp((int)Math.Ceiling(Math.Sqrt(Math.Max(1, sizeX) * (double)Math.Max(1, sizeZ)) / 4.0), 3, 8);

        /// <summary>
        /// The caller's cursor is overwritten, and a null cursor gets a fresh one. Example with
        /// topY 100: air at 100 to 98, water at 97 to 93 and stone at 92 give SurfaceY 97, Depth 5,
        /// StopY 92 and EndedAtNonWater.
        /// </summary>
        public static ColumnScanDetail ScanColumn(IWorldAccessor world, int x, int topY, int z, int dim, BlockPos cursor)
        {
            // StopY starts at the first row below the window, which is the value the result keeps
            // if the loop runs out.
            var d = new ColumnScanDetail { X = x, Z = z, SurfaceY = int.MinValue, StopY = topY - ScanWindow, StopSolidCode = "", StopFluidCode = "" };
            cursor ??= new BlockPos(0, 0, 0, dim);
            bool inWater = false;
            for (int y = topY; y > topY - ScanWindow; y--)
            {
                cursor.Set(x, y, z);
                // A cursor passed in would otherwise keep its own dimension, so dim is assigned
                // here on every step.
                cursor.dimension = dim;
                Block fluid = world.BlockAccessor.GetBlock(cursor, BlockLayersAccess.Fluid);
                Block solid = world.BlockAccessor.GetBlock(cursor, BlockLayersAccess.Solid);
                // A null block from either layer is taken to mean an unloaded chunk, and the scan
                // stops with the depth counted so far.
                if (fluid == null || solid == null) { d.Reason = ColumnStopReason.ChunkNotLoaded; d.StopY = y; return d; }
                // Water can sit in the fluid layer or as a liquid block in the solid layer, and
                // either one counts.
                bool isWater = fluid.IsLiquid() || solid.IsLiquid();
                // BlockId 0 is air, and a liquid in the solid layer does not count as an
                // obstruction.
                bool isSolid = solid.BlockId != 0 && !solid.IsLiquid();
                if (isWater && !isSolid)
                {
                    if (!inWater) { inWater = true; d.SurfaceY = y; }
                    d.Depth++;
                    continue;
                }
                if (!isSolid && !inWater) continue; // open air above the water
                d.StopY = y;
                d.StopSolidCode = isSolid ? solid.Code?.ToString() ?? "" : "";
                d.StopFluidCode = fluid.IsLiquid() ? fluid.Code?.ToString() ?? "" : "";
                // Any block that is neither water nor air ends the scan. After water it is the
                // bottom; before any water it means the column is blocked above the surface.
                d.Reason = inWater ? ColumnStopReason.EndedAtNonWater : ColumnStopReason.ObstructedBeforeWater;
                return d;
            }
            // The loop has read all 64 blocks. If it is still in water, the water fills the rest
            // of the window; otherwise only air was found.
            d.Reason = inWater ? ColumnStopReason.WindowExhaustedInWater : ColumnStopReason.NoWaterInWindow;
            return d;
        }

        /// <summary>Every column of the inclusive footprint must hold at least <paramref name="requiredDepth"/> water.</summary>
        public static WaterColumnResult CheckFootprint(IWorldAccessor world, int minX, int maxX, int minZ, int maxZ, int topY, int dim, int requiredDepth)
        {
            var r = new WaterColumnResult { RequiredDepth = requiredDepth };
            var cursor = new BlockPos(0, 0, 0, dim);
            for (int x = minX; x <= maxX; x++)
                for (int z = minZ; z <= maxZ; z++)
                {
                    r.ColumnsChecked++;
                    var d = ScanColumn(world, x, topY, z, dim, cursor);
                    // A column passes on depth alone, so a column that already counted enough
                    // water before reaching an unloaded chunk still passes.
                    if (d.Depth >= requiredDepth) continue;
                    // The post-increment makes this true only for the first failing column in
                    // x-then-z order, so only that column's details are recorded.
                    if (r.ColumnsFailed++ == 0)
                    {
                        // StopY is where that column's scan ended, not where its water surface is.
                        r.FirstFailurePos = new BlockPos(x, d.StopY, z, dim);
                        r.FirstFailureDepth = d.Depth;
                        r.FirstFailureReason = d.Reason;
                    }
                }
            r.AllColumnsOk = r.ColumnsFailed == 0;
            return r;
        }

        public static string FormatFailureMessage(WaterColumnResult r, IWorldAccessor world)
        {
            if (r.AllColumnsOk) return "The water under the shipyard is deep enough.";
            string at = r.FirstFailurePos != null ? " First at " + PlayerCoords.Format(world, r.FirstFailurePos) + $" (depth {r.FirstFailureDepth}, {r.FirstFailureReason})." : "";
            return $"{r.ColumnsFailed} of {r.ColumnsChecked} water column(s) under the shipyard are not {r.RequiredDepth} blocks of clear water deep." + at;
        }

        /// <summary>Mean water depth along each edge of the footprint; the bow faces the deepest edge.</summary>
        public static BowEdgeMeans ComputeBowFacingByDeepestEdge(IWorldAccessor world, int minX, int maxX, int minZ, int maxZ, int topY, int dim)
        {
            var cursor = new BlockPos(0, 0, 0, dim);
            // Mean takes the average ScanColumn depth over an inclusive rectangle. Each edge is a
            // strip one cell wide, so corner columns are scanned for two edges, and an empty range
            // gives 0.
            double Mean(int x0, int x1, int z0, int z1)
            {
                int sum = 0, n = 0;
                for (int x = x0; x <= x1; x++)
                    for (int z = z0; z <= z1; z++) { sum += ScanColumn(world, x, topY, z, dim, cursor).Depth; n++; }
                return n == 0 ? 0 : sum / (double)n;
            }
            var m = new BowEdgeMeans
            {
                NorthMean = Mean(minX, maxX, minZ, minZ),
                EastMean = Mean(maxX, maxX, minZ, maxZ),
                SouthMean = Mean(minX, maxX, maxZ, maxZ),
                WestMean = Mean(minX, minX, minZ, maxZ),
            };
            double best = Math.Max(Math.Max(m.NorthMean, m.EastMean), Math.Max(m.SouthMean, m.WestMean));
            // Ties go to the first match in the order North, East, South, West; for example, means
            // of 4, 6, 6 and 2 pick East.
            m.Bow = best == m.NorthMean ? BowDirection.North : best == m.EastMean ? BowDirection.East
                : best == m.SouthMean ? BowDirection.South : BowDirection.West;
            return m;
        }
    }
}
