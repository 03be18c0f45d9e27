/*
 * Samples climate, rain-map height and sky exposure for block entities that may sit inside a
 * ship's mini-dimension. A position whose sub-dimension id is at least 1000000 is resolved to its
 * ship. Climate and rain-map reads are then taken at the ship's rendered dimension-0 world
 * position; otherwise they are taken at the position itself. Sky exposure on a ship is decided by
 * scanning the ship's own block column for a roof instead of the world rain map. Each public
 * sampler reports its read to BeTickDiagnosticTrace with the ship id, or -1 when there is no ship.
 * A block read that tolerates exceptions counts each caught exception in a shared counter.
 */
using RenteVo.Shipwright.Behaviors;
using System.Threading;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Util
{
    public static class MiniDimSampleHelper
    {
        /// <summary>
        /// Column height in blocks used by both scans: upward from the block entity for sky
        /// exposure, and downward from 32 to 0 (33 cells) for the roof search.
        /// </summary>
        private const int ColumnScanCeilingBlocks = 32;

        /// <summary>
        /// Incremented only through Interlocked.Increment in GetBlockOrNullThreadSafe, so
        /// concurrent failing reads are all counted.
        /// </summary>
        public static long DiagOffThreadReadThrew;

        /// <summary>
        /// Returns null for a null world or position; beClass only labels the trace row and does
        /// not affect the result.
        /// </summary>
        public static ClimateCondition GetClimateForBe(IWorldAccessor world, BlockPos bePos,
            EnumGetClimateMode mode, double totalDays, string beClass = "")
        {
            if (world == null || bePos == null) return null;
            BlockPos firstPass; long shipId;
            if (TryGetRenderedDim0Pos(world, bePos, out firstPass, out shipId))
            {
                ClimateCondition cc = world.BlockAccessor.GetClimateAt(firstPass, mode, totalDays);
                BeTickDiagnosticTrace.EmitSampleRead(beClass, bePos.GetHashCode(), "climate",
                    bePos, new Vec3d(firstPass.X, firstPass.Y, firstPass.Z), cc, null, null, null, shipId);
                return cc;
            }
            // Also reached for ship positions whose ship cannot be resolved; shipId is still -1
            // then, because TryGetRenderedDim0Pos sets it only after the ship is found.
            ClimateCondition cc2 = world.BlockAccessor.GetClimateAt(bePos, mode, totalDays);
            BeTickDiagnosticTrace.EmitSampleRead(beClass, bePos.GetHashCode(), "climate",
                bePos, new Vec3d(bePos.X, bePos.Y, bePos.Z), cc2, null, null, null, shipId);
            return cc2;
        }

        /// <summary>
        /// Current values (NowValues) with totalDays 0 and an empty trace label.
        /// </summary>
        public static ClimateCondition GetClimateForBe(IWorldAccessor world, BlockPos bePos)
        {
            return GetClimateForBe(world, bePos, EnumGetClimateMode.NowValues, 0, "");
        }

        /// <summary>
        /// Uses the same ship-to-world routing as GetClimateForBe; returns 0 for a null world or
        /// position.
        /// </summary>
        public static int GetRainMapHeightForBe(IWorldAccessor world, BlockPos bePos, string beClass = "")
        {
            if (world == null || bePos == null) return 0;
            BlockPos firstPass; long shipId;
            if (TryGetRenderedDim0Pos(world, bePos, out firstPass, out shipId))
            {
                int h = world.BlockAccessor.GetRainMapHeightAt(firstPass);
                BeTickDiagnosticTrace.EmitSampleRead(beClass, bePos.GetHashCode(), "rainmap",
                    bePos, new Vec3d(firstPass.X, firstPass.Y, firstPass.Z), null, null, h, null, shipId);
                return h;
            }
            int h2 = world.BlockAccessor.GetRainMapHeightAt(bePos);
            BeTickDiagnosticTrace.EmitSampleRead(beClass, bePos.GetHashCode(), "rainmap",
                bePos, new Vec3d(bePos.X, bePos.Y, bePos.Z), null, null, h2, null, shipId);
            return h2;
        }

        /// <summary>
        /// Returns false on null input. Off-ship, a block is exposed when the rain-map height is at
        /// or below it: with a rain map of 70, Y 70 is exposed and Y 69 is not. A ship position
        /// whose ship cannot be resolved reports true.
        /// </summary>
        public static bool IsBeSkyExposed(IWorldAccessor world, BlockPos bePos, string beClass = "")
        {
            if (world == null || bePos == null) return false;
            int subDimId = Dimensions.SubDimensionIdForPos(bePos.X, bePos.Z);
            if (subDimId < 1000000)
            {
                int rainMapY0 = world.BlockAccessor.GetRainMapHeightAt(bePos);
                bool isSkyExposed = rainMapY0 <= bePos.Y;
                BeTickDiagnosticTrace.EmitSampleRead(beClass, bePos.GetHashCode(), "sky_exposure",
                    bePos, new Vec3d(bePos.X, bePos.Y, bePos.Z), null, null, rainMapY0, isSkyExposed, -1L);
                return isSkyExposed;
            }

            EntityChunkyShip ship;
            if (!BlockPosShipResolver.TryGetShipBySubDimId(world, subDimId, out ship) || ship?.Dimension == null)
            {
                BeTickDiagnosticTrace.EmitSampleRead(beClass, bePos.GetHashCode(), "sky_exposure",
                    bePos, new Vec3d(bePos.X, bePos.Y, bePos.Z), null, null, null, true, -1L);
                return true;
            }

            IMiniDimension dim = ship.Dimension;

            // Only X and Z come from bePos; Y is rewritten on every step and dimension 1 is
            // applied again before InternalY is read.
            BlockPos probe = new BlockPos(bePos.X, 0, bePos.Z, 1);
            bool roofed = false;
            for (int dy = 1; dy <= ColumnScanCeilingBlocks; dy++)
            {
                probe.Y = bePos.Y + dy;
                probe.SetDimension(1);

                Block above = dim.GetBlockOrNull(probe.X, probe.InternalY, probe.Z, 4);
                // Scans dy 1..32, so the block entity's own cell is never tested; the first
                // non-air block solid on its bottom face counts as a roof and ends the scan.
                if (above != null && above.BlockId != 0 && above.SideSolid[BlockFacing.DOWN.Index])
                {
                    roofed = true;
                    break;
                }
            }

            BeTickDiagnosticTrace.EmitSampleRead(beClass, bePos.GetHashCode(), "sky_exposure",
                bePos, new Vec3d(bePos.X, bePos.Y, bePos.Z), null, null, null, !roofed,
                ship.EntityId);

            return !roofed;
        }

        /// <summary>
        /// Yields 0 when the climate is null, which includes a null world or position.
        /// </summary>
        public static float GetPrecipitationForBe(IWorldAccessor world, BlockPos bePos)
        {
            return GetClimateForBe(world, bePos)?.Rainfall ?? 0f;
        }

        /// <summary>
        /// On failure it outputs bePos unchanged and -1, so callers can sample bePos directly. On
        /// success X, InternalY and Z pass through MiniDimCoords.OffsetToWorld and are floored into
        /// a dimension-0 position.
        /// </summary>
        private static bool TryGetRenderedDim0Pos(IWorldAccessor world, BlockPos bePos,
            out BlockPos renderedDim0Pos, out long shipEntityId)
        {
            renderedDim0Pos = bePos;
            shipEntityId = -1;
            int subDimId = Dimensions.SubDimensionIdForPos(bePos.X, bePos.Z);
            if (subDimId < 1000000) return false;
            EntityChunkyShip ship;
            if (!BlockPosShipResolver.TryGetShipBySubDimId(world, subDimId, out ship) || ship?.Dimension == null) return false;
            shipEntityId = ship.EntityId;
            Vec3d renderedDim0Vec = MiniDimCoords.OffsetToWorld(bePos.X, bePos.InternalY, bePos.Z, ship.Dimension);
            // Floor rather than an int cast, so negative coordinates round down: -0.3 becomes -1,
            // not 0.
            renderedDim0Pos = new BlockPos(
                (int)System.Math.Floor(renderedDim0Vec.X),
                (int)System.Math.Floor(renderedDim0Vec.Y),
                (int)System.Math.Floor(renderedDim0Vec.Z),
                0);
            return true;
        }

        /// <summary>
        /// Converts the world XZ, at the ship's current height, to local space and subtracts the
        /// ship position to get a local block column. It scans that column top-down and reports the
        /// world Y of the cell just above the highest block that is solid on its bottom face.
        /// Returns false with worldRoofY 0 for null input or when no such block is found.
        /// </summary>
        public static bool TryGetShipRoofYAtWorldXZ(IWorldAccessor world,
            double worldX, double worldZ, EntityChunkyShip ship, out int worldRoofY)
        {
            worldRoofY = 0;
            if (world == null || ship == null) return false;
            IMiniDimension dim = ship.Dimension;
            if (dim == null) return false;

            EntityPos shipPos = dim.CurrentPos;
            Vec3d probeWorld = new Vec3d(worldX, shipPos.Y, worldZ);
            Vec3d probeLocalVec = MiniDimCoords.WorldToLocal(probeWorld, dim);
            int localBx = (int)System.Math.Floor(probeLocalVec.X - shipPos.X);
            int localBz = (int)System.Math.Floor(probeLocalVec.Z - shipPos.Z);

            BlockPos probe = new BlockPos(localBx, 0, localBz, 0);
            dim.AdjustPosForSubDimension(probe);
            probe.SetDimension(1);

            int localYBase = probe.Y;
            int underHullIdx = -1;
            // Scanning from the top means the highest qualifying block wins, not the first one
            // above the base.
            for (int dy = ColumnScanCeilingBlocks; dy >= 0; dy--)
            {
                probe.Y = localYBase + dy;
                // An exception during the read comes back as null and is treated like air.
                Block b = GetBlockOrNullThreadSafe(dim, probe.X, probe.InternalY, probe.Z, 4);
                if (b != null && b.BlockId != 0 && b.SideSolid[BlockFacing.DOWN.Index])
                {
                    underHullIdx = dy;
                    break;
                }
            }
            if (underHullIdx < 0) return false;

            // The cell one above the hit is converted, so the reported Y is the surface standing
            // on the roof, not the roof block itself.
            Vec3d roofWorld = MiniDimCoords.LocalArrayToWorld(localBx, underHullIdx + 1, localBz, dim);
            worldRoofY = (int)System.Math.Floor(roofWorld.Y);
            return true;
        }

        /// <summary>
        /// Any exception from GetBlockOrNull returns null after bumping DiagOffThreadReadThrew, so
        /// callers cannot tell a failed read from an empty cell.
        /// </summary>
        public static Block GetBlockOrNullThreadSafe(IMiniDimension dim, int x, int internalY, int z, int layer)
        {
            try
            {
                return dim.GetBlockOrNull(x, internalY, z, layer);
            }
            catch (System.Exception)
            {
                Interlocked.Increment(ref DiagOffThreadReadThrew);
                return null;
            }
        }
    }
}
