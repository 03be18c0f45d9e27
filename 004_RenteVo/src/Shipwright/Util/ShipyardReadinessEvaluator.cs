/*
 * Collects the launch gate's checks into one report. Evaluate builds the corner exclusion list,
 * runs the contiguity, hull structure and water column checks over the build box, and adds the
 * wet-corner and dormant-fixture counts. It projects buoyancy only for hulls large enough to count
 * as boat-like. AllChecksPass on the report combines every result. The corner and fixture helpers
 * are public and can also be called on their own.
 */
using System.Collections.Generic;
using RenteVo.Idol;
using RenteVo.Shipwright.Fixtures;
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Util
{
    /// <summary>
    /// The launch gate's checks, run without launching: corner charge, hull size and contiguity,
    /// blocks below the frame, the water columns, wet corners, buoyancy and dormant fixtures.
    /// </summary>
    public static class ShipyardReadinessEvaluator
    {
        public readonly struct CornerChargeStatus(int charged, int total)
        {
            public readonly int Charged = charged, Total = total;
            /// <summary>
            /// Because the test is equality, a zone with no corner coordinates counts as fully
            /// charged (0 == 0).
            /// </summary>
            public bool AllCharged => Charged == Total;
        }

        public readonly struct FixtureCounts(int wheels, int sails, int oars)
        {
            public readonly int Wheels = wheels, Sails = sails, Oars = oars;
            /// <summary>
            /// The wheel count must equal the cap exactly; zero wheels, or fewer than the cap,
            /// fails.
            /// </summary>
            public bool WheelOk => Wheels == FixtureLimitChecker.MaxWheelsPerShip;
            /// <summary>
            /// At least one sail or oar is required; the two kinds may be mixed.
            /// </summary>
            public bool HasPropulsion => Sails + Oars > 0;
            public bool SailsWithinCap => Sails <= FixtureLimitChecker.MaxSailsPerShip;
            public bool OarsWithinCap => Oars <= FixtureLimitChecker.MaxOarsPerShip;
            public bool AllOk => WheelOk && HasPropulsion && SailsWithinCap && OarsWithinCap;
        }

        public struct ReadinessReport
        {
            public int HullBlocks, OrphanBlocks, OutOfBoundsBlocks, WetCornerCount, RequiredDepth;
            public bool Contiguous;
            public BuoyancyProjector.ProjectionResult Buoyancy;
            public WaterColumnChecker.WaterColumnResult Water;
            public FixtureCounts Fixtures;
            /// <summary>
            /// When BoatLike is false, Buoyancy keeps its default value, and AllChecksPass already
            /// fails on BoatLike.
            /// </summary>
            public readonly bool BoatLike => HullBlocks >= SanctificationRitual.MinBlockCount;
            public readonly bool AllChecksPass => BoatLike && Contiguous && OutOfBoundsBlocks == 0 && Water.AllColumnsOk
                && WetCornerCount == 0 && Buoyancy.WillFloat && Fixtures.AllOk;
        }

        public static List<BlockPos> CornerExclusions(ProtectedZone zone)
        {
            var list = new List<BlockPos>();
            if (zone.CornerCoords == null) return list;
            // CornerCoords is a flat x, y, z list, and a trailing incomplete triple is ignored.
            // For example, 7 entries give 2 corners. Each corner is built in dimension 0.
            for (int i = 0; i + 2 < zone.CornerCoords.Count; i += 3)
                list.Add(new BlockPos(zone.CornerCoords[i], zone.CornerCoords[i + 1], zone.CornerCoords[i + 2], 0));
            return list;
        }

        public static CornerChargeStatus CountChargedCorners(IWorldAccessor world, ProtectedZone zone)
        {
            var corners = CornerExclusions(zone);
            int charged = 0;
            foreach (var c in corners)
                if (world.BlockAccessor.GetBlockEntity(c)?.GetBehavior<BEBehaviorShipwrightIdolCharge>()?.IsCharged == true) charged++;
            return new CornerChargeStatus(charged, corners.Count);
        }

        public static bool AreCornersCharged(IWorldAccessor world, ProtectedZone zone) => CountChargedCorners(world, zone).AllCharged;

        /// <summary>Corner totems whose cell holds water.</summary>
        public static List<BlockPos> FindWetCorners(IWorldAccessor world, ProtectedZone zone)
        {
            var wet = new List<BlockPos>();
            foreach (var c in CornerExclusions(zone))
                if (world.BlockAccessor.GetBlock(c, BlockLayersAccess.Fluid)?.IsLiquid() == true) wet.Add(c);
            return wet;
        }

        /// <summary>Dormant wheels, sails and oars in the build box: dormant fixture blocks and
        /// the anchors of dormant chiseled assemblies (family read from the multiblock id).</summary>
        public static FixtureCounts CountDormantFixtures(IWorldAccessor world, ProtectedZone zone)
        {
            int wheels = 0, sails = 0, oars = 0;
            var pos = new BlockPos(0, 0, 0, 0);
            // Both the Y span (centroid ± half-extent) and the build X and Z bounds are inclusive.
            for (int y = zone.CentroidY - zone.HalfExtentY; y <= zone.CentroidY + zone.HalfExtentY; y++)
                for (int x = zone.BuildMinX; x <= zone.BuildMaxX; x++)
                    for (int z = zone.BuildMinZ; z <= zone.BuildMaxZ; z++)
                    {
                        pos.Set(x, y, z);
                        Block b = world.BlockAccessor.GetBlock(pos);
                        string family = null;
                        // A dormant fixture block takes its family from its code path. A chiseled
                        // block counts only as the unawakened anchor of a multiblock, so each
                        // assembly is counted once and not once per member.
                        if (b is BlockDormantShipwright) family = b.Code?.Path;
                        else if (b?.Code?.Path == "chiseledblock"
                            && world.BlockAccessor.GetBlockEntity(pos)?.GetBehavior<BEBehaviorDormantMultiblockMember>() is { IsMember: true, IsAnchor: true, IsAwakened: false } m)
                            family = m.MultiblockId;
                        if (family == null) continue;
                        // The substring tests run in order, so a family containing both "wheel"
                        // and "oar" counts as a wheel. Families matching none of the three are
                        // skipped.
                        if (family.Contains("wheel")) wheels++;
                        else if (family.Contains("oar")) oars++;
                        else if (family.Contains("sail")) sails++;
                    }
            return new FixtureCounts(wheels, sails, oars);
        }

        public static ReadinessReport Evaluate(IWorldAccessor world, ProtectedZone zone)
        {
            var excl = CornerExclusions(zone);
            int minY = zone.CentroidY - zone.HalfExtentY, maxY = zone.CentroidY + zone.HalfExtentY;
            // ContiguityChecker and, later, BuoyancyProjector receive max + 1 on each axis. The
            // hull analyzer and the water checker receive the inclusive maxima.
            var contiguity = ContiguityChecker.Check(world, zone.BuildMinX, zone.BuildMaxX + 1, minY, maxY + 1,
                zone.BuildMinZ, zone.BuildMaxZ + 1, 0, excl);
            var hull = HullStructureAnalyzer.Analyze(world, zone.BuildMinX, zone.BuildMaxX, zone.BuildMinZ, zone.BuildMaxZ,
                minY, maxY, 16, 0, excl, 0);
            // The footprint is inclusive. For example, BuildMinX 0 and BuildMaxX 9 give a width of
            // 10.
            int requiredDepth = WaterColumnChecker.RequiredDepthForFootprint(zone.BuildMaxX - zone.BuildMinX + 1, zone.BuildMaxZ - zone.BuildMinZ + 1);
            var report = new ReadinessReport
            {
                HullBlocks = contiguity.TotalBlocks,
                Contiguous = contiguity.AllContiguous,
                OrphanBlocks = contiguity.OrphanBlocks,
                OutOfBoundsBlocks = hull.PurpleCount,
                RequiredDepth = requiredDepth,
                Water = WaterColumnChecker.CheckFootprint(world, zone.BuildMinX, zone.BuildMaxX, zone.BuildMinZ, zone.BuildMaxZ, minY - 1, 0, requiredDepth),
                WetCornerCount = FindWetCorners(world, zone).Count,
                Fixtures = CountDormantFixtures(world, zone),
            };
            // Buoyancy is projected only when the hull reaches the ritual's minimum block count.
            // Smaller builds keep the default result.
            if (report.BoatLike)
                report.Buoyancy = BuoyancyProjector.Check(world, zone.BuildMinX, zone.BuildMaxX + 1, minY, maxY + 1,
                    zone.BuildMinZ, zone.BuildMaxZ + 1, 1000.0, 0, excl);
            return report;
        }
    }
}
