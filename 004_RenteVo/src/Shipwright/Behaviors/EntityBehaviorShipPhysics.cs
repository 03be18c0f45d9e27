using System.Collections.Generic;
using System.Reflection;
using RenteVo.Shipwright.Rooms;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.Common;

namespace RenteVo.Shipwright.Behaviors
{
    /// <summary>
    /// Server-side buoyancy + vertical-velocity behavior for EntityChunkyShip.
    /// Integrates hull volume + masses every server game tick and hands the resulting
    /// vertical displacement to EntityBehaviorShipTerrainCollision (or writes
    /// entity.Pos.Y directly when that behavior is missing). While the ship is
    /// settling, drives entity.Pos.Y toward the settling target instead.
    /// </summary>
    public class EntityBehaviorShipPhysics : EntityBehavior
    {
        public const string Name = "shipphysics";

        private BuoyancyConfig _buoyancyConfig;
        private EntityChunkyShip _ship;
        private IMiniDimension _miniDim;

        // --- Cached inputs used in OnGameTick ---
        private FieldInfo _totalMassField;
        private int _tickCounter;
        private const int HULL_BOUNDS_REFRESH_TICKS = 100;
        private bool _hullBoundsInitialized;

        // --- Settling ---
        //
        // When EntityChunkyShip.IsSettling is set, this behavior short-circuits:
        // it skips buoyancy integration entirely and instead drives Entity.Pos.Y
        // toward EntityChunkyShip.SettlingTargetY.
        //
        // Three phases per settle:
        //   1. Hold     — sit still while SettlingHoldSecondsRemaining counts down.
        //   2. Descent  — linear movement at SettleDescentRateBlocksPerSec.
        //   3. Ease-out — within SettleEaseOutDistanceBlocks of the target, the
        //                 rate is scaled down linearly so the ship stops
        //                 gradually rather than snapping.
        /// <summary>Descent rate during settle, blocks/second. See settle-phase comment.</summary>
        private const double SettleDescentRateBlocksPerSec = 1.5;
        /// <summary>Distance from target at which the descent starts easing out, blocks.</summary>
        private const double SettleEaseOutDistanceBlocks = 1.0;
        /// <summary>Distance from target at which the settle is considered "arrived," blocks.</summary>
        private const double SettleSnapToleranceBlocks = 0.05;
        /// <summary>How long the ship sits before descent begins.</summary>
        public const double SettleHoldDurationSeconds = 8.0;

        // --- Occupant hysteresis ---
        //
        // While any player has been over the hull within the last
        // OccupantHysteresisMs, buoyancy-driven vertical motion is suppressed
        // (outside the ship's launch grace). Empty ships move normally.
        private long? _lastOccupantSeenMs;
        public const long OccupantHysteresisMs = 10000L;

        private int _hullSearchRadiusXZ = 64;
        private int _hullSearchRadiusY = 64;
        private int _maxDepthBelowSeaLevel = 10;

        public override string PropertyName() => Name;

        /// <summary>Net vertical velocity, blocks/second. Positive = upward.</summary>
        public double VerticalVelocity { get; private set; }

        /// <summary>Last tick's total displaced volume, in blocks.</summary>
        public double LastDisplacedVolumeBlocks { get; private set; }

        public double CurrentWaveAmplitude { get; protected set; }

        /// <summary>Hull bounds derived from non-air blocks in the mini-dimension. Null if the mini-dim has no blocks or hasn't been initialized yet.</summary>
        public Cuboidi HullBounds { get; private set; }

        /// <summary>
        /// Kg adjustment to apply to the raw mass to get a true mass estimate for buoyancy.
        /// Computed at hull-bounds recompute time from chiseled blocks: the true mass of their
        /// voxel content minus the mass the grid blocks were counted with. Negative for ships
        /// with light chisel content.
        /// </summary>
        public double ChiselMassCorrectionKg { get; private set; }

        /// <summary>Number of chiseled blocks discovered by the last hull-bounds recompute.</summary>
        public int LastChiselBeCount { get; private set; }

