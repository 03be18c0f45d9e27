using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Util;

// Block-grid buoyancy projection: walks every block position in the bounding
// box via BlockPos-driven getBlock and sums mass and solid volume, then adds
// the sealed-cavity displacement from the enclosed cavity integrator.
// Pure code, no GUI dependencies.
public static class BuoyancyProjector
{
    /// <summary>
    /// Result of one projection. Masses are in kg and volumes in m³; a full block counts as 1 m³.
    /// </summary>
    public readonly struct ProjectionResult
    {
        public readonly bool WillFloat;
        public readonly int BlockCount;
        public readonly double TotalMassKg;
        public readonly double AverageDensityKgPerM3;
        public readonly double WaterDensity;
        public readonly double SolidVolumeM3;
        public readonly double CavityDisplacementM3;
        public readonly double MaxLiftKg;
        public readonly int ChiselBeCount;
        public readonly double ChiselTrueMassKg;
        public readonly double ChiselEngineMassKg;

        public ProjectionResult(bool willFloat, int blockCount, double totalMass, double avgDensity, double waterDensity, double solidVolumeM3, double cavityDisplacementM3, double maxLiftKg, int chiselBeCount, double chiselTrueMassKg, double chiselEngineMassKg)
        {
            WillFloat = willFloat;
            BlockCount = blockCount;
            TotalMassKg = totalMass;
            AverageDensityKgPerM3 = avgDensity;
            WaterDensity = waterDensity;
            SolidVolumeM3 = solidVolumeM3;
            CavityDisplacementM3 = cavityDisplacementM3;
            MaxLiftKg = maxLiftKg;
            ChiselBeCount = chiselBeCount;
            ChiselTrueMassKg = chiselTrueMassKg;
            ChiselEngineMassKg = chiselEngineMassKg;
        }
    }

