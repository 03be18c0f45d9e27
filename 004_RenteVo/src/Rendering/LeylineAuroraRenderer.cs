using System;
using RenteVo.Config;
using RenteVo.Systems;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RenteVo.Rendering
{
    /// <summary>
    /// Client-side aura visualization for leyline pairs near the local
    /// player. Ticks every 100 ms. For each nearby pair, computes this
    /// tick's night-aligned intensity and scales the particles per sample
    /// accordingly, spawning them along a quadratic Bezier curve arching
    /// between the leyline endpoints. Pairs under storm precipitation are
    /// skipped while arc lightning is enabled.
    ///
    /// Pooled SimpleParticleProperties reused across all spawns to avoid
    /// GC pressure. Particles drift along the curve's tangent and are
    /// culled outside the configured camera radius.
    /// </summary>
    public sealed class LeylineAuroraRenderer : IDisposable
    {
        private readonly ICoreClientAPI _capi;
        /// <summary>
        /// Zero means no listener is registered, so a second Dispose does nothing.
        /// </summary>
        private long _tickListenerId;

        // Pooled props object, re-used across all spawns to minimize GC
        // allocations.
        private SimpleParticleProperties _pooledProps;

        private const int TickIntervalMs = 100;

        // ---- Storm skip: cached WeatherSystemClient ------------------------
        // Resolved lazily on the first tick (mod system may not be loaded by
        // the time our ctor runs). Null means "checked, not present" so we
        // don't re-query every tick.
        private WeatherSystemBase _weather;
        /// <summary>
        /// Kept separate from _weather so a null lookup result is not retried every tick.
        /// </summary>
        private bool _weatherLookedUp;

        // Vertex flags for full glow.
        private const int FullGlowFlag = 255;

        // Full light emission.
        private const int FullLightEmission = 0x7FFFFFFF;

        private readonly Random _rng = new Random();

        // ---- Easing curves ------------------------------------------------
        // Linear fade of opacity and size over the particle's life.
        private static readonly EvolvingNatFloat OpacityCurve =
            EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -80f);
        private static readonly EvolvingNatFloat SizeCurve =
            EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -0.5f);

        // Primary and accent aurora colours.
        private static readonly int ColorAuroraPrimary =
            ColorUtil.ColorFromRgba(200, 255, 60, 200);  // (R,G,B,A) order.
        private static readonly int ColorAuroraAccent =
            ColorUtil.ColorFromRgba(210, 50, 130, 180);

        public LeylineAuroraRenderer(ICoreClientAPI capi)
        {
            _capi = capi ?? throw new ArgumentNullException(nameof(capi));
            // Cheap 100 ms tick — not every frame.
            _tickListenerId = capi.Event.RegisterGameTickListener(OnClientTick, TickIntervalMs);
        }

        public void Dispose()
        {
            if (_tickListenerId != 0)
            {
                _capi.Event.UnregisterGameTickListener(_tickListenerId);
                _tickListenerId = 0;
            }
        }

        private void OnClientTick(float dt)
        {
            // Read every tick, so toggling the config takes effect without re-registering the
            // listener.
            var config = RenteVoModSystem.Config;
            if (!config.EnableLeylineAurora) return;

            var player = _capi.World.Player?.Entity;
            if (player == null) return;

            double camX = player.Pos.X;
            double camY = player.Pos.Y;
            double camZ = player.Pos.Z;

            long seed = _capi.World.Seed;
            int tile = config.LeyLineTileSize;
            double jitter = config.LeyLineJitter;
            double scanRange = config.LeylineVfxMaxPairDistance;
            double playerRadius = config.LeylineVfxPlayerRadius;

            // An empty result ends the tick before any calendar or weather work.
            var pairs = LeylinePairing.FindVisiblePairs(seed, camX, camZ, playerRadius, scanRange, tile, jitter);
            if (pairs.Count == 0) return;

            // The aurora arcs between seaLevel + LeylineAuroraLowYOffset and
            // seaLevel + LeylineAuroraHighYOffset.
            double seaLevel = _capi.World.SeaLevel;
            double lowY = seaLevel + config.LeylineAuroraLowYOffset;
            double highY = seaLevel + config.LeylineAuroraHighYOffset;

            // At least 2 samples per pair so each arc has two points.
            int samplesPerPair = Math.Max(2, config.LeylineAuroraSamplesPerPair);
            // At least one particle per sample at full intensity.
            int maxParticlesPerSample = Math.Max(1, config.LeylineAuroraParticlesPerSample);

            // Cheap squared-distance early-out for per-sample camera cull.
            double cameraRadiusSq = config.LeylineAuroraCameraRadius * config.LeylineAuroraCameraRadius;

            // Bypassing the schedule also disables the storm skip below.
            bool skipSchedule = config.LeylineVfxBypassSchedule;

            // Read the calendar once per tick rather than once per pair.
            var calendar = _capi.World.Calendar;

            foreach (var p in pairs)
            {
                double vfxIntensity = skipSchedule
                    ? 1.0
                    : LeylineSchedule.GetNightAlignedIntensity(
                        p, seed,
                        /*scheduleSalt:*/ 2373557144885574334L,
                        tile,
                        calendar.TotalDays,
                        calendar.HourOfDay,
                        calendar.HoursPerDay,
                        config.LeylineAuroraPeriodDays,
                        config.LeylineAuroraNightStartHour,
                        config.LeylineAuroraNightEndHour,
                        config.LeylineAuroraFadeHours);

                // Intensities at or below 0.001 count as off.
                if (vfxIntensity <= 0.001) continue;

                // Skip the aurora when precipitation at the line midpoint
                // reaches LeylineArcLightningStormThreshold. Only checked
                // while EnableLeylineArcLightning is on.
                if (!skipSchedule && config.EnableLeylineArcLightning)
                {
                    if (!_weatherLookedUp)
                    {
                        // Looked up only once; later ticks reuse the result, including null.
                        _weather = _capi.ModLoader.GetModSystem<WeatherSystemClient>(true);
                        _weatherLookedUp = true;
                    }

                    if (_weather != null)
                    {
                        double midX = (p.Ax + p.Bx) * 0.5;
                        double midZ = (p.Az + p.Bz) * 0.5;
                        // Precipitation is sampled at sea level, above the XZ midpoint of the
                        // pair.
                        var midPos = new Vec3d(midX, seaLevel, midZ);
                        double precip = _weather.GetPrecipitation(midPos);
                        if (precip >= config.LeylineArcLightningStormThreshold) continue;
                    }
                }

                // Example: 6 per sample at intensity 0.3 gives round(1.8) = 2. At 0.05, round(0.3)
                // = 0 is raised to 1.
                int particlesThisPair = Math.Max(1, (int)Math.Round(maxParticlesPerSample * vfxIntensity));

                // Each pair spawns up to samplesPerPair x particlesThisPair particles, fewer when
                // samples fall outside the camera radius.
                SpawnAuroraAlongPair(p, lowY, highY,
                    samplesPerPair, particlesThisPair,
                    camX, camY, camZ, cameraRadiusSq);
            }
        }

        private void SpawnAuroraAlongPair(
            LeylinePair pair, double lowY, double highY,
            int samplesPerPair, int particlesPerSample,
            double camX, double camY, double camZ, double cameraRadiusSq)
        {
            // Quadratic Bezier: P(t) = (1-t)² * A + 2(1-t)t * Mid + t² * B
            // where A, B are the leyline endpoints, Mid = chord midpoint.
            // This always passes through A at t=0 and B at t=1.
            double midX = (pair.Ax + pair.Bx) * 0.5;
            double midZ = (pair.Az + pair.Bz) * 0.5;

            // At t = 0 the tangent is 2(Mid - A) = B - A. Its length equals the XZ chord length,
            // so zero means the endpoints coincide.
            double tgx0 = 2 * (midX - pair.Ax);
            double tgz0 = 2 * (midZ - pair.Az);
            double tgLen0 = Math.Sqrt(tgx0 * tgx0 + tgz0 * tgz0);

            // Skip degenerate pairs (both endpoints at the same XZ).
            if (tgLen0 < 0.001) return;

            double invSamples = 1.0 / samplesPerPair;

            for (int s = 0; s < samplesPerPair; s++)
            {
                // Jitter t per-sample so the burst covers the whole arc, not
                // just the first 1/N. Sample t uniformly inside [s/N, (s+1)/N].
                double tJitter = (_rng.NextDouble() - 0.5) * invSamples;
                // Example: N = 4 and s = 1 give centre 0.375 and jitter ±0.125, so t falls in
                // [0.25, 0.5].
                double t = (s + 0.5) * invSamples + tJitter;
                // Clamped so t stays within the curve's [0, 1] range.
                if (t < 0) t = 0;
                else if (t > 1) t = 1;

                double oneMinusT = 1 - t;
                double oneMinusT2 = oneMinusT * oneMinusT;
                double twoOmtT = 2 * oneMinusT * t;
                double t2 = t * t;

                // With Mid at the chord midpoint, X and Z reduce to A + t(B - A), a straight line
                // in plan. Only Y curves, peaking at t = 0.5 at (lowY + highY) / 2: 20 for lowY 10
                // and highY 30.
                double x = oneMinusT2 * pair.Ax + twoOmtT * midX + t2 * pair.Bx;
                // Y arcs from lowY at the endpoints towards highY in the middle.
                double y = oneMinusT2 * lowY + twoOmtT * highY + t2 * lowY;
                double z = oneMinusT2 * pair.Az + twoOmtT * midZ + t2 * pair.Bz;

                // Cull the entire sample batch up-front when the sample
                // point sits outside the configured cull radius around
                // the local player.
                double sdx = x - camX;
                double sdy = y - camY;
                double sdz = z - camZ;
                // A culled sample spawns none of its particles.
                if (sdx * sdx + sdy * sdy + sdz * sdz > cameraRadiusSq) continue;

                // Tangent at this t: P'(t) = 2(1-t)(Mid-A) + 2t(B-Mid)
                double tgx = 2 * (oneMinusT * (midX - pair.Ax) + t * (pair.Bx - midX));
                double tgz = 2 * (oneMinusT * (midZ - pair.Az) + t * (pair.Bz - midZ));
                double tgLen = Math.Sqrt(tgx * tgx + tgz * tgz);
                // Normalize the tangent. If it has zero length, fall back to
                // pure-Y spread for that sample's particles.
                if (tgLen < 0.001)
                {
                    tgx = 0;
                    tgz = 0;
                }
                else
                {
                    tgx /= tgLen;
                    tgz /= tgLen;
                }

                // particlesPerSample is already scaled by the caller's
                // schedule intensity — each sample's K particles share the
                // same local tangent.
                for (int k = 0; k < particlesPerSample; k++)
                {
                    // Every particle of a sample shares the sample point and tangent. Only the
                    // random offsets, speed, colour and lifetime differ.
                    SpawnOneAuroraParticle(x, y, z, tgx, tgz, t);
                }
            }
        }

        private void SpawnOneAuroraParticle(double x, double y, double z,
                                             double tangX, double tangZ, double t)
        {
            // Random offset around the sample point. XZ scatter ±2 blocks
            // (small sideways spray), Y scatter ±3 blocks (vertical thickness).
            double xzJit = (_rng.NextDouble() - 0.5) * 4;  // -2..+2
            double yJit = (_rng.NextDouble() - 0.5) * 6;   // -3..+3
            double zzJit = (_rng.NextDouble() - 0.5) * 4;

            double px = x + xzJit;
            double py = y + yJit;
            double pz = z + zzJit;

            // Each particle drifts along the leyline tangent at a random
            // speed with a small vertical jitter. 25% of particles use the
            // accent colour.
            const int auroraParticleFlags = FullGlowFlag;

            // Created once and then mutated. Fields not overwritten below keep their values from
            // this initializer for every spawn.
            if (_pooledProps == null)
            {
                // First spawn — initialize pooled props. Position, velocity,
                // colour and lifetime are set per spawn below.
                // WithTerrainCollision=false because aurora is ethereal.
                _pooledProps = new SimpleParticleProperties
                {
                    MinQuantity = 1f,
                    AddQuantity = 0f,
                    // Color overwritten per-spawn.
                    Color = ColorAuroraPrimary,
                    MinPos = new Vec3d(),
                    AddPos = new Vec3d(0.5, 0.5, 0.5),
                    MinVelocity = new Vec3f(),
                    AddVelocity = new Vec3f(),
                    LifeLength = 1.5f,
                    GravityEffect = 0f,
                    // Sizes: particles fade down across lifetime
                    MinSize = 2f,
                    MaxSize = 4.5f,
                    ParticleModel = EnumParticleModel.Quad,
                    LightEmission = FullLightEmission,
                    VertexFlags = auroraParticleFlags,
                    WithTerrainCollision = false,
                    OpacityEvolve = OpacityCurve,
                    SizeEvolve = SizeCurve
                };
            }

            // Position — anchor at the (curved) sample point.
            _pooledProps.MinPos.Set(px, py, pz);

            // Velocity along the normalized wire tangent, scaled by a
            // random speed of 0.4..0.8.
            float speed = 0.4f + (float)_rng.NextDouble() * 0.4f;
            // Tangent components are unit length or zero, so horizontal drift is 0.4 to 0.8 along
            // the leyline.
            float baseVx = (float)(tangX * speed);
            float baseVz = (float)(tangZ * speed);
            // vy centered about 0 with ±0.025 jitter.
            float windY = (float)(_rng.NextDouble() - 0.5) * 0.05f;

            // Minimum minus half the added range centres each axis. X spans baseVx ± 0.05 and Y
            // spans windY ± 0.02.
            _pooledProps.MinVelocity.Set(
                baseVx - 0.05f,
                windY - 0.02f,
                baseVz - 0.05f);
            _pooledProps.AddVelocity.Set(0.1f, 0.04f, 0.1f);
            _pooledProps.Color = (_rng.NextDouble() < 0.25)
                ? ColorAuroraAccent
                : ColorAuroraPrimary;
            // Lifetime is 1.5 to 3.0.
            _pooledProps.LifeLength = 1.5f + (float)_rng.NextDouble() * 1.5f;

            _capi.World.SpawnParticles(_pooledProps);
        }
    }
}