        /// <summary>True mass from chiseled blocks alone in the last recompute.</summary>
        public double LastChiselTrueMassKg { get; private set; }

        /// <summary>Last tick's net displacement adjustment from chiseled content, m³.</summary>
        public double LastChiselDisplacementCorrectionM3 { get; private set; }

        /// <summary>Sum of all chiseled-block voxel volumes in m³ from the last recompute.</summary>
        public double LastChiselTotalVoxelVolumeM3 { get; private set; }

        /// <summary>Mini-dim's mass-weighted CenterOfMass as of the last tick.</summary>
        public Vec3d LastCenterOfMass { get; private set; }

        /// <summary>Hull surface built at the last hull-bounds refresh.</summary>
        public HullSurfaceResult LatestSurface { get; private set; }

        /// <summary>Last observed total mass from the mini-dim, in kg (raw mass × 1000).</summary>
        public double LastTotalMassKg { get; private set; } = double.NaN;

        /// <summary>Last observed corrected mass (LastTotalMassKg + ChiselMassCorrectionKg, at least 1 kg) used for buoyancy.</summary>
        public double LastCorrectedMassKg { get; private set; } = double.NaN;

        /// <summary>
        /// True when the ship's displaced volume exceeds half a block.
        /// Returns true when physics hasn't computed yet, since we don't know otherwise.
        /// </summary>
        public bool IsAfloat
        {
            get
            {
                // Before the first physics tick the mass is NaN, so the ship reports afloat rather
                // than grounded.
                if (double.IsNaN(LastCorrectedMassKg)) return true;
                return LastDisplacedVolumeBlocks > 0.5;
            }
        }

        /// <summary>
        /// Displaced volume × 1000 relative to the corrected mass. 0 when the mass is unknown
        /// or at most 1 kg. Diagnostic only.
        /// </summary>
        public double DisplacementFraction
        {
            get
            {
                // The 1 kg guard matches the mass floor applied in OnGameTick, so this never
                // divides by zero. Example: 2.5 blocks displaced at 2000 kg gives 2500 / 2000 =
                // 1.25.
                if (double.IsNaN(LastCorrectedMassKg) || LastCorrectedMassKg <= 1.0) return 0;
                return (LastDisplacedVolumeBlocks * 1000.0) / LastCorrectedMassKg;
            }
        }

        /// <summary>Displacement contributed by enclosed air pockets in the last tick.</summary>
        public double LastCavityDisplacedVolumeM3 { get; private set; }

        /// <summary>Count of sealed air-pocket cells in the last tick.</summary>
        public int LastCavityCellCount { get; private set; }

        /// <summary>Volume of flooded cells in the hull interior in the last tick. Not subtracted from buoyancy.</summary>
        public double LastFloodedVolumeM3 { get; private set; }

        /// <summary>Count of flooded cells in the hull interior. Pairs with LastFloodedVolumeM3.</summary>
        public int LastFloodedCellCount { get; private set; }

        public EntityBehaviorShipPhysics(Entity entity) : base(entity) { }

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);

            _ship = entity as EntityChunkyShip;
            if (_ship == null)
            {
                entity.World.Logger.Warning(
                    "EntityBehaviorShipPhysics attached to non-EntityChunkyShip entity '{0}'; behavior is a no-op.",
                    entity.Code);
                return;
            }

            var defaults = BuoyancyConfig.Default;
            double waterDensity = attributes["waterDensity"].AsDouble(defaults.WaterDensity);
            double gravity = attributes["gravity"].AsDouble(defaults.Gravity);
            double damping = attributes["dampingFactor"].AsDouble(defaults.DampingFactor);
            double maxAbsVelocity = attributes["maxAbsVelocity"].AsDouble(defaults.MaxAbsVelocity);
            _buoyancyConfig = new BuoyancyConfig(waterDensity, gravity, damping, maxAbsVelocity);
            _hullSearchRadiusXZ = attributes["hullSearchRadiusXZ"].AsInt(_hullSearchRadiusXZ);
            _hullSearchRadiusY = attributes["hullSearchRadiusY"].AsInt(_hullSearchRadiusY);
            _maxDepthBelowSeaLevel = attributes["maxDepthBelowSeaLevel"].AsInt(_maxDepthBelowSeaLevel);

