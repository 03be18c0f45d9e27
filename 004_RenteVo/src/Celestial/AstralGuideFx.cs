using System;
using System.Collections.Generic;
using RenteVo.Systems;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RenteVo.Celestial
{
    /// <summary>
    /// Proof-of-concept VFX (client side).
    ///
    /// Hooks ConstellationRevealReceived. Any reveal packet that is animated, has WithGuideFx and is not Hide
    /// triggers a burst at the arm origin followed by a short stream of particles travelling
    /// in the constellation's world direction. Self-cleaning: each particle carries a life
    /// length and each emitter unregisters its own tick listener once its duration has elapsed.
    ///
    /// Intentionally throwaway-friendly: no shared singletons, no public API beyond Dispose. Replacing
    /// the VFX later means deleting this file and whichever callsite constructs it.
    /// </summary>
    public sealed class AstralGuideFx : IDisposable
    {
        private readonly ICoreClientAPI _capi;
        private readonly Random _rng = new Random();
        private readonly List<Emitter> _emitters = new List<Emitter>();

        /// <summary>
        /// One emitter tick every 80 ms with 3 particles per tick gives about 37.5 particles per
        /// second for the 6.4 s stream, roughly 240 particles per reveal.
        /// </summary>
        private const int TickIntervalMs = 80;
        private const int StreamerDurationMs = 6400;
        /// <summary>
        /// This is 6400 ms of streaming plus 600 ms of margin. A caller that delays the sky trace
        /// by this amount starts it after the last emitter tick.
        /// </summary>
        public const int RecommendedTraceDelayMs = 7000;

        private const float LaunchAheadBlocks = 5f; // anchor the stream this far ahead of the arm origin
        private const int StreamersPerTick = 3;      // particles spawned per emitter tick (~37/sec)

        private const int FullGlowFlag = 255;
        private const int FullLightEmission = 0x7FFFFFFF;

        private static readonly int ColorStreamer = ColorUtil.ColorFromRgba(200, 235, 107, 255);
        private static readonly int ColorBurst = ColorUtil.ColorFromRgba(215, 245, 140, 255);

        /// <summary>
        /// Both curves only shrink, so particles fade out and get smaller over their lifetime
        /// rather than popping out at full size.
        /// </summary>
        private static readonly EvolvingNatFloat OpacityCurve =
            EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -100f);
        private static readonly EvolvingNatFloat SizeCurve =
            EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -0.4f);

        private SimpleParticleProperties _pooledProps;
        private bool _disposed;

        public AstralGuideFx(ICoreClientAPI capi, RitualNetwork network)
        {
            _capi = capi ?? throw new ArgumentNullException(nameof(capi));
            if (network == null) throw new ArgumentNullException(nameof(network));
            network.ConstellationRevealReceived += OnRevealPacket;
        }

        public void Dispose()
        {
            // The flag is set before listeners are removed, so a tick or reveal packet that
            // arrives afterwards returns early instead of spawning.
            _disposed = true;
            foreach (var emitter in _emitters)
            {
                _capi.Event.UnregisterGameTickListener(emitter.TickListenerId);
            }
            _emitters.Clear();
        }

        private void OnRevealPacket(ConstellationRevealPacket pkt)
        {
            if (_disposed || pkt == null) return;
            if (pkt.Hide) return;
            if (!pkt.Animate || !pkt.WithGuideFx) return;

            var def = ConstellationRegistry.Get(pkt.Code);
            var calendar = _capi.World?.Calendar;
            if (def == null || calendar == null) return;

            var origin = new Vec3d(pkt.OriginX, pkt.OriginY, pkt.OriginZ);

            // Resolve launch direction via the client calendar's notion of "now" so the trajectory
            // matches what the player sees in the sky this tick.
            var skyDir = SkyMath.CurrentWorldDir(calendar, origin.Z, def.CenterDir);
            double dx = skyDir.X, dz = skyDir.Z;
            double flatMag = Math.Sqrt(dx * dx + dz * dz);
            // A horizontal length below 0.15 means the constellation is almost straight overhead
            // or below. Normalising such a tiny vector would fling the launch point in an unstable
            // direction.
            if (flatMag < 0.15)
            {
                // Degenerate case when the horizontal component is ~0, fall back on the player's horizontal view vector.
                var view = _capi.World?.Player?.Entity?.Pos?.GetViewVector();
                dx = view?.X ?? 0;
                dz = view?.Z ?? 0;
                flatMag = Math.Sqrt(dx * dx + dz * dz);
                // This happens when there is no player entity or the player looks straight up or
                // down. Neither source then gives a usable heading.
                if (flatMag < 0.001)
                {
                    // The last-resort heading is world +X, so launchBase is always defined.
                    dx = 1; dz = 0; flatMag = 1;
                }
            }

            // Only the horizontal heading is used, normalised to unit length. The anchor therefore
            // sits exactly 5 blocks away at the origin's height, whatever the sky elevation.
            var launchBase = new Vec3d(
                origin.X + dx / flatMag * LaunchAheadBlocks,
                origin.Y,
                origin.Z + dz / flatMag * LaunchAheadBlocks);

            SpawnBurst(origin);

            var emitter = new Emitter
            {
                EndAtMs = _capi.ElapsedMilliseconds + StreamerDurationMs,
                Origin = origin,
                LaunchBase = launchBase,
                SkyDir = skyDir
            };

            // The emitter captures itself in the closure, so each listener knows which entry to
            // end and remove.
            emitter.TickListenerId = _capi.Event.RegisterGameTickListener(
                _ => EmitterTick(emitter), TickIntervalMs);
            _emitters.Add(emitter);
        }

        private void SpawnBurst(Vec3d origin)
        {
            var props = GetPooledProps();

            const int burstParts = 48;
            for (int i = 0; i < burstParts; i++)
            {
                // Slots are 2π/48 ≈ 0.131 rad apart, and the jitter adds up to 0.2 rad.
                // Neighbouring particles can therefore cross over, which breaks up the ring.
                double angle = (float)(2 * Math.PI) * i / (double)burstParts + _rng.NextDouble() * 0.2;
                double radius = 1.1 + _rng.NextDouble() * 0.8;
                props.MinPos.Set(
                    origin.X + Math.Cos(angle) * radius,
                    origin.Y + 0.4 + (_rng.NextDouble() - 0.3) * 0.5,
                    origin.Z + Math.Sin(angle) * radius);
                props.MinVelocity.Set(
                    (float)Math.Cos(angle) * 0.35f,
                    0.9f + (float)_rng.NextDouble() * 0.5f,
                    (float)Math.Sin(angle) * 0.35f);
                props.AddVelocity.Set(0.15f, 0.3f, 0.15f);
                props.Color = ColorBurst;
                props.MinSize = 0.25f;
                props.MaxSize = 0.5f;
                props.LifeLength = 0.9f + (float)_rng.NextDouble() * 0.5f;

                _capi.World.SpawnParticles(props);
            }
        }

        private void EmitterTick(Emitter emitter)
        {
            if (_disposed) return;
            // The listener unregisters itself from inside its own callback and drops out of
            // _emitters. Dispose then only has to stop emitters that are still running.
            if (_capi.ElapsedMilliseconds >= emitter.EndAtMs)
            {
                _capi.Event.UnregisterGameTickListener(emitter.TickListenerId);
                _emitters.Remove(emitter);
                return;
            }

            var props = GetPooledProps();
            var dir = emitter.SkyDir;

            for (int i = 0; i < StreamersPerTick; i++)
            {
                // Spawn anchored at the launch base; MinVelocity carries the particle along the
                // constellation's sky vector, and AddVelocity jitters each component so the stream
                // looks like dust kicking up rather than a laser.
                props.MinPos.Set(
                    emitter.LaunchBase.X + (_rng.NextDouble() - 0.5) * 0.6,
                    emitter.LaunchBase.Y + 1.1 + _rng.NextDouble() * 0.4,
                    emitter.LaunchBase.Z + (_rng.NextDouble() - 0.5) * 0.6);

                float speed = 3.5f + (float)_rng.NextDouble() * 1.5f;
                // The 0.35 upward bias is added before normalising. This tilts even a
                // horizon-level direction above flat, and the final speed stays between 3.5 and
                // 5.0.
                float vx = dir.X, vy = dir.Y + 0.35f /* slight upward bias to keep sparks visible */, vz = dir.Z;
                // mag cannot be zero here unless the sky direction is exactly (0, −0.35, 0).
                float mag = (float)Math.Sqrt(vx * vx + vy * vy + vz * vz);
                props.MinVelocity.Set(vx / mag * speed, vy / mag * speed, vz / mag * speed);
                props.AddVelocity.Set(0.3f, 0.3f, 0.3f);

                props.Color = ColorStreamer;
                props.MinSize = 0.3f;
                props.MaxSize = 0.6f;
                // Lifetimes of 5.2–6.8 s let particles from the last ticks outlive the 6.4 s
                // emitter, so the stream trails off rather than cutting.
                props.LifeLength = 5.2f + (float)_rng.NextDouble() * 1.6f;

                _capi.World.SpawnParticles(props);
            }
        }

        /// <summary>
        /// One properties object is shared by the burst and every emitter, and it is mutated before
        /// each spawn. Any field one caller changes persists for the next, so each spawn site sets
        /// every per-particle field it relies on.
        /// </summary>
        private SimpleParticleProperties GetPooledProps()
        {
            return _pooledProps ?? (_pooledProps = new SimpleParticleProperties
            {
                MinQuantity = 1f,
                AddQuantity = 0f,
                Color = ColorStreamer,
                MinPos = new Vec3d(),
                AddPos = new Vec3d(0.2, 0.2, 0.2),
                MinVelocity = new Vec3f(),
                AddVelocity = new Vec3f(),
                LifeLength = 2f,
                GravityEffect = 0f,
                MinSize = 0.3f,
                MaxSize = 0.6f,
                ParticleModel = EnumParticleModel.Quad,
                LightEmission = FullLightEmission,
                VertexFlags = FullGlowFlag,
                WithTerrainCollision = false,
                OpacityEvolve = OpacityCurve,
                SizeEvolve = SizeCurve,
            });
        }

        /// <summary>
        /// The end time is in the same ElapsedMilliseconds clock as the check in EmitterTick.
        /// </summary>
        private sealed class Emitter
        {
            public long TickListenerId;
            public long EndAtMs;
            public Vec3d Origin = new Vec3d();
            public Vec3d LaunchBase = new Vec3d();
            public Vec3f SkyDir = new Vec3f();
        }
    }
}