    /// <summary>
    /// Bounds are half-open: min is included and max is excluded on each axis, so equal min and max
    /// walks nothing. With no blocks found the result reports WillFloat true.
    /// </summary>
    public static ProjectionResult Check(
        IWorldAccessor world,
        int minX, int maxX,
        int minY, int maxY,
        int minZ, int maxZ,
        double waterDensity = 1000.0,
        int dimension = 0,
        IEnumerable<BlockPos> excludePositions = null
    )
    {
        // Pre-pack the exclusion set into world-coordinate keys
        // (21 bits per axis, see PackWorldCoord).
        HashSet<long> excludeSet = null;
        if (excludePositions != null)
        {
            excludeSet = new HashSet<long>();
            foreach (var ep in excludePositions)
            {
                // Positions more than 2^20 from the origin wrap into the 21-bit field and can
                // collide with other positions.
                excludeSet.Add(PackWorldCoord(ep.X, ep.Y, ep.Z));
            }
        }

        int sizeX = maxX - minX;
        int sizeY = maxY - minY;
        int sizeZ = maxZ - minZ;

        // ─────────────────────────────────────────────────────────────────
        // PASS 1: walk every block position in the bbox via getBlock and
        // build the bbox-local voxel-key set.
        // ─────────────────────────────────────────────────────────────────
        var absoluteVoxelKeys = new HashSet<long>(sizeX * sizeY * sizeZ / 2 + 1);
        // Pre-size to a guess; will grow if needed.

        int blockCount = 0;
        double totalMass = 0.0;
        double totalSolidVol = 0.0;

        // Microblock (chisel) tracking: every microblock BE with solid voxels
        // is counted, with its voxel-summed mass and the density of the block
        // registered at its position, so the report can show the difference.
        int chiselBeCount = 0;
        double chiselTrueMass = 0.0;
        double chiselEngineMass = 0.0;

        var walkPos = new BlockPos(0, 0, 0, dimension);
        var cubeScratch = new CuboidWithMaterial();

        for (int by = minY; by < maxY; by++)
        {
            for (int bx = minX; bx < maxX; bx++)
            {
                for (int bz = minZ; bz < maxZ; bz++)
                {
                    walkPos.Set(bx, by, bz);
                    Block blk = world.BlockAccessor.GetBlock(walkPos);
                    if (blk == null || blk.Id == 0) continue;
                    // Liquid blocks at the bbox edges contribute water not hull —
                    // absorbing them in would inflate the displaced volume.
                    // Treat as non-membership so the column walk sees
                    // "above the surface".
                    if (blk.IsLiquid()) continue;
                    // Excluded positions are left out of mass, volume, BlockCount and the hull key
                    // set, just like air.
                    if (excludeSet != null && excludeSet.Contains(PackWorldCoord(bx, by, bz))) continue;

                    var be = world.BlockAccessor.GetBlockEntity(walkPos) as BlockEntityMicroBlock;
                    if (be != null)
                    {
                        // Iterate each voxel cuboid and look up getBlock(blockIds[material])
                        // for it, so chiseled cells contribute their real material mass.
                        var voxCuboids = be.VoxelCuboids;
                        var blockIds = be.BlockIds;
                        double beMassAccum = 0.0;
                        double beVoxVol = 0.0;
                        if (voxCuboids != null && blockIds != null)
                        {
                            for (int i = 0; i < voxCuboids.Count; i++)
                            {
                                uint packed = voxCuboids[i];
                                BlockEntityMicroBlock.FromUint(packed, cubeScratch);
                                int matIndex = cubeScratch.Material;
                                // Cuboids whose material index or resolved block id is invalid add
                                // no volume or mass.
                                if (matIndex < 0 || matIndex >= blockIds.Length) continue;
                                int resolvedId = blockIds[matIndex];
                                if (resolvedId <= 0) continue;
                                Block voxelBlk = world.GetBlock(resolvedId);
                                if (voxelBlk == null) continue;
                                // Per-cuboid voxel count converted to m³. A microblock
                                // voxel is 1/16 m, so voxel_count / 4096 = m³.
                                int dx = cubeScratch.X2 - cubeScratch.X1;
                                int dy = cubeScratch.Y2 - cubeScratch.Y1;
                                int dz = cubeScratch.Z2 - cubeScratch.Z1;
                                if (dx <= 0 || dy <= 0 || dz <= 0) continue;
                                // 16×16×16 = 4096 voxels per block. For example, an 8×16×16 cuboid
                                // is 2048/4096 = 0.5 m³; at density 800 it adds 400 kg.
                                double voxVol = (double)dx * dy * dz / 4096.0;
                                beMassAccum += voxVol * voxelBlk.MaterialDensity;
                                beVoxVol += voxVol;
                            }
                        }
                        // A microblock with no solid voxels is skipped entirely: it is not counted
                        // and not added as hull.
                        if (beVoxVol <= 0) continue;
                        totalMass += beMassAccum;
                        totalSolidVol += beVoxVol;
                        chiselBeCount++;
                        chiselTrueMass += beMassAccum;
                        // The registered block's density, taken as if it were one full block. This
                        // is the "raw" figure the failure message compares against.
                        chiselEngineMass += blk.MaterialDensity;
                    }
                    else
                    {
                        // A full block is 1 m³, so its density in kg/m³ equals its mass in kg.
                        totalMass += blk.MaterialDensity;
                        totalSolidVol += 1.0;
                    }

                    blockCount++;
                    // Keys are bbox-local, so every coordinate is in 0..size-1 and non-negative
                    // before packing.
                    absoluteVoxelKeys.Add(HullSurfaceIntegrator.PackKey(bx - minX, by - minY, bz - minZ));
                }
            }
        }

        // ─────────────────────────────────────────────────────────────────
        // PASS 2: integrate the sealed air pockets of the hull with the
        // waterline at the top of the bbox.
        // ─────────────────────────────────────────────────────────────────
        double displacedVolumeM3 = 0.0;
        // With no hull keys there is nothing to enclose, so the displacement stays 0.
        if (absoluteVoxelKeys.Count > 0)
        {
            // Only the voxel key set and the counts are filled in; the other collections are left
            // empty.
            var minimalResult = new HullSurfaceResult(
                Array.Empty<Vec3i>(),
                Array.Empty<Vec3i>(),
                Array.Empty<Vec3i>(),
                Array.Empty<Vec3i>(),
                Array.Empty<Vec3i>(),
                Array.Empty<Vec3i>(),
                new Dictionary<long, byte>(),
                absoluteVoxelKeys,
                new Dictionary<long, double>(),
                blockCount,
                chiselBeCount,
                null);

            var bboxLocal = new Cuboidi(0, 0, 0, sizeX, sizeY, sizeZ);
            // Placing the waterline at the top of the bbox treats the whole hull as submerged when
            // sealed pockets are integrated.
            double waterSurfaceLocalYXIn = sizeY; // waterline at top of ship bbox

            var enclosedResult = EnclosedCavityIntegrator.IntegrateAirPockets(
                minimalResult,
                bboxLocal,
                waterSurfaceLocalYXIn);

            displacedVolumeM3 = enclosedResult.DisplacedVolumeM3;
        }

        if (blockCount == 0)
        {
            return new ProjectionResult(
                willFloat: true,
                blockCount: 0,
                totalMass: 0.0,
                avgDensity: 0.0,
                waterDensity: waterDensity,
                solidVolumeM3: 0.0,
                cavityDisplacementM3: displacedVolumeM3,
                maxLiftKg: displacedVolumeM3 * waterDensity,
                chiselBeCount: 0,
                chiselTrueMassKg: 0.0,
                chiselEngineMassKg: 0.0);
        }

        // This is mass per counted block, not per solid m³. Two full blocks at 600 and 1400 give
        // 1000.
        double avg = totalMass / blockCount;
        // For example, 10 m³ solid + 5 m³ sealed cavity at water 1000 gives 15000 kg of lift.
        double maxLift = (totalSolidVol + displacedVolumeM3) * waterDensity;
        // The comparison is strict, so mass exactly equal to the lift reports not floating.
        bool willFloat = totalMass < maxLift;

        return new ProjectionResult(
            willFloat: willFloat,
            blockCount: blockCount,
            totalMass: totalMass,
            avgDensity: avg,
            waterDensity: waterDensity,
            solidVolumeM3: totalSolidVol,
            cavityDisplacementM3: displacedVolumeM3,
            maxLiftKg: maxLift,
            chiselBeCount: chiselBeCount,
            chiselTrueMassKg: chiselTrueMass,
            chiselEngineMassKg: chiselEngineMass);
    }