            // The field is non-public, so it is found by reflection once here rather than every
            // tick. Null makes ReadTotalMass return 0, which also skips integration in OnGameTick.
            _totalMassField = typeof(BlockAccessorMovable).GetField(
                "totalMass",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (_totalMassField == null)
            {
                entity.World.Logger.Warning(
                    "EntityBehaviorShipPhysics: could not resolve BlockAccessorMovable.totalMass field via reflection. " +
                    "Ship will be treated as massless (lift will dominate). Check VS version compatibility.");
            }
        }

        public override void OnGameTick(float deltaTime)
        {
            base.OnGameTick(deltaTime);

            // Server-side physics only.
            if (entity.World.Side != EnumAppSide.Server) return;
            if (_ship == null) return;

            // --- Settling short-circuit ---
            //
            // Skip buoyancy entirely and steer Entity.Pos.Y toward the
            // settling target.
            if (_ship.IsSettling)
            {
                // Hold phase — sit still until the hold time has run out.
                if (_ship.SettlingHoldSecondsRemaining > 0)
                {
                    // The hold countdown uses real tick time, so a large deltaTime can take it
                    // below zero. Descent then starts on the next tick.
                    _ship.SettlingHoldSecondsRemaining -= deltaTime;
                    entity.Pos.Motion.Y = 0;
                    VerticalVelocity = 0;
                    return;
                }

                double currentY = entity.Pos.Y;
                double targetY = _ship.SettlingTargetY;
                double dyToTarget = targetY - currentY;
                double distoTarget = System.Math.Abs(dyToTarget);

                // The snap tolerance has to be wider than one tick's eased step near the target.
                // Otherwise the linear ramp would only approach the target and never reach it.
                if (distoTarget < SettleSnapToleranceBlocks)
                {
                    // Arrived — clean up and leave the entity at the target.
                    entity.Pos.Y = targetY;
                    entity.Pos.Motion.Y = 0;
                    _ship.IsSettling = false;
                    VerticalVelocity = 0;
                    // Zeroing the target, together with clearing IsSettling, stops a stale target
                    // being reused on the next settle.
                    _ship.SettlingTargetY = 0;
                    return;
                }

                // Full speed during the descent phase, linear ramp in the
                // ease-out phase.
                double rate = SettleDescentRateBlocksPerSec;
                if (distoTarget < SettleEaseOutDistanceBlocks)
                {
                    // Ease-out: ramp linearly from 100% rate at
                    // distoTarget == SettleEaseOutDistanceBlocks toward 0% at
                    // arrival.
                    rate *= distoTarget / SettleEaseOutDistanceBlocks;
                }
                double visualDeltaY = System.Math.Sign(dyToTarget) * rate * deltaTime;
                // Clamping to dyToTarget lands exactly on the target. The next tick then takes the
                // snap branch and ends the settle.
                if (System.Math.Abs(visualDeltaY) > distoTarget)
                {
                    // Don't overshoot the target on the final tick.
                    visualDeltaY = dyToTarget;
                }

                entity.Pos.Y += visualDeltaY;
                // Motion.Y is derived from the actual step, so a zero deltaTime gives zero motion
                // instead of a division by zero.
                entity.Pos.Motion.Y = deltaTime > 0 ? visualDeltaY / deltaTime : 0;
                VerticalVelocity = entity.Pos.Motion.Y;
                return;
            }

            // The dimension is fetched lazily because it may not exist yet when the entity is
            // initialized. Until it exists, the tick does nothing after settling.
            if (_miniDim == null)
            {
                _miniDim = _ship.Dimension;
                if (_miniDim == null) return;
            }

            // Refresh hull bounds every HULL_BOUNDS_REFRESH_TICKS ticks.
            // Recomputing every tick is too expensive.
            if (!_hullBoundsInitialized || _tickCounter % HULL_BOUNDS_REFRESH_TICKS == 0)
            {
                // The hull bounds must be computed first: the chisel scan and the surface build
                // both iterate over them.
                HullBounds = ComputeHullBounds(_miniDim);
                RecomputeChiselCorrections(_miniDim, HullBounds, entity.World);
                LatestSurface = HullSurfaceIntegrator.Build(_miniDim, HullBounds);
                var terrain = entity.GetBehavior<EntityBehaviorShipTerrainCollision>();
                // The terrain behavior gets the same surface instance so collision and buoyancy
                // read one hull shape.
                if (terrain != null) terrain.LatestSurface = LatestSurface;

                // Fan the surface-changed event out to the per-ship room cache
                // so rooms don't keep reading stale surface data after
                // build/break.
                ShipRoomCache.Instance?.OnHullSurfaceRebuilt(
                    (EntityChunkyShip)entity, LatestSurface, HullBounds);

                _hullBoundsInitialized = true;
            }

            // The counter is incremented after the check, so the first tick (counter 0) also
            // refreshes. A refresh then follows every 100 ticks.
            _tickCounter++;

            // Submersion depth-below-waterline.
            double depthBelowWater = entity.World.SeaLevel - entity.Pos.Y;

            // Wet-hull volume via the mini-dimension block iterator.
            HullVolumeResult hullResult;
            if (HullBounds != null)
            {
                hullResult = HullVolumeIntegrator.Integrate((IBlockAccessor)_miniDim, HullBounds, depthBelowWater);
            }
            else
            {
                hullResult = new HullVolumeResult(0, 0);
            }

            // Chiselled-content displacement correction: each chiselled voxel
            // cuboid's volume × submersion fraction, minus the per-row
            // reference fill.
            double chiselCorrection = ComputeChiselDisplacementCorrectionM3(depthBelowWater);
            LastChiselDisplacementCorrectionM3 = chiselCorrection;

            // Enclosed air pockets add displacement; flooded pockets are
            // reported but not credited to buoyancy.
            double cavityContribution = 0;
            int sealedCells = 0;
            double floodedContribution = 0;
            int floodedCells = 0;
            if (LatestSurface != null && HullBounds != null)
            {
                var cavityResult = EnclosedCavityIntegrator.IntegrateAirPockets(LatestSurface, HullBounds, depthBelowWater);
                // Sealed air-pocket displacement is added to buoyancy unweighted.
                cavityContribution = cavityResult.DisplacedVolumeM3;
                sealedCells = cavityResult.SealedCellCount;
                floodedContribution = cavityResult.FloodedVolumeM3;
                floodedCells = cavityResult.FloodedCellCount;
            }
            LastCavityDisplacedVolumeM3 = cavityContribution;
            LastCavityCellCount         = sealedCells;
            LastFloodedVolumeM3          = floodedContribution;
            LastFloodedCellCount          = floodedCells;

            // The chisel correction can be negative, so the total is clamped at zero to keep
            // buoyancy non-negative.
            double totalDisplacementM3 = System.Math.Max(
                hullResult.DisplacedVolumeBlocks + chiselCorrection + cavityContribution, 0.0);
            LastDisplacedVolumeBlocks = totalDisplacementM3;

            double totalMassKg = ReadTotalMass(_miniDim);
            // The raw mini-dimension mass is scaled by 1000 to get kg, matching the chisel
            // correction's units.
            LastTotalMassKg = totalMassKg * 1000.0;
            double correctedMassKg = System.Math.Max(
                LastTotalMassKg + ChiselMassCorrectionKg,
                1.0); // mass must stay positive for BuoyancyIntegrator's division
            LastCorrectedMassKg = correctedMassKg;

            // Surface the mini-dim's mass-weighted CenterOfMass.
            if (_miniDim is BlockAccessorMovable bam)
            {
                LastCenterOfMass = bam.CenterOfMass;
            }

            // This checks the raw mass, not the corrected one. A ship whose mass can't be read
            // stays still instead of floating on the 1 kg floor.
            if (HullBounds == null || totalMassKg <= 0)
            {
                // No blocks / no mass yet (e.g., just spawned, mini-dim still empty).
                // Don't integrate; just drop any stale velocity.
                VerticalVelocity = 0;
            }
            else
            {
                VerticalVelocity = BuoyancyIntegrator.Step(totalDisplacementM3, correctedMassKg, VerticalVelocity, deltaTime, _buoyancyConfig);

                // --- Occupant hysteresis ---
                //
                // While any player has been over the hull within the last
                // OccupantHysteresisMs, the velocity is snapped to zero and no
                // vertical motion is applied. Skipped during the ship's launch
                // grace.
                bool suppressDescent = false;
                if (entity is EntityChunkyShip shipForHysteresis)
                {
                    bool playerInsideWindow = HasAnyPlayerOverHull(shipForHysteresis);
                    // A missing world falls back to time 0, so an earlier sighting can still be
                    // compared against a consistent value.
                    long currentTimeMs = entity.World?.ElapsedMilliseconds ?? 0;
                    if (playerInsideWindow)
                    {
                        _lastOccupantSeenMs = currentTimeMs;
                    }
                    // Suppression lasts OccupantHysteresisMs after the last sighting, so briefly
                    // stepping off the hull does not release the ship.
                    if (!shipForHysteresis.IsWithinLaunchGrace
                        && _lastOccupantSeenMs.HasValue
                        && (currentTimeMs - _lastOccupantSeenMs.Value) < OccupantHysteresisMs)
                    {
                        suppressDescent = true;
                        VerticalVelocity = 0;
                    }
                }

                double deltaPosY = suppressDescent ? 0.0 : VerticalVelocity * deltaTime;

                // Hand the motion to the terrain-collision behavior, which
                // commits it; fall back to a direct write if the behavior is
                // missing.
                var terrainCollision = entity.GetBehavior<EntityBehaviorShipTerrainCollision>();
                if (terrainCollision != null)
                {
                    // ProposeMotion receives the zero delta even while suppressed, so the
                    // collision behavior still runs each tick.
                    terrainCollision.ProposeMotion(0, deltaPosY, 0, 0f);
                }
                else
                {
                    entity.Pos.Y += deltaPosY;
                }
            }

            // Prevent complete sinking — floor at seaLevel − maxDepth.
            // More than 5 blocks below the floor: teleport the ship back up.
            // Otherwise: snap Pos.Y to the floor. Velocity is cleared either way.
            int minY = entity.World.SeaLevel - _maxDepthBelowSeaLevel;
            // The depth floor runs after both motion paths and also on the no-mass path. Example:
            // sea level 110 with depth 10 gives a floor at Y 100.
            if (entity.Pos.Y < minY)
            {
                // Beyond 5 blocks a plain Pos.Y write is not used; the ship is teleported instead,
                // and the tracking origin is moved to match.
                if (minY - entity.Pos.Y > 5.0 && entity is EntityChunkyShip ship)
                {
                    ship.TeleportToDouble(entity.Pos.X, minY, entity.Pos.Z, null);
                    var trackingPos = ship.Dimension?.selectionTrackingOriginalPos;
                    if (trackingPos != null)
                    {
                        // The tracking origin is integer-valued, so X and Z are truncated toward
                        // zero.
                        trackingPos.X = (int)entity.Pos.X;
                        trackingPos.Y = minY;
                        trackingPos.Z = (int)entity.Pos.Z;
                    }
                }
                else
                {
                    entity.Pos.Y = minY;
                }
                VerticalVelocity = 0;
            }
        }

