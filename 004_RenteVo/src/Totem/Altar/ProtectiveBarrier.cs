using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Totem.Altar
{
    /// <summary>
    /// Protective barrier around the active altar zone.
    /// 
    /// State machine: INACTIVE --[Activate]--> ACTIVE --[Deactivate]--> INACTIVE
    /// 
    /// When ACTIVE:
    ///   - Particles shimmer at barrier edges (visual)
    ///   - GetStormEffectMultiplier reduces storm effects inside
    /// </summary>
    public class ProtectiveBarrier
    {
        /// <summary>
        /// The zone corners and centre are copies taken in the constructor, so a caller that later
        /// changes its own BlockPos cannot move or resize the barrier.
        /// </summary>
        private readonly ICoreServerAPI _sapi;
        private readonly BlockPos _zoneMin;
        private readonly BlockPos _zoneMax;
        private readonly BlockPos _centerPos;
        /// <summary>
        /// This is the only state flag. Activate and Deactivate both return early when it already
        /// has the target value, so repeated calls never add or remove a barrier from
        /// ActiveBarriers twice.
        /// </summary>
        private bool _isActive;

        // Particle state
        private double _lastParticleSpawn = double.NaN;
        /// <summary>
        /// At 5 bursts per second, OnTick runs the spawn step at most once every 0.2 seconds of
        /// world time, however often it is ticked.
        /// </summary>
        private const double ParticlesPerSecond = 5.0;
        private const float ParticleMinSize = 0.08f;
        private const float ParticleMaxSize = 0.15f;
        /// <summary>
        /// Particles start at a random height between the zone floor and 3 blocks above it, which
        /// forms a curtain along each edge.
        /// </summary>
        private const float CurtainHeight = 3.0f;
        private const float ParticleLifetime = 0.8f;

        // Blue-violet particle for barrier visual
        private static readonly int BarrierParticleColor = -10184961;

        // Storm effect reduction factor inside barrier
        public const float StormEffectReduction = 0.7f;

        /// <summary>
        /// Shared registry of active barriers.
        /// </summary>
        public static readonly List<ProtectiveBarrier> ActiveBarriers = new List<ProtectiveBarrier>();

        /// <summary>
        /// All four arguments are required. Null throws ArgumentNullException before any field is
        /// set, so a barrier never exists half-built.
        /// </summary>
        public ProtectiveBarrier(
            ICoreServerAPI sapi,
            BlockPos zoneMin,
            BlockPos zoneMax,
            BlockPos centerPos)
        {
            _sapi = sapi ?? throw new ArgumentNullException(nameof(sapi));
            _zoneMin = zoneMin?.Copy() ?? throw new ArgumentNullException(nameof(zoneMin));
            _zoneMax = zoneMax?.Copy() ?? throw new ArgumentNullException(nameof(zoneMax));
            _centerPos = centerPos?.Copy() ?? throw new ArgumentNullException(nameof(centerPos));
        }

        /// <summary>
        /// Activate the barrier — starts visual effects and registers globally.
        /// </summary>
        public void Activate()
        {
            if (_isActive) return;
            _isActive = true;
            // Setting the timestamp here means the first burst waits one full interval after
            // activation instead of firing straight away.
            _lastParticleSpawn = GetMonotonicSeconds();
            // The registry is static and shared by every barrier. Activate and Deactivate are the
            // only members here that change it, so the list holds exactly the active barriers.
            ActiveBarriers.Add(this);
            _sapi.Logger.Event("[RenteVo] Protective barrier activated at {0}. Zone: ({1},{2}) to ({3},{4}). Drifters blocked, storms reduced.",
                _centerPos, _zoneMin.X, _zoneMin.Z, _zoneMax.X, _zoneMax.Z);
        }

        /// <summary>
        /// Deactivate the barrier.
        /// </summary>
        public void Deactivate()
        {
            if (!_isActive) return;
            _isActive = false;
            // The object is removed by reference. IsInsideAnyBarrier therefore stops counting this
            // barrier as soon as this line runs.
            ActiveBarriers.Remove(this);
            _sapi.Logger.Event("[RenteVo] Protective barrier deactivated at {0}.", _centerPos);
        }

        /// <summary>
        /// Whether the barrier is currently active.
        /// </summary>
        public bool IsActive => _isActive;

        /// <summary>
        /// Tick-based particle shimmer.
        /// </summary>
        public void OnTick()
        {
            // An inactive barrier spawns nothing, even if a tick arrives before its owner stops
            // ticking it.
            if (!_isActive) return;

            double now = GetMonotonicSeconds();
            double intervalSeconds = 1.0 / ParticlesPerSecond;

            // NaN means no spawn has been recorded yet, so the interval check is skipped and the
            // burst goes ahead.
            if (!double.IsNaN(_lastParticleSpawn) && now - _lastParticleSpawn < intervalSeconds) return;
            _lastParticleSpawn = now;

            var rand = _sapi.World.Rand;
            double floorY = _zoneMin.Y;

            double minX = _zoneMin.X;
            // One is added to the max corner so the edge lies on the far face of the last block.
            // For example, blocks 10 to 14 span x 10.0 to 15.0.
            double maxX = _zoneMax.X + 1.0;
            double minZ = _zoneMin.Z;
            double maxZ = _zoneMax.Z + 1.0;

            // Random edge burst — one burst per edge per tick when active
            // North edge (-Z = min Z)
            SpawnEdgeBurst(rand, minX + rand.NextDouble() * (maxX - minX), floorY, minZ, rand);
            // South edge (+Z = max Z)
            SpawnEdgeBurst(rand, minX + rand.NextDouble() * (maxX - minX), floorY, maxZ, rand);
            // West edge (-X = min X)
            SpawnEdgeBurst(rand, minX, floorY, minZ + rand.NextDouble() * (maxZ - minZ), rand);
            // East edge (+X = max X)
            SpawnEdgeBurst(rand, maxX, floorY, minZ + rand.NextDouble() * (maxZ - minZ), rand);
        }

        private void SpawnEdgeBurst(Random rand, double x, double floorY, double z,
                                     System.Random burstRand)
        {
            double py = floorY + rand.NextDouble() * CurtainHeight;

            var particles = new SimpleParticleProperties(
                2.0f, 4.0f, BarrierParticleColor,
                new Vec3d(x - 0.15, py - 0.15, z - 0.15),
                new Vec3d(x + 0.15, py + 0.15, z + 0.15),
                new Vec3f(-0.03f, 0.02f, -0.03f),
                new Vec3f(+0.03f, 0.06f, +0.03f),
                ParticleLifetime,
                1.0f, 1.0f, 1.0f,
                EnumParticleModel.Cube
            );

            particles.MinSize = ParticleMinSize;
            particles.MaxSize = ParticleMaxSize;
            particles.GravityEffect = 0f;
            particles.VertexFlags = 255;
            particles.ShouldDieInLiquid = false;
            particles.WithTerrainCollision = false;
            particles.OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.QUADRATIC, -1f);

            _sapi.World.SpawnParticles(particles);
        }

        /// <summary>
        /// Check if a position is inside the barrier zone.
        /// </summary>
        public bool IsInsideBarrier(Vec3d pos)
        {
            // Only X and Z are tested, so the zone covers every height. The max faces count as
            // inside because of the <= comparisons.
            if (!_isActive) return false;
            return pos.X >= _zoneMin.X && pos.X <= (_zoneMax.X + 1.0) &&
                   pos.Z >= _zoneMin.Z && pos.Z <= (_zoneMax.Z + 1.0);
        }

        /// <summary>
        /// Static check: is a position inside any active barrier?
        /// </summary>
        public static bool IsInsideAnyBarrier(Vec3d pos)
        {
            // A plain indexed loop over the shared list. The first active barrier that contains
            // the position ends the search.
            for (int i = 0; i < ActiveBarriers.Count; i++)
            {
                if (ActiveBarriers[i].IsInsideBarrier(pos)) return true;
            }
            return false;
        }

        /// <summary>
        /// Get the storm effect multiplier for a position.
        /// Outside the barrier: 1.0. Inside: tapers from 1.0 at the edge
        /// towards StormEffectReduction over 2 blocks, then stays at StormEffectReduction.
        /// </summary>
        public float GetStormEffectMultiplier(Vec3d pos)
        {
            if (!_isActive) return 1.0f;

            // Distance from nearest edge, normalized
            double distFromMinX = pos.X - _zoneMin.X;
            // Each max edge uses the far face (max plus 1), which matches IsInsideBarrier.
            double distFromMaxX = (_zoneMax.X + 1.0) - pos.X;
            double distFromMinZ = pos.Z - _zoneMin.Z;
            double distFromMaxZ = (_zoneMax.Z + 1.0) - pos.Z;
            double nearestEdge = Math.Min(Math.Min(distFromMinX, distFromMaxX),
                                          Math.Min(distFromMinZ, distFromMaxZ));

            // A negative distance on any side means the point is outside the zone on that axis, so
            // there is no reduction.
            if (nearestEdge < 0) return 1.0f; // Outside — no reduction

            // Taper from 1.0 at edges towards 0.7 (2-block taper zone)
            if (nearestEdge < 2.0)
            {
                // t rises linearly from 0 at the edge to 1 at two blocks in. For example, 1.0
                // block in gives t = 0.5 and a multiplier of 1 - 0.15 = 0.85. At 2.0 blocks or
                // more the value settles at StormEffectReduction.
                float t = (float)(nearestEdge / 2.0);
                return 1.0f - t * 0.3f;
            }

            return StormEffectReduction; // 0.7
        }

        /// <summary>Access zone min for external queries.</summary>
        public BlockPos ZoneMin => _zoneMin;

        /// <summary>Access zone max for external queries.</summary>
        public BlockPos ZoneMax => _zoneMax;

        private double GetMonotonicSeconds()
        {
            // World elapsed milliseconds are converted to seconds, so particle pacing follows
            // world time rather than wall-clock time.
            return _sapi.World.ElapsedMilliseconds / 1000.0;
        }
    }
}
