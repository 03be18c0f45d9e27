/*
 * Spatial helpers that let entities find, stand on and avoid clipping into chunky ship entities,
 * whose blocks live in a mini-dimension. Ships are found by a horizontal radius scan of loaded
 * entities, either directly or over a retried copy of the collection, or by sub-dimension id
 * through per-side caches. GetDeckTopUnderAt samples five columns under an entity's footprint.
 * Each column uses the ship physics behaviour's top-voxel surface map when present and otherwise
 * falls back to block lookups, and static counters record which path answered. Corner sampling at
 * mid-body and head height counts hull overlap, and TryRecoverFromOverlap nudges the entity in
 * small axis steps to lower that count.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Patches
{
    internal static class ShipwrightProximity
    {
        /// <summary>
        /// Distance is measured in X and Z only, and the Y difference is ignored.
        /// </summary>
        public const double ShipProximityRadiusBlocks = 96.0;

        private const double ShipProximityRadiusSquared = ShipProximityRadiusBlocks * ShipProximityRadiusBlocks;
        /// <summary>
        /// Number of times SnapshotLoadedEntities retries copying before it gives up and returns
        /// null.
        /// </summary>
        private const int SnapshotMaxAttempts = 4;

        public const double StandingYTolerance = 0.6;

        /// <summary>
        /// A deck top is accepted from 1.1 blocks below the feet up to 0.5 blocks above them.
        /// </summary>
        public const double DeckSearchWindowBlocks = 1.1;
        public const double DeckUpwardTolerance = 0.5;

        /// <summary>
        /// SampleColumn bumps one of these per sampled column. The Chisel counters track the
        /// surface-map path (accepted, out of window, no entry), and the Legacy counters track the
        /// block fallback. ResetColumnDiagnostics zeroes them.
        /// </summary>
        public static long Diag_ColumnChiselAccept;
        public static long Diag_ColumnChiselRejectFell;
        public static long Diag_ColumnChiselEmptyFell;
        public static long Diag_ColumnLegacyHit;
        public static long Diag_ColumnLegacyMiss;

        /// <summary>
        /// HasStepUpOrClimbAhead raises its deck probe by this much to find a ledge the entity
        /// could step onto.
        /// </summary>
        public const double StepUpScanHeight = 0.7;
        /// <summary>
        /// Ship motion under a magnitude of 0.001 per axis-combined step counts as stationary,
        /// which disables the directional guard.
        /// </summary>
        private const double ShipMotionNoiseFloorSquared = 1e-6;

        /// <summary>
        /// Also used as the inward inset for footprint corners, so an entity touching a wall
        /// edge-on does not count as overlapping.
        /// </summary>
        private const double RecoveryStepSize = 0.05;
        private const int RecoveryMaxIterations = 4;

        internal enum OverlapRecoveryOutcome
        {
            NotNeeded = 0,
            FullySuccessful,
            PartiallySuccessful,
            NoImprovement,
            DirectionallyVetoed,
        }

        /// <summary>
        /// Client and server hold separate entity instances, so each side gets its own cache keyed
        /// by subDimensionId.
        /// </summary>
        private static readonly ConcurrentDictionary<int, EntityChunkyShip> ClientShipBySubDimId = new ConcurrentDictionary<int, EntityChunkyShip>();
        private static readonly ConcurrentDictionary<int, EntityChunkyShip> ServerShipBySubDimId = new ConcurrentDictionary<int, EntityChunkyShip>();

        /// <summary>
        /// Iterates the live LoadedEntities collection, whereas FindNearbyShipsThreadSafe iterates
        /// a copy. Returns null, not an empty list, when no ship qualifies or the world is neither
        /// client nor server. For example, a ship at dx=60, dz=80 gives 10000, which is above 9216,
        /// so it is excluded.
        /// </summary>
        public static List<EntityChunkyShip> FindNearbyShips(IWorldAccessor world, double centerX, double centerZ)
        {
            ICollection<Entity> entities;
            if (world is Vintagestory.API.Server.IServerWorldAccessor serverWorld) entities = serverWorld.LoadedEntities.Values;
            else if (world is IClientWorldAccessor clientWorld) entities = clientWorld.LoadedEntities.Values;
            else return null;
            List<EntityChunkyShip> result = null;
            foreach (Entity entity in entities)
            {
                if (entity is not EntityChunkyShip ship) continue;
                double dx = ship.Pos.X - centerX;
                double dz = ship.Pos.Z - centerZ;
                if (dx * dx + dz * dz > ShipProximityRadiusSquared) continue;
                (result ??= new List<EntityChunkyShip>()).Add(ship);
            }
            return result;
        }

        /// <summary>
        /// Same filter as FindNearbyShips, but run over a copy from SnapshotLoadedEntities. It
        /// returns null both when the copy fails and when no ship is in range.
        /// </summary>
        public static List<EntityChunkyShip> FindNearbyShipsThreadSafe(IWorldAccessor world, double centerX, double centerZ)
        {
            var snapshot = SnapshotLoadedEntities(world);
            if (snapshot == null) return null;
            List<EntityChunkyShip> result = null;
            foreach (Entity entity in snapshot)
            {
                if (entity is not EntityChunkyShip ship) continue;
                double dx = ship.Pos.X - centerX;
                double dz = ship.Pos.Z - centerZ;
                if (dx * dx + dz * dz > ShipProximityRadiusSquared) continue;
                (result ??= new List<EntityChunkyShip>()).Add(ship);
            }
            return result;
        }

        private static List<Entity> SnapshotLoadedEntities(IWorldAccessor world)
        {
            ICollection<Entity> live;
            if (world is Vintagestory.API.Server.IServerWorldAccessor serverWorld) live = serverWorld.LoadedEntities.Values;
            else if (world is IClientWorldAccessor clientWorld) live = clientWorld.LoadedEntities.Values;
            else return null;
            // A copy interrupted by a change to the collection can throw these exceptions; each
            // one counts as a failed attempt and is retried.
            for (int attempt = 0; attempt < SnapshotMaxAttempts; attempt++)
            {
                try { return new List<Entity>(live); }
                catch (InvalidOperationException) { continue; }
                catch (ArgumentException) { continue; }
            }
            return null;
        }

        /// <summary>
        /// Serves from the cache when the entry is still valid, otherwise drops it and rescans a
        /// snapshot. The rescan writes every ship that has a dimension into the cache, so one scan
        /// refreshes other ids too. A miss is not cached, so repeated lookups of an absent id
        /// rescan each time.
        /// </summary>
        public static EntityChunkyShip FindShipBySubDimensionId(IWorldAccessor world, int subDimensionId)
        {
            bool isServer = world is Vintagestory.API.Server.IServerWorldAccessor;
            bool isClient = world is IClientWorldAccessor;
            if (!isServer && !isClient) return null;
            var cache = isServer ? ServerShipBySubDimId : ClientShipBySubDimId;
            if (cache.TryGetValue(subDimensionId, out EntityChunkyShip cached))
            {
                if (IsIndexEntryStillValid(cached, world, subDimensionId)) return cached;
                cache.TryRemove(subDimensionId, out _);
            }
            var entities = SnapshotLoadedEntities(world);
            if (entities == null) return null;
            EntityChunkyShip match = null;
            for (int i = 0; i < entities.Count; i++)
            {
                if (entities[i] is not EntityChunkyShip ship) continue;
                if (ship.Dimension == null) continue;
                cache[ship.Dimension.subDimensionId] = ship;
                // If two ships share an id, the later one in the snapshot wins both the cache slot
                // and the match.
                if (ship.Dimension.subDimensionId == subDimensionId) match = ship;
            }
            return match;
        }

        /// <summary>
        /// An entry is stale if the ship belongs to another world instance, has lost its dimension,
        /// or now reports a different id.
        /// </summary>
        private static bool IsIndexEntryStillValid(EntityChunkyShip ship, IWorldAccessor world, int subDimensionId)
        {
            if (ship == null) return false;
            if (ship.World != world) return false;
            var dim = ship.Dimension;
            return dim != null && dim.subDimensionId == subDimensionId;
        }

        public static void ClearShipIndex()
        {
            ClientShipBySubDimId.Clear();
            ServerShipBySubDimId.Clear();
        }

        public static void ResetColumnDiagnostics()
        {
            Diag_ColumnChiselAccept = 0;
            Diag_ColumnChiselRejectFell = 0;
            Diag_ColumnChiselEmptyFell = 0;
            Diag_ColumnLegacyHit = 0;
            Diag_ColumnLegacyMiss = 0;
        }

        public static bool IsStandingOn(Entity entity, EntityChunkyShip ship)
        {
            // Standing means at least one sampled column found a deck top within the window.
            return !double.IsNaN(GetDeckTopUnder(entity, ship));
        }

        public static double GetDeckTopUnder(Entity entity, EntityChunkyShip ship)
        {
            var pos = entity.Pos;
            return GetDeckTopUnderAt(pos.X, pos.Y, pos.Z, entity.SelectionBox, ship);
        }

        /// <summary>
        /// Samples the centre plus four corners, inset 0.05 from the selection box, or at ±0.25
        /// when no box is given. Returns the highest accepted deck-top world Y, or NaN when no
        /// column qualifies.
        /// </summary>
        public static double GetDeckTopUnderAt(double worldX, double feetY, double worldZ, Cuboidf selectionBox, EntityChunkyShip ship)
        {
            var dim = ship.Dimension;
            if (dim == null) return double.NaN;
            double xMin = selectionBox != null ? selectionBox.X1 + RecoveryStepSize : -0.25;
            double xMax = selectionBox != null ? selectionBox.X2 - RecoveryStepSize : +0.25;
            double zMin = selectionBox != null ? selectionBox.Z1 + RecoveryStepSize : -0.25;
            double zMax = selectionBox != null ? selectionBox.Z2 - RecoveryStepSize : +0.25;
            var surface = ship.GetBehavior<RenteVo.Shipwright.Behaviors.EntityBehaviorShipPhysics>()?.LatestSurface;
            double maxDeckTop = double.NaN;
            SampleColumn(dim, surface, worldX, feetY, worldZ, ref maxDeckTop);
            SampleColumn(dim, surface, worldX + xMin, feetY, worldZ + zMin, ref maxDeckTop);
            SampleColumn(dim, surface, worldX + xMin, feetY, worldZ + zMax, ref maxDeckTop);
            SampleColumn(dim, surface, worldX + xMax, feetY, worldZ + zMin, ref maxDeckTop);
            SampleColumn(dim, surface, worldX + xMax, feetY, worldZ + zMax, ref maxDeckTop);
            return maxDeckTop;
        }

        private static void SampleColumn(IMiniDimension dim, Util.HullSurfaceResult surface, double worldX, double feetY, double worldZ, ref double maxDeckTop)
        {
            // Surface-map path: converts the point to mini-dimension local space, takes it
            // relative to the dimension's current X/Z, floors it to a voxel column and looks it up
            // with y=0. For example, with feetY 70.2 and a top at world Y 70.0, the top lies
            // inside [69.1, 70.7] and is accepted.
            if (surface != null && surface.SolidVoxelCount > 0)
            {
                var shipPos = dim.CurrentPos;
                var localPos = Util.MiniDimCoords.WorldToLocal(new Vec3d(worldX, feetY, worldZ), dim);
                double localCenterX = shipPos.X;
                double localCenterZ = shipPos.Z;
                int vx = (int)System.Math.Floor(localPos.X - localCenterX);
                int vz = (int)System.Math.Floor(localPos.Z - localCenterZ);
                long key = Util.HullSurfaceIntegrator.PackKey(vx, 0, vz);
                if (surface.TopVoxelShipRelativeY.TryGetValue(key, out double topShipRelY))
                {
                    double topWorldY = shipPos.Y + topShipRelY;
                    if (topWorldY <= feetY + DeckUpwardTolerance && topWorldY >= feetY - DeckSearchWindowBlocks)
                    {
                        if (double.IsNaN(maxDeckTop) || topWorldY > maxDeckTop) maxDeckTop = topWorldY;
                        Diag_ColumnChiselAccept++;
                        return;
                    }
                    // An out-of-window or missing surface entry does not end the column; control
                    // falls through to the block lookup below.
                    Diag_ColumnChiselRejectFell++;
                }
                else
                {
                    Diag_ColumnChiselEmptyFell++;
                }
            }

            double dimBaseY = dim.CurrentPos.Y;
            // Block fallback: starts one block below the block containing feetY + 0.5 and walks
            // down at most three blocks. With a base Y of 64 and feetY 70.2, this gives floor(6.7)
            // - 1 = 5, a deck surface of 70, and a sample at 69.5. The next block's surface, 69,
            // is below 69.1, so it misses there.
            int approxTopInt = (int)System.Math.Floor(feetY + DeckUpwardTolerance - dimBaseY) - 1;
            for (int i = 0; i < 3; i++)
            {
                int blockY = approxTopInt - i;
                double deckSurfaceY = dimBaseY + blockY + 1.0;
                if (deckSurfaceY < feetY - DeckSearchWindowBlocks) { Diag_ColumnLegacyMiss++; return; }
                // Sampling the block's middle rather than its edge keeps the world-to-block
                // conversion clear of boundary rounding.
                double sampleWorldY = dimBaseY + blockY + 0.5;
                if (!SampleHullAt(dim, worldX, sampleWorldY, worldZ)) continue;
                if (double.IsNaN(maxDeckTop) || deckSurfaceY > maxDeckTop) maxDeckTop = deckSurfaceY;
                Diag_ColumnLegacyHit++;
                return;
            }
            Diag_ColumnLegacyMiss++;
        }

        /// <summary>
        /// Reads only the solid layer; a missing block or id 0 counts as empty.
        /// </summary>
        private static bool SampleHullAt(IMiniDimension dim, double worldX, double worldY, double worldZ)
        {
            var bp = Util.MiniDimCoords.WorldToBlockPos(new Vec3d(worldX, worldY, worldZ), dim);
            var block = dim.GetBlockOrNull(bp.X, bp.InternalY, bp.Z, layer: BlockLayersAccess.Solid);
            return block != null && block.BlockId != 0;
        }

        /// <summary>
        /// Step-up means the raised probe, using a ±0.25 footprint, finds a deck more than 0.05
        /// above the current one and no higher than feetY + 0.75. Climbable means a solid block at
        /// feetY + 0.5 has Climbable set. Both outs can be true. With no dimension, both are false
        /// and the method returns false.
        /// </summary>
        public static bool HasStepUpOrClimbAhead(double worldX, double feetY, double worldZ, EntityChunkyShip ship, double currentDeckTopY, out bool isStepUp, out bool isClimbable)
        {
            isStepUp = false;
            isClimbable = false;
            var dim = ship.Dimension;
            if (dim == null) return false;
            double aheadTopY = GetDeckTopUnderAt(worldX, feetY + StepUpScanHeight, worldZ, null, ship);
            if (!double.IsNaN(aheadTopY) && !double.IsNaN(currentDeckTopY) && aheadTopY > currentDeckTopY + RecoveryStepSize && aheadTopY <= feetY + StepUpScanHeight + RecoveryStepSize)
            {
                isStepUp = true;
            }
            var bp = Util.MiniDimCoords.WorldToBlockPos(new Vec3d(worldX, feetY + 0.5, worldZ), dim);
            var block = dim.GetBlockOrNull(bp.X, bp.InternalY, bp.Z, layer: BlockLayersAccess.Solid);
            if (block != null && block.BlockId != 0 && block.Climbable) isClimbable = true;
            return isStepUp || isClimbable;
        }

        internal static bool WouldSnapTargetOverlapShip(Entity entity, EntityChunkyShip ship, double targetX, double targetZ)
        {
            return CountAabbCornersOverlappingShip(entity, ship, targetX, targetZ) > 0;
        }

        /// <summary>
        /// Returns 0 to 8 hits: four inset footprint corners, each tested at mid-body height and
        /// 0.1 below the head. X/Z come from the target while Y comes from the entity's current
        /// feet. Without a selection box, a 0.6-wide, 1.8-tall box is assumed.
        /// </summary>
        internal static int CountAabbCornersOverlappingShip(Entity entity, EntityChunkyShip ship, double targetX, double targetZ)
        {
            var dim = ship.Dimension;
            if (dim == null) return 0;
            var cb = entity.SelectionBox;
            double xMin = cb != null ? cb.X1 : -0.3;
            double xMax = cb != null ? cb.X2 : +0.3;
            double zMin = cb != null ? cb.Z1 : -0.3;
            double zMax = cb != null ? cb.Z2 : +0.3;
            double yMin = cb != null ? cb.Y1 : 0.0;
            double yMax = cb != null ? cb.Y2 : 1.8;
            xMin += RecoveryStepSize;
            xMax -= RecoveryStepSize;
            zMin += RecoveryStepSize;
            zMax -= RecoveryStepSize;
            double feetY = entity.Pos.Y;
            double midWorldY = feetY + (yMin + yMax) * 0.5;
            double headWorldY = feetY + yMax - 0.1;
            int hits = 0;
            for (int c = 0; c < 4; c++)
            {
                // Bit 0 of c picks the X side and bit 1 picks the Z side, so the four values cover
                // every corner once.
                double dxC = ((c & 1) == 0) ? xMin : xMax;
                double dzC = ((c & 2) == 0) ? zMin : zMax;
                if (SampleHullAt(dim, targetX + dxC, midWorldY, targetZ + dzC)) hits++;
                if (SampleHullAt(dim, targetX + dxC, headWorldY, targetZ + dzC)) hits++;
            }
            return hits;
        }

        /// <summary>
        /// Greedy search from the current position: each iteration tries +x, -x, +z and -z steps of
        /// 0.05 and keeps the first strictly lowest count. For example, an initial count of 2, then
        /// 1 after +x, then 0 after another +x, moves the entity 0.1 in X and returns
        /// FullySuccessful. The position is written only when the count improved.
        /// </summary>
        internal static OverlapRecoveryOutcome TryRecoverFromOverlap(Entity entity, EntityChunkyShip ship, int initialCount, double shipMotionX, double shipMotionZ, bool directionalGuardEnabled, out double appliedDx, out double appliedDz, out int finalCount)
        {
            appliedDx = 0;
            appliedDz = 0;
            finalCount = initialCount;
            if (initialCount <= 0) return OverlapRecoveryOutcome.NotNeeded;
            double origX = entity.Pos.X;
            double origZ = entity.Pos.Z;
            double cx = origX, cz = origZ;
            int bestCount = initialCount;
            double motionSq = shipMotionX * shipMotionX + shipMotionZ * shipMotionZ;
            bool directionalGuardActive = directionalGuardEnabled && motionSq > ShipMotionNoiseFloorSquared;
            bool vetoed = false;
            for (int iter = 0; iter < RecoveryMaxIterations; iter++)
            {
                int iterBestCount = bestCount;
                double iterBestStepX = 0.0, iterBestStepZ = 0.0;
                int c;
                c = CountAabbCornersOverlappingShip(entity, ship, cx + RecoveryStepSize, cz);
                if (c < iterBestCount) { iterBestCount = c; iterBestStepX = RecoveryStepSize; iterBestStepZ = 0; }
                c = CountAabbCornersOverlappingShip(entity, ship, cx - RecoveryStepSize, cz);
                if (c < iterBestCount) { iterBestCount = c; iterBestStepX = -RecoveryStepSize; iterBestStepZ = 0; }
                c = CountAabbCornersOverlappingShip(entity, ship, cx, cz + RecoveryStepSize);
                if (c < iterBestCount) { iterBestCount = c; iterBestStepX = 0; iterBestStepZ = RecoveryStepSize; }
                c = CountAabbCornersOverlappingShip(entity, ship, cx, cz - RecoveryStepSize);
                if (c < iterBestCount) { iterBestCount = c; iterBestStepX = 0; iterBestStepZ = -RecoveryStepSize; }
                // No neighbour is strictly better, so searching further from this point cannot
                // help.
                if (iterBestCount >= bestCount) break;
                // When the ship is moving and the guard is on, a best step pointing against the
                // ship's motion stops the search. That step is not applied, but earlier steps are
                // kept if they reduced the count.
                if (directionalGuardActive)
                {
                    double dot = iterBestStepX * shipMotionX + iterBestStepZ * shipMotionZ;
                    if (dot < 0.0) { vetoed = true; break; }
                }
                cx += iterBestStepX;
                cz += iterBestStepZ;
                bestCount = iterBestCount;
                if (bestCount == 0) break;
            }
            // Reported even when the position is not written; on NoImprovement, both deltas are 0
            // because no step was accepted.
            appliedDx = cx - origX;
            appliedDz = cz - origZ;
            finalCount = bestCount;
            if (vetoed)
            {
                if (bestCount < initialCount)
                {
                    entity.Pos.X = cx;
                    entity.Pos.Z = cz;
                }
                return OverlapRecoveryOutcome.DirectionallyVetoed;
            }
            if (bestCount == 0)
            {
                entity.Pos.X = cx;
                entity.Pos.Z = cz;
                return OverlapRecoveryOutcome.FullySuccessful;
            }
            if (bestCount < initialCount)
            {
                entity.Pos.X = cx;
                entity.Pos.Z = cz;
                return OverlapRecoveryOutcome.PartiallySuccessful;
            }
            return OverlapRecoveryOutcome.NoImprovement;
        }
    }
}