        /// <summary>
        /// Computes the ship's hull bounds from non-air blocks in the mini-dimension.
        /// Scans a box of the configured search radii around the mini-dim origin.
        /// Returns null if no non-air blocks are found (empty mini-dim).
        /// </summary>
        internal Cuboidi ComputeHullBounds(IMiniDimension dim)
        {
            // We don't have a direct "iterate all blocks in mini-dim" API, so we use
            // a search radius.
            int searchRadiusXZ = _hullSearchRadiusXZ;
            int searchRadiusY = _hullSearchRadiusY;
            int minX = int.MaxValue, minY = int.MaxValue, minZ = int.MaxValue;
            int maxX = int.MinValue, maxY = int.MinValue, maxZ = int.MinValue;
            bool found = false;

            var probe = new BlockPos(0, 0, 0, 0);
            // The scan covers (2·64+1)² × (2·64+1), about 2.1 million probes, at the default
            // radii. This is why it only runs on refresh.
            for (int x = -searchRadiusXZ; x <= searchRadiusXZ; x++)
            {
                for (int y = -searchRadiusY; y <= searchRadiusY; y++)
                {
                    for (int z = -searchRadiusXZ; z <= searchRadiusXZ; z++)
                    {
                        probe.Set(x, y, z);
                        // Offsets are relative to the mini-dim origin and are shifted into the
                        // sub-dimension's storage position before lookup.
                        dim.AdjustPosForSubDimension(probe);
                        probe.SetDimension(1);

                        var block = dim.GetBlockOrNull(probe.X, probe.InternalY, probe.Z, BlockLayersAccess.Solid);
                        if (block != null && block.BlockId != 0)
                        {
                            if (x < minX) minX = x;
                            if (y < minY) minY = y;
                            if (z < minZ) minZ = z;
                            if (x > maxX) maxX = x;
                            if (y > maxY) maxY = y;
                            if (z > maxZ) maxZ = z;
                            found = true;
                        }
                    }
                }
            }

            if (!found) return null;

            // The max corner is exclusive, so the loops below use x < X2. A single block at 0,0,0
            // gives bounds from 0,0,0 to 1,1,1.
            return new Cuboidi(minX, minY, minZ, maxX + 1, maxY + 1, maxZ + 1);
        }