    // Failure message for a host dialog. Includes the chisel breakdown
    // when microblock BEs were found.
    public static string FormatFailureMessage(in ProjectionResult result)
    {
        // Tutorial-friendly message: be explicit about what's happening, why, and what to do.
        const string headline = "Your ship will not float and can not launch! Add additional air-cavities, or reduce average block density.";

        // Positive when the hull fails. For example, 16000 kg mass against 15000 kg lift is a 1000
        // kg shortfall, or 1.0 m³ of extra cavity at water 1000.
        double displacementShortfallKg = result.TotalMassKg - result.MaxLiftKg;
        double equiv_m3 = displacementShortfallKg / result.WaterDensity;
        string diag = $" (avg density {result.AverageDensityKgPerM3:F0} kg/m³ vs water {result.WaterDensity:F0} kg/m³, {result.BlockCount} block(s), {result.TotalMassKg:F0} kg total mass, {result.SolidVolumeM3:F1} m³ solid + {result.CavityDisplacementM3:F1} m³ sealed cavity = {result.MaxLiftKg:F0} kg max lift, shortfall {displacementShortfallKg:F0} kg ≈ {equiv_m3:F1} m³ more sealed cavity)";

        if (result.ChiselBeCount > 0)
        {
            // True voxel mass minus the full-block density estimate. This is negative when
            // chiseling removed material.
            double corr = result.ChiselTrueMassKg - result.ChiselEngineMassKg;
            diag += $" [chisel: {result.ChiselBeCount} BE(s), true {result.ChiselTrueMassKg:F0} kg vs raw {result.ChiselEngineMassKg:F0} kg, correction {corr:F0} kg]";
        }

        return headline + diag;
    }

    /// <summary>
    /// Adds an offset of 2^20 so negative coords map into 0..2^21-1, then packs X, Y and Z into
    /// bits 0, 21 and 42.
    /// </summary>
    private static long PackWorldCoord(int x, int y, int z)
    {
        // 21 bits per world coord (±1M range), used for the exclusion-set
        // check on world coords.
        long xs = (x + (1 << 20)) & 0x1FFFFFL;
        long ys = (y + (1 << 20)) & 0x1FFFFFL;
        long zs = (z + (1 << 20)) & 0x1FFFFFL;
        return xs | (ys << 21) | (zs << 42);
    }
}
