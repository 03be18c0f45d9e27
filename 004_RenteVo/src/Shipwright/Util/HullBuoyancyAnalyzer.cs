/*
 * Estimates whether a block volume floats and at what local height it settles. Analyze walks every
 * block in the volume, recording solid cells in a classification grid and accumulating mass,
 * displacement and per-row displacement. Chiseled blocks replace their whole-block estimate with
 * figures decoded from their voxel cuboids. A flood fill from the volume's faces then marks
 * reachable air as outside, leaving only enclosed air marked AIR, which is counted and added as
 * boosted displacement. SolveEquilibriumWaterlineLocalY consumes the resulting per-row table, and
 * FindWaterSurfaceY locates the world water level to pair with it.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using RenteVo.Shipwright.Commands;

namespace RenteVo.Shipwright.Util
{
    /// <summary>
    /// Computes a hull's mass, displacement and equilibrium waterline from a
    /// world volume, counting sealed interior air cells with a buoyancy boost.
    /// </summary>
    public static class HullBuoyancyAnalyzer
    {
        public const double WaterDensityKgPerM3 = 1000d;
        /// <summary>
        /// Each sealed interior air cell is credited with three cubic metres of displacement
        /// instead of one.
        /// </summary>
        public const double CavityBuoyancyMultiplier = 3d;

        public static HullBuoyancyAnalysis Analyze(ICoreServerAPI sapi, Cuboidi volume, int markerBlockId)
        {
            BuoyancyAccumulator accum = new BuoyancyAccumulator(volume);
            WalkVolume(sapi, volume, markerBlockId, accum);
            // The flood fill rewrites reachable air to OUTSIDE in place, so the row count below,
            // which looks for AIR, only sees sealed cells; running the count before the fill would
            // include all air.
            int sealedCavityCells = FloodFillAndCountSealed(accum);
            for (int ly = 0; ly < accum.SizeY; ly++)
            {
                int refillSealedInRow = 0;
                for (int lx = 0; lx < accum.SizeX; lx++)
                {
                    for (int lz = 0; lz < accum.SizeZ; lz++)
                    {
                        if (accum.Classification[lx, ly, lz] == BuoyancyAccumulator.AIR)
                        {
                            refillSealedInRow++;
                        }
                    }
                }
                // Example: a row with 4 sealed air cells gains 4 × 3 = 12 m3 in the per-row table,
                // matching the boosted total used for lift.
                accum.RowDisplacementM3[ly] += refillSealedInRow * CavityBuoyancyMultiplier;
            }
            double boostedCavityDisplacementM3 = sealedCavityCells * CavityBuoyancyMultiplier;
            // Floored at 1 kg so the ratio below never divides by zero or by a negative mass left
            // by chisel corrections.
            double correctedMassKg = Math.Max(accum.EngineMassKg + accum.ChiselMassCorrectionKg, 1d);
            // Negative totals, possible once chisel corrections are subtracted, are clamped to
            // zero lift.
            double maxLiftM3 = Math.Max(
                accum.SolidEnvelopeM3 + accum.ChiselDispCorrectionM3 + boostedCavityDisplacementM3,
                0d);
            double maxLiftKg = maxLiftM3 * WaterDensityKgPerM3;
            // Worked example: 10 solid cells of density 500 with no chisels or cavities give a
            // mass of 5000 kg and a lift of 10 m3 × 1000 = 10000 kg, so the ratio is 2 and Floats
            // is true.
            double ratio = maxLiftKg / correctedMassKg;
            HullBuoyancyAnalysis analysis = new HullBuoyancyAnalysis();
            analysis.Floats = maxLiftKg >= correctedMassKg;
            analysis.Ratio = ratio;
            analysis.CorrectedMassKg = correctedMassKg;
            analysis.MaxDisplacementM3 = maxLiftM3;
            analysis.MaxLiftKg = maxLiftKg;
            analysis.EngineMassKg = accum.EngineMassKg;
            analysis.ChiselMassCorrectionKg = accum.ChiselMassCorrectionKg;
            analysis.SolidEnvelopeM3 = accum.SolidEnvelopeM3;
            analysis.ChiselDispCorrectionM3 = accum.ChiselDispCorrectionM3;
            analysis.SealedCavityCellCount = sealedCavityCells;
            analysis.BoostedCavityDisplacementM3 = boostedCavityDisplacementM3;
            analysis.SolidCellCount = accum.SolidCellCount;
            analysis.ChiselBeCount = accum.ChiselBeCount;
            analysis.SizeY = accum.SizeY;
            analysis.RowDisplacementM3 = accum.RowDisplacementM3;
            analysis.MassByMaterialKg = accum.MassByMaterialKg;
            return analysis;
        }

        /// <summary>
        /// Returns NaN for a hull that does not float, and SizeY when the table never reaches the
        /// needed volume.
        /// </summary>
        public static double SolveEquilibriumWaterlineLocalY(HullBuoyancyAnalysis analysis)
        {
            if (!analysis.Floats)
            {
                return double.NaN;
            }
            // Walks the rows bottom-up until cumulative displacement covers mass divided by water
            // density, interpolating inside the row where that happens.
            double requiredDisplacementM3 = analysis.CorrectedMassKg / WaterDensityKgPerM3;
            double cumulativeM3 = 0d;
            for (int ly = 0; ly < analysis.SizeY; ly++)
            {
                double rowM3 = analysis.RowDisplacementM3[ly];
                // Rows with zero or negative displacement are skipped, so they never count toward
                // the depth.
                if (rowM3 <= 0d)
                {
                    continue;
                }
                double nextCumulativeM3 = cumulativeM3 + rowM3;
                if (nextCumulativeM3 >= requiredDisplacementM3)
                {
                    // Example: needing 5 m3 with rows of 4, 4 and 2 m3, row 0 leaves a total of 4
                    // and row 1 reaches 8, so the result is 1 + (5 − 4) / 4 = 1.25.
                    double partialFraction = (requiredDisplacementM3 - cumulativeM3) / rowM3;
                    return ly + partialFraction;
                }
                cumulativeM3 = nextCumulativeM3;
            }
            return analysis.SizeY;
        }

        public static int FindWaterSurfaceY(
            ICoreServerAPI sapi,
            int centerX,
            int centerZ,
            int searchFromTopY,
            int scanDepth,
            out bool usedFallback)
        {
            BlockPos probe = new BlockPos(centerX, searchFromTopY, centerZ, 0);
            // The scan stops at world height 0 even if scanDepth would reach lower.
            int searchLowY = Math.Max(searchFromTopY - scanDepth, 0);
            for (int y = searchFromTopY; y >= searchLowY; y--)
            {
                probe.Set(centerX, y, centerZ);
                Block block = sapi.World.BlockAccessor.GetBlock(probe, BlockLayersAccess.Fluid);
                // Only the fluid layer is read, so water sharing a position with a solid-layer
                // block is still found.
                if (block != null && block.BlockMaterial == EnumBlockMaterial.Liquid)
                {
                    usedFallback = false;
                    // Returns the height just above the first liquid block found from the top,
                    // i.e. the top face of that block.
                    return y + 1;
                }
            }
            usedFallback = true;
            // With no liquid in range, the world's sea level is returned and usedFallback tells
            // the caller the figure is not measured.
            return sapi.World.SeaLevel;
        }

        private static void WalkVolume(
            ICoreServerAPI sapi,
            Cuboidi volume,
            int markerBlockId,
            BuoyancyAccumulator accum)
        {
            BlockPos pos = new BlockPos(0, 0, 0, 0);
            // Volume coordinates are treated as half-open, matching the accumulator's sizes of X2
            // − X1 and so on.
            for (int y = volume.Y1; y < volume.Y2; y++)
            {
                for (int x = volume.X1; x < volume.X2; x++)
                {
                    for (int z = volume.Z1; z < volume.Z2; z++)
                    {
                        pos.Set(x, y, z);
                        int lx = x - volume.X1;
                        int ly = y - volume.Y1;
                        int lz = z - volume.Z1;
                        Block block = sapi.World.BlockAccessor.GetBlock(pos);
                        // Blocks the template command would skip, including the marker block, are
                        // left as AIR in the grid and add nothing.
                        if (ShipTemplateCommand.IsBlockSkippedForTemplate(block, markerBlockId))
                        {
                            continue;
                        }

                        accum.MarkSolid(lx, ly, lz);
                        accum.SolidCellCount++;
                        accum.SolidEnvelopeM3 += 1d;
                        accum.RowDisplacementM3[ly] += 1d;

                        // Every block not skipped first counts as one full cubic metre with at
                        // least 1 kg of mass; chiseled blocks adjust these figures afterwards.
                        double hostEngineDensityKg = Math.Max(block.MaterialDensity, 1);
                        accum.EngineMassKg += hostEngineDensityKg;

                        // The EntityClass check avoids a block-entity lookup for blocks that
                        // cannot carry one.
                        bool isChiseled = block.EntityClass != null
                                          && sapi.World.BlockAccessor.GetBlockEntity(pos) is BlockEntityMicroBlock;
                        if (!isChiseled)
                        {
                            AddMaterial(accum.MassByMaterialKg,
                                block.Code?.ToString() ?? "(unknown)",
                                hostEngineDensityKg);
                            continue;
                        }

                        DecodeChiselContribution(sapi, pos, ly, hostEngineDensityKg, accum);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the full-block estimate for one microblock with per-cuboid figures from its
        /// voxel data.
        /// </summary>
        private static void DecodeChiselContribution(
            ICoreServerAPI sapi,
            BlockPos pos,
            int ly,
            double hostEngineDensityKg,
            BuoyancyAccumulator accum)
        {
            if (!(sapi.World.BlockAccessor.GetBlockEntity(pos) is BlockEntityMicroBlock microblock))
            {
                return;
            }
            List<uint> cuboids = microblock.VoxelCuboids;
            int[] blockIds = microblock.BlockIds;
            if (cuboids == null || blockIds == null)
            {
                return;
            }

            accum.ChiselBeCount++;
            CuboidWithMaterial run = new CuboidWithMaterial();

            double decodedChiselSubEngineMassKgSum = 0d;
            double decodedCuboidDisplacementM3Sum = 0d;
            for (int i = 0; i < cuboids.Count; i++)
            {
                BlockEntityMicroBlock.FromUint(cuboids[i], run);
                int paletteIndex = run.Material;
                // Cuboids with an out-of-range palette index, an id of 0, an unknown block or an
                // empty extent are skipped, so they add neither mass nor volume.
                if (paletteIndex < 0 || paletteIndex >= blockIds.Length)
                {
                    continue;
                }
                int realBlockId = blockIds[paletteIndex];
                if (realBlockId <= 0)
                {
                    continue;
                }
                Block sourceBlock = sapi.World.GetBlock(realBlockId);
                if (sourceBlock == null)
                {
                    continue;
                }
                int cuboidSizeX = run.X2 - run.X1;
                int cuboidSizeY = run.Y2 - run.Y1;
                int cuboidSizeZ = run.Z2 - run.Z1;
                if (cuboidSizeX <= 0 || cuboidSizeY <= 0 || cuboidSizeZ <= 0)
                {
                    continue;
                }
                // Volume in blocks is the voxel count divided by 4096; a cuboid spanning 8 × 16 ×
                // 16 voxels is 2048 / 4096 = 0.5 m3.
                double displacementM3 = ((double)cuboidSizeX * cuboidSizeY * cuboidSizeZ) / 4096d;
                double cuboidDensityKg = displacementM3 * sourceBlock.MaterialDensity;
                decodedChiselSubEngineMassKgSum += cuboidDensityKg;
                decodedCuboidDisplacementM3Sum += displacementM3;
                AddMaterial(accum.MassByMaterialKg,
                    sourceBlock.Code?.ToString() ?? "(unknown chisel src)",
                    cuboidDensityKg);
            }
            // Corrections are differences from the values already added in WalkVolume: a half slab
            // of a 600 kg/m3 material in a host of density 600 yields 300 − 600 = −300 kg and 0.5
            // − 1 = −0.5 m3.
            accum.ChiselMassCorrectionKg += decodedChiselSubEngineMassKgSum - hostEngineDensityKg;
            accum.ChiselDispCorrectionM3 += decodedCuboidDisplacementM3Sum - 1d;
            // The same volume difference is applied to this block's row so the waterline solver
            // agrees with the total.
            accum.RowDisplacementM3[ly] += decodedCuboidDisplacementM3Sum - 1d;
        }

        private static void AddMaterial(Dictionary<string, double> table, string code, double kg)
        {
            // Adds to an existing entry or creates one, so repeated materials sum under one code.
            table[code] = table.TryGetValue(code, out double current) ? current + kg : kg;
        }

        private static int FloodFillAndCountSealed(BuoyancyAccumulator accum)
        {
            int x = accum.SizeX;
            int y = accum.SizeY;
            int z = accum.SizeZ;
            byte[,,] grid = accum.Classification;
            Queue<(int x, int y, int z)> queue = new Queue<(int x, int y, int z)>();

            const byte AIR = BuoyancyAccumulator.AIR;

            // Seeds from all six faces; edge and corner cells are visited more than once, but
            // SeedIfAir only enqueues cells still marked AIR.
            for (int ly = 0; ly < y; ly++)
            {
                for (int lx = 0; lx < x; lx++)
                {
                    SeedIfAir(grid, queue, lx, ly, 0);
                    SeedIfAir(grid, queue, lx, ly, z - 1);
                }
                for (int lz = 0; lz < z; lz++)
                {
                    SeedIfAir(grid, queue, 0, ly, lz);
                    SeedIfAir(grid, queue, x - 1, ly, lz);
                }
            }
            for (int lx = 0; lx < x; lx++)
            {
                for (int lz = 0; lz < z; lz++)
                {
                    SeedIfAir(grid, queue, lx, 0, lz);
                    SeedIfAir(grid, queue, lx, y - 1, lz);
                }
            }

            // Cells are switched to OUTSIDE before being queued, so each air cell enters the queue
            // at most once and the fill ends.
            while (queue.Count > 0)
            {
                var (cx, cy, cz) = queue.Dequeue();
                TrySpread(grid, queue, cx - 1, cy, cz);
                TrySpread(grid, queue, cx + 1, cy, cz);
                TrySpread(grid, queue, cx, cy - 1, cz);
                TrySpread(grid, queue, cx, cy + 1, cz);
                TrySpread(grid, queue, cx, cy, cz - 1);
                TrySpread(grid, queue, cx, cy, cz + 1);
            }

            int sealedCount = 0;
            for (int ly = 0; ly < y; ly++)
            {
                for (int lx = 0; lx < x; lx++)
                {
                    for (int lz = 0; lz < z; lz++)
                    {
                        if (grid[lx, ly, lz] == AIR)
                        {
                            sealedCount++;
                        }
                    }
                }
            }
            return sealedCount;
        }

        private static void SeedIfAir(
            byte[,,] grid,
            Queue<(int x, int y, int z)> queue,
            int x,
            int y,
            int z)
        {
            const byte AIR = BuoyancyAccumulator.AIR;
            const byte OUTSIDE = BuoyancyAccumulator.OUTSIDE;
            if (grid[x, y, z] == AIR)
            {
                grid[x, y, z] = OUTSIDE;
                queue.Enqueue((x, y, z));
            }
        }

        private static void TrySpread(
            byte[,,] grid,
            Queue<(int x, int y, int z)> queue,
            int x,
            int y,
            int z)
        {
            // Neighbours outside the grid are ignored; the volume edge acts as the boundary to the
            // outside, which was already seeded.
            if (x < 0 || x >= grid.GetLength(0)) return;
            if (y < 0 || y >= grid.GetLength(1)) return;
            if (z < 0 || z >= grid.GetLength(2)) return;
            const byte AIR = BuoyancyAccumulator.AIR;
            const byte OUTSIDE = BuoyancyAccumulator.OUTSIDE;
            if (grid[x, y, z] != AIR) return;
            grid[x, y, z] = OUTSIDE;
            queue.Enqueue((x, y, z));
        }

        /// <summary>
        /// Holds the running totals for one Analyze call; a new byte grid starts all zero, so every
        /// cell begins as AIR until MarkSolid sets it.
        /// </summary>
        internal sealed class BuoyancyAccumulator
        {
            public const byte AIR = 0;
            public const byte SOLID = 1;
            public const byte OUTSIDE = 2;

            public readonly int SizeX;
            public readonly int SizeY;
            public readonly int SizeZ;
            public readonly byte[,,] Classification;
            public double EngineMassKg;
            public double ChiselMassCorrectionKg;
            public double SolidEnvelopeM3;
            public double ChiselDispCorrectionM3;
            public int SolidCellCount;
            public int ChiselBeCount;
            public readonly double[] RowDisplacementM3;
            public readonly Dictionary<string, double> MassByMaterialKg = new Dictionary<string, double>();

            public BuoyancyAccumulator(Cuboidi volume)
            {
                SizeX = volume.X2 - volume.X1;
                SizeY = volume.Y2 - volume.Y1;
                SizeZ = volume.Z2 - volume.Z1;
                Classification = new byte[SizeX, SizeY, SizeZ];
                RowDisplacementM3 = new double[SizeY];
            }

            public void MarkSolid(int lx, int ly, int lz)
            {
                Classification[lx, ly, lz] = SOLID;
            }
        }
    }
}