        /// <summary>
        /// Scans hull bounds for chiseled blocks (BlockEntityMicroBlock with voxel data). For each,
        /// sums the true mass of its voxel content and the mass the grid block was counted with,
        /// and caches every voxel cuboid's ship-relative Y extents and volume for the per-tick
        /// displacement correction.
        ///
        ///   True mass      = sum over voxel cuboids of volume × material density
        ///   Grid mass      = sum over chiseled blocks of max(block density, 1)
        ///   Correction     = True mass - Grid mass (can be NEGATIVE)
        ///
        /// Called on hull-bounds refresh only.
        /// </summary>
        private void RecomputeChiselCorrections(IMiniDimension dim, Cuboidi hullBounds, IWorldAccessor world)
        {
            // Every cached result is reset first, so an empty or missing hull leaves zero
            // corrections instead of stale ones.
            ChiselMassCorrectionKg = 0;
            LastChiselBeCount = 0;
            LastChiselTrueMassKg = 0;
            LastChiselTotalVoxelVolumeM3 = 0;
            _chiselCuboids.Clear();
            _chiselBlockRowYs.Clear();

            if (dim == null || hullBounds == null) return;

            var probe = new BlockPos(0, 0, 0, 0);
            var cube = new CuboidWithMaterial();
            double trueMassKg = 0;
            double gridMassKg = 0;
            int beCount = 0;

            for (int x = hullBounds.X1; x < hullBounds.X2; x++)
            {
                for (int y = hullBounds.Y1; y < hullBounds.Y2; y++)
                {
                    for (int z = hullBounds.Z1; z < hullBounds.Z2; z++)
                    {
                        probe.Set(x, y, z);
                        dim.AdjustPosForSubDimension(probe);
                        probe.SetDimension(1);

                        var block = dim.GetBlockOrNull(probe.X, probe.InternalY, probe.Z, BlockLayersAccess.Solid);
                        if (block == null || block.BlockId == 0) continue;

                        var be = dim.GetBlockEntity(probe) as BlockEntityMicroBlock;
                        if (be == null) continue;
                        beCount++;
                        // Each chiselled block counts as at least 1 kg in the grid mass, even when
                        // its MaterialDensity is lower.
                        gridMassKg += System.Math.Max(block.MaterialDensity, 1);

                        var cuboids = be.VoxelCuboids;
                        var ids = be.BlockIds;
                        if (cuboids == null || ids == null) continue;

                        // Collect each chiselled block's ship-relative Y row and every
                        // voxel cuboid's Y extents + volume so the per-tick correction can
                        // compute the submersion fraction.
                        _chiselBlockRowYs.Add(y);
                        double blockTrueMassKg = 0.0;
                        for (int i = 0; i < cuboids.Count; i++)
                        {
                            BlockEntityMicroBlock.FromUint(cuboids[i], cube);
                            int matIdx = cube.Material;
                            // Material indexes outside BlockIds are skipped, and so contribute
                            // neither mass nor displacement.
                            if (matIdx < 0 || matIdx >= ids.Length) continue; // air voxel
                            int matBlockId = ids[matIdx];
                            if (matBlockId <= 0) continue;
                            var mat = world.GetBlock(matBlockId);
                            if (mat == null) continue;

                            int dx = cube.X2 - cube.X1;
                            int dy = cube.Y2 - cube.Y1;
                            int dz = cube.Z2 - cube.Z1;
                            if (dx <= 0 || dy <= 0 || dz <= 0) continue;
                            // Voxels are 1/16 of a block per axis. Example: an 8×16×16 cuboid is
                            // 0.5 × 1 × 1 = 0.5 m³.
                            double volBlocks = dx / 16.0 * (dy / 16.0) * (dz / 16.0);
                            double volM3 = volBlocks; // 1 block = 1 m³
                            blockTrueMassKg += volM3 * mat.MaterialDensity;

                            // Ship-relative Y extents (in mini-dim coords). Voxel cuboid
                            // Y spans [cube.Y1, cube.Y2] / 16 within the block.
                            double shipRelMinY = y + cube.Y1 / 16.0;
                            double shipRelMaxY = y + cube.Y2 / 16.0;
                            _chiselCuboids.Add(new ChiselDisplacementCuboid(shipRelMinY, shipRelMaxY, volM3));
                            LastChiselTotalVoxelVolumeM3 += volM3;
                        }
                        trueMassKg += blockTrueMassKg;
                    }
                }
            }

            LastChiselBeCount = beCount;
            LastChiselTrueMassKg = trueMassKg;
            ChiselMassCorrectionKg = trueMassKg - gridMassKg;
        }

