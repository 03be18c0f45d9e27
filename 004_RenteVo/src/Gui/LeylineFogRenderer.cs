using System;
using System.Collections.Generic;
using RenteVo.Systems;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace RenteVo.Gui
{
    /// <summary>
    /// Client-side ground-fog stream renderer for the leyline mist. On each
    /// client tick, every leyline pair visible to the player spawns light-grey
    /// fog particles above the rainmap surface. They are placed along the
    /// straight segment between the two altars, with soft cross-axis jitter,
    /// and only within the configured camera radius. The result looks like a
    /// fog stream flowing between the two monoliths.
    ///
    /// Particles use the <see cref="EnumParticleModel.Quad"/> model and drift
    /// slowly upward. Each pair's density is scaled by its schedule
    /// intensity unless the schedule is bypassed in the config.
    /// </summary>
    public sealed class LeylineFogRenderer : IDisposable
    {
        /// <summary>
        /// The client API is fixed for the renderer's lifetime; the constructor rejects null, so
        /// every later member can use it without checks.
        /// </summary>
        private readonly ICoreClientAPI _capi;
        /// <summary>
        /// Zero means no listener is registered, which lets Dispose run more than once without
        /// unregistering twice.
        /// </summary>
        private long _tickListenerId;

        /// <summary>
        /// 100ms (10 Hz) client tick interval for spawning fog.
        /// </summary>
        private const int TickIntervalMs = 100;

        /// <summary>
        /// Pooled <see cref="SimpleParticleProperties"/> instance that the tick
        /// handler mutates in-place per spawn. This avoids allocating a fresh
        /// <c>SimpleParticleProperties</c> (and its vector members) for every
        /// particle. The client tick is single-threaded, so the in-place
        /// mutation pattern is safe.
        /// </summary>
        private SimpleParticleProperties _pooledProps;

        /// <summary>
        /// Used only from the tick handler, so an unsynchronised Random is enough for jitter,
        /// heights and lifetimes.
        /// </summary>
        private readonly Random _rng = new Random();

        /// <summary>
        /// Per-particle opacity evolution: a linear curve with factor -20
        /// applied over the particle lifetime, so the fog thins as it drifts.
        /// </summary>
        private static readonly EvolvingNatFloat OpacityCurve =
            EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -20f);

        /// <summary>
        /// Fog color. RGBA: 230/60, a very light grey at ~24% opacity. The
        /// particle's alpha is further shaped by <see cref="OpacityCurve"/>.
        /// </summary>
        private static readonly int ColorFog = ColorUtil.ColorFromRgba(230, 230, 230, 60);

        public LeylineFogRenderer(ICoreClientAPI capi)
        {
            _capi = capi ?? throw new ArgumentNullException(nameof(capi));
            // Registration happens in the constructor, so fog starts on the next tick and runs
            // until Dispose is called.
            _tickListenerId = capi.Event.RegisterGameTickListener(OnClientTick, TickIntervalMs);
        }

        public void Dispose()
        {
            // A second Dispose call finds the id already reset to zero and does nothing.
            if (_tickListenerId != 0)
            {
                _capi.Event.UnregisterGameTickListener(_tickListenerId);
                _tickListenerId = 0;
            }
        }

        private void OnClientTick(float dt)
        {
            var config = RenteVoModSystem.Config;
            // Checked on every tick, so toggling the config stops or resumes fog without
            // recreating the renderer.
            if (!config.EnableLeylineFog) return;

            var player = _capi.World.Player?.Entity;
            // The player entity can be null while the world is still loading; no position means
            // nothing to draw around.
            if (player == null) return;

            double camX = player.Pos.X;
            double camY = player.Pos.Y;
            double camZ = player.Pos.Z;
            // The world seed drives both pair discovery and schedule phases, so every client in
            // the same world sees the same pairs at the same times.
            long seed = _capi.World.Seed;

            int tileSize = config.LeyLineTileSize;
            double jitter = config.LeyLineJitter;
            double maxPairDistance = config.LeylineVfxMaxPairDistance;
            double playerRadius = config.LeylineVfxPlayerRadius;

            List<LeylinePair> visiblePairs = LeylinePairing.FindVisiblePairs(
                seed, camX, camZ, playerRadius, maxPairDistance, tileSize, jitter);
            if (visiblePairs.Count == 0) return;

            // Compared as a squared value so the per-sample distance test needs no square root; a
            // radius of 40 gives 1600.
            double camR2 = config.LeylineFogCameraRadius * config.LeylineFogCameraRadius;
            // Clamped to at least 1, so a zero or negative config value still draws one sample per
            // pair instead of disabling fog silently.
            int samples = Math.Max(1, config.LeylineFogSamplesPerPair);
            int particlesPerSample = Math.Max(1, config.LeylineFogParticlesPerSample);
            double bandWidth = config.LeylineFogBandWidth;

            // bypassSchedule renders every visible pair at full intensity,
            // ignoring the calendar schedule.
            bool bypassSchedule = config.LeylineVfxBypassSchedule;

            // Per-pair phase offset derived from the world seed, so each
            // pair's window is staggered against the others. Each pair has
            // the same duty cycle (period / window identical), but the
            // window boundaries are offset across the period, so pairs do
            // not turn on and off in lockstep.
            double calendarDaysElapsed = _capi.World.Calendar.TotalDays;
            // Converts the calendar to absolute in-game hours; with 24 hours per day, 2.5 elapsed
            // days gives 60 hours.
            double calendarHours = calendarDaysElapsed * _capi.World.Calendar.HoursPerDay;
            // Period is configured in days and window in hours, so both are brought into hours
            // before the schedule is asked.
            double periodHours = config.LeylineFogPeriodDays * _capi.World.Calendar.HoursPerDay;
            double durationHours = config.LeylineFogWindowHours;

            foreach (var pair in visiblePairs)
            {
                double intensity;
                if (bypassSchedule)
                {
                    intensity = 1.0;
                }
                else
                {
                    // The fixed 64-bit constant salts the seed for this schedule; changing it
                    // reshuffles every pair's phase. The final 0.2 is passed through as the
                    // schedule's own parameter.
                    intensity = LeylineSchedule.GetPhaseOffsetIntensity(
                        pair, seed,
                        2237253201276288751L,
                        tileSize,
                        calendarHours,
                        periodHours,
                        durationHours,
                        0.2);
                }
                // Pairs at or near zero intensity are skipped before the per-sample minimum of 1
                // below could turn them into faint but visible fog.
                if (intensity <= 0.001) continue;

                // Density scales with intensity but never drops below one particle per sample; 4
                // particles at intensity 0.3 rounds to 1, and at 0.6 to 2.
                int scaledPerSample = Math.Max(1, (int)Math.Round(particlesPerSample * intensity));
                SpawnFogAlongPair(pair, camX, camY, camZ, camR2, samples, scaledPerSample, bandWidth);
            }
        }

        private void SpawnFogAlongPair(LeylinePair pair,
                                        double camX, double camY, double camZ,
                                        double cameraRadiusSq,
                                        int samplesPerPair, int particlesPerSample,
                                        double bandWidth)
        {
            // Direction of the straight connecting segment.
            double dxAB = pair.Bx - pair.Ax;
            // Only X and Z are used: fog follows the ground path between altars and takes its
            // height from the rain map at each sample.
            double dzAB = pair.Bz - pair.Az;
            double segLen = Math.Sqrt(dxAB * dxAB + dzAB * dzAB);
            // Coincident altars would give a zero-length segment and divide by zero when building
            // the perpendicular.
            if (segLen < 0.001) return;

            // Perpendicular unit vector in the XZ plane (rotate AB by 90°).
            double perpX = -dzAB / segLen;
            // Dividing by the length makes the perpendicular unit length, so the cross offset is
            // measured in blocks regardless of pair distance.
            double perpZ = dxAB / segLen;

            for (int s = 0; s < samplesPerPair; s++)
            {
                // Stratified sample parameter along the segment (0.0 to 1.0).
                // A small per-sample jitter avoids visible "pearl" patterning
                // along the line.
                double rawT = (s + 0.5) / samplesPerPair;
                // Jitter spans at most half a stratum either way, so samples stay roughly evenly
                // spread; with 10 samples, t moves by up to ±0.05.
                double tJitter = (_rng.NextDouble() - 0.5) / samplesPerPair;
                // The clamp keeps samples off the altars themselves, trimming 2% at each end of
                // the segment.
                double t = Math.Clamp(rawT + tJitter, 0.02, 0.98);

                // Cross-axis offset so the soft footprint reads as fog rather
                // than a single thin line.
                double cross = (_rng.NextDouble() - 0.5) * 2.0 * bandWidth;

                // Position is the point at t along AB, pushed sideways by cross, which is uniform
                // in ±bandWidth.
                double wx = pair.Ax + t * dxAB + cross * perpX;
                double wz = pair.Az + t * dzAB + cross * perpZ;

                // Skip samples outside the horizontal camera radius.
                double ddx = wx - camX;
                double ddz = wz - camZ;
                // This cull is applied per sample after jitter, so a pair only partly inside the
                // radius still draws the part that is near the camera.
                if (ddx * ddx + ddz * ddz > cameraRadiusSq) continue;

                // Each sample queries the rain map column, so fog hugs terrain and roofs rather
                // than a fixed altitude.
                int baseY = _capi.World.BlockAccessor.GetRainMapHeightAt(
                    (int)Math.Floor(wx), (int)Math.Floor(wz));

                for (int p = 0; p < particlesPerSample; p++)
                {
                    // Each particle starts 0.5 to 2.0 blocks above the rain map height, thickening
                    // the layer vertically.
                    double verticalOffset = 0.5 + _rng.NextDouble() * 1.5;
                    SpawnOneFogQuad(wx, baseY + verticalOffset, wz);
                }
            }
        }

        private void SpawnOneFogQuad(double x, double y, double z)
        {
            // Velocity envelope (blocks/sec): small lateral X/Z drift in both
            // directions (-0.01..+0.01) so the fog gently meanders, and a
            // slight upward bias on Y (+0.005..+0.03) for a slow rise.
            float minVx = -0.01f, maxVx = 0.01f;
            float minVy = 0.005f, maxVy = 0.03f;
            float minVz = -0.01f, maxVz = 0.01f;

            // The properties object is built lazily on first spawn and reused after that; only
            // position, velocity and life change per particle.
            if (_pooledProps == null)
            {
                _pooledProps = new SimpleParticleProperties
                {
                    MinQuantity = 1f,
                    AddQuantity = 0f,
                    Color = ColorFog,
                    MinPos = new Vec3d(),
                    AddPos = new Vec3d(0.6, 0.3, 0.6),
                    MinVelocity = new Vec3f(),
                    AddVelocity = new Vec3f(),
                    LifeLength = 3f,
                    GravityEffect = 0f,
                    MinSize = 1.2f,
                    MaxSize = 2.5f,
                    ParticleModel = EnumParticleModel.Quad,
                    WithTerrainCollision = false,
                    OpacityEvolve = OpacityCurve
                };
            }

            // Mutate the pooled instance in-place: position centred on the
            // sample, velocity envelope, and a 3–5 sec particle life.
            _pooledProps.MinPos.Set(x - 0.3, y, z - 0.3);
            _pooledProps.MinVelocity.Set(minVx, minVy, minVz);
            // AddVelocity is the span from min to max, so X ranges over -0.01 + [0, 0.02]; Y gives
            // 0.005 to 0.03.
            _pooledProps.AddVelocity.Set(maxVx - minVx, maxVy - minVy, maxVz - minVz);
            _pooledProps.LifeLength = 3.0f + (float)_rng.NextDouble() * 2f;

            // The pooled object is passed straight to the spawner, so all changes above must
            // finish before this call.
            _capi.World.SpawnParticles(_pooledProps, null);
        }
    }
}