        /// <summary>
        /// Computes the displacement correction (m³) for the cached chiselled content this tick:
        /// the submerged volume of every cached voxel cuboid (full when entirely below the
        /// waterline, proportional when straddling it, 0 when above) minus the submerged part
        /// of each chiselled block row (each row counted as at most 1 m³).
        /// </summary>
        public double ComputeChiselDisplacementCorrectionM3(double waterlineY)
        {
            // With nothing cached, the correction is zero at any waterline.
            if (_chiselCuboids.Count == 0 && _chiselBlockRowYs.Count == 0) return 0;

            // 1 — per-row submerged depth, capped at one block per row.
            double wetRowCount = 0;
            for (int r = 0; r < _chiselBlockRowYs.Count; r++)
            {
                // Example: with the waterline at 3.4, row 3 is 0.4 wet, row 1 is capped at 1.0,
                // and row 5 is skipped.
                double rowDepth = waterlineY - _chiselBlockRowYs[r];
                if (rowDepth <= 0) continue;
                if (rowDepth > 1.0) rowDepth = 1.0;
                wetRowCount += rowDepth;
            }

            // 2 — fractional wetness per cuboid: 100 % when fully below the
            // waterline, 0 % when fully above, partial when straddled.
            double fractionalDisplacementM3 = 0;
            for (int i = 0; i < _chiselCuboids.Count; i++)
            {
                var cuboid = _chiselCuboids[i];
                if (waterlineY <= cuboid.ShipRelMinY) continue; // entirely above
                if (waterlineY >= cuboid.ShipRelMaxY)
                {
                    fractionalDisplacementM3 += cuboid.VolumeM3;
                    continue;
                }
                // Straddled: partial volume below the waterline.
                double fraction = (waterlineY - cuboid.ShipRelMinY) / (cuboid.ShipRelMaxY - cuboid.ShipRelMinY);
                fractionalDisplacementM3 += cuboid.VolumeM3 * fraction;
            }
            // The result is negative when the voxels fill less of the wet rows than whole blocks
            // would.
            return fractionalDisplacementM3 - wetRowCount;
        }

        /// <summary>A cached chiselled voxel cuboid.</summary>
        /// <param name="ShipRelMinY">Ship-relative Y of the voxel cuboid's min corner.</param>
        /// <param name="ShipRelMaxY">Ship-relative Y of the voxel cuboid's max corner.</param>
        /// <param name="VolumeM3">Voxel cuboid volume in m³.</param>
        private readonly record struct ChiselDisplacementCuboid(double ShipRelMinY, double ShipRelMaxY, double VolumeM3);

        private readonly List<ChiselDisplacementCuboid> _chiselCuboids = new();
        private readonly List<int> _chiselBlockRowYs = new(); // Y-row value per chiselled blockEntity

        /// <summary>
        /// Read the non-public `totalMass` field on BlockAccessorMovable via reflection.
        /// Returns 0 if unavailable.
        /// </summary>
        private double ReadTotalMass(IMiniDimension dim)
        {
            if (_totalMassField == null) return 0;
            if (dim is not BlockAccessorMovable bam) return 0;
            var value = _totalMassField.GetValue(bam);
            // Any non-double value reads as zero mass.
            return value is double d ? d : 0;
        }

        private bool HasAnyPlayerOverHull(EntityChunkyShip ship)
        {
            var world = entity.World;
            if (world?.AllOnlinePlayers == null) return false;
            foreach (var player in world.AllOnlinePlayers)
            {
                var playerEntity = player?.Entity;
                if (playerEntity == null) continue;
                if (IsPlayerOverHull(playerEntity))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Hull-aware presence check. The player must be between 30 blocks below the ship's Y
        /// and 20 blocks above the hull height, and then either:
        ///   (a) Radial: within 0.5 × sqrt(W² + D²) + 20 of the world-space center of mass, or
        ///   (b) Box: within max(W, D) + 20 of the ship position on both X and Z.
        /// </summary>
        public bool IsPlayerOverHull(EntityPlayer player)
        {
            if (player?.Pos == null) return false;
            if (HullBounds == null) return false;
            if (!(entity is EntityChunkyShip ship)) return false;

            double playerDeltaY = player.Pos.Y - ship.Pos.Y;
            // The +1 makes the bounds inclusive on top of the exclusive max, giving one extra
            // block of slack. The same applies to width and depth below.
            double hullHeight = HullBounds.Y2 - HullBounds.Y1 + 1;
            if (playerDeltaY < -30 || playerDeltaY > hullHeight + 20) return false;

            if (!(ship.Dimension is BlockAccessorMovable bam)) return false;
            var com = bam.CenterOfMass;
            double coMX = ship.Pos.X + com.X;
            double coMZ = ship.Pos.Z + com.Z;

            double deltaX = player.Pos.X - coMX;
            double deltaZ = player.Pos.Z - coMZ;
            double horizDistSq = deltaX * deltaX + deltaZ * deltaZ;

            double hullWidth = HullBounds.X2 - HullBounds.X1 + 1;
            double hullDepth = HullBounds.Z2 - HullBounds.Z1 + 1;
            double radialLimit = 0.5 * System.Math.Sqrt(hullWidth * hullWidth + hullDepth * hullDepth) + 20.0;
            // Comparing squared distances avoids a square root per player.
            if (horizDistSq <= radialLimit * radialLimit) return true;

            // Box check around the ship position: deltaX/deltaZ must both be
            // within max(W,D)+20.
            double deltaSmallX = player.Pos.X - ship.Pos.X;
            double deltaSmallZ = player.Pos.Z - ship.Pos.Z;
            // Despite the name, this is the full max(W, D) + 20 on each side, not half of it.
            double halfEnvelope = System.Math.Max(hullWidth, hullDepth) + 20.0;
            return System.Math.Abs(deltaSmallX) <= halfEnvelope && System.Math.Abs(deltaSmallZ) <= halfEnvelope;
        }
    }
}
