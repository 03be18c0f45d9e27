using System;
using RenteVo.Systems;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RenteVo.Gui;

/// <summary>
/// Client-side manager for the apex-tier crafter's "Reality Flattening"
/// cinematic. Subscribes to <see cref="RitualNetwork.GreenFlashReceived"/>;
/// when a packet arrives, drives a particle-based cinematic anchored
/// at the packet's X/Z position just below the cloud level:
///
/// <list type="number">
/// <item>0-20s: Spoke rays radiate from the hub, ramping up quadratically.</item>
/// <item>17.5-20s: Harbinger wisps rise around the anchor.</item>
/// <item>19.0s: Deep bell plays at the anchor.</item>
/// <item>19.8s: Translocate-breakdimension plays at the anchor.</item>
/// <item>20.0s: Spoke flare, ground beam, ground impact ring, ground
///   column and the main flash burst spawn.</item>
/// <item>20.0s-duration: Spokes and afterglow decay exponentially.</item>
/// </list>
///
/// A second packet while a flash is running restarts the cinematic.
/// </summary>
public sealed class GreenFlashRenderer : IDisposable
{
    // === Particle system tunables ===

    /// <summary>
    /// Afterglow particles per tick at full intensity after the burst.
    /// The count decays exponentially over the remaining duration.
    /// </summary>
    private const int DecayParticlesPerTick = 15;

    /// <summary>Particle count of the main flash burst.</summary>
    private const int BurstParticleCount = 2500;

    // === State ===

    private readonly System.Random _rng = new();
    private readonly ICoreClientAPI _capi;
    private readonly RitualNetwork _network;
    private readonly float[] _spokeDirX = new float[SpokeCount];
    private readonly float[] _spokeDirZ = new float[SpokeCount];

    private bool _active;
    private double _worldX, _worldZ, _baseY, _crownY;
    private float _duration;
    private float _elapsed;
    private bool _burstSpawned;
    private bool _bellPlayed;
    private bool _burstSoundPlayed;
    private bool _spokeFlared;
    private const bool DiagLoggingEnabled = false;
    private bool _diagBurstLogged;
    private long _tickListenerId;

    // === Constants ===

    private static readonly AssetLocation SoundBell =
        new("game", "sounds/effect/deepbell");
    private static readonly AssetLocation SoundBurst =
        new("game", "sounds/effect/translocate-breakdimension");

    private static readonly int ColorFlashCore = ColorUtil.ColorFromRgba(160, 255, 180, 255);
    private static readonly int ColorFlashMid = ColorUtil.ColorFromRgba(80, 255, 40, 255);
    private static readonly int ColorFlashEdge = ColorUtil.ColorFromRgba(60, 200, 10, 220);
    private static readonly int ColorHarbinger = ColorUtil.ColorFromRgba(50, 180, 20, 100);
    private static readonly int ColorHarbingerBright = ColorUtil.ColorFromRgba(70, 220, 60, 150);
    private static readonly int ColorSpokeFaint = ColorUtil.ColorFromRgba(40, 160, 200, 140);
    private static readonly int ColorSpokeMid = ColorUtil.ColorFromRgba(60, 210, 255, 200);
    private static readonly int ColorSpokeFlare = ColorUtil.ColorFromRgba(180, 245, 255, 245);

    // Timeline (seconds into the cinematic).
    private const float HarbingerStartTime = 17.5f;
    private const float BurstTime = 20f;

    private const float FlashMaxHeight = 400f;        // light-pillar height above _baseY
    private const float FlashHalfWidth = 60f;         // particle cluster radius (blocks)

    // Spoke wheel — N=14 spokes radiating from the hub at crown height.
    private const int SpokeCount = 14;
    private const float CrownHeight = 30f;            // hub height above _baseY
    private const float CloudMarginBelowCrown = 5f;   // hub sits this far under the cloud level

    // Emissive + glow flag set on flash particles so they stay
    // visible against daylight and fog.
    private const int FullLightEmission = 2147483647;
    private const int FullGlowFlag = 255;

    // Sound attenuation ranges for PlaySoundAt.
    private const float BellSoundRange = 400f;
    private const float BurstSoundRange = 500f;

    // The cinematic clock advances with the calendar speed
    // (SpeedOfTime × CalendarSpeedMul) relative to the default,
    // clamped to [1, MaxAdvanceMultiplier].
    private const float DefaultEffectiveGameSpeed = 30f; // default SpeedOfTime × CalendarSpeedMul
    private const float MaxAdvanceMultiplier = 12f;

    // Beam, spoke and wisp tunables.
    private const int BeamParticlesPerBlock = 6;
    private const float BeamJitterHalfWidth = 1.5f;
    private const float SpokeLength = 2000f;
    private const float SpokeWidth = 4f;
    private const int SpokeParticlesPerRay = 18;
    private const int SpokeFlareParticlesPerRay = 45;
    private const int HarbingerParticlesPerTick = 8;

    /// <summary>
    /// Constructs the renderer and subscribes to the network's packet
    /// stream. <see cref="Dispose"/> unsubscribes and stops any running
    /// cinematic.
    /// </summary>
    public GreenFlashRenderer(ICoreClientAPI capi, RitualNetwork network)
    {
        _capi = capi ?? throw new ArgumentNullException(nameof(capi));
        _network = network ?? throw new ArgumentNullException(nameof(network));
        _network.GreenFlashReceived += OnGreenFlashReceived;
    }

    public void Dispose()
    {
        // Unsubscribes first so a packet arriving during disposal cannot register a new listener
        // after StopFlash.
        _network.GreenFlashReceived -= OnGreenFlashReceived;
        StopFlash();
    }

    // === Packet handler ===

    private void OnGreenFlashReceived(GreenFlashPacket packet)
    {
        // If a flash is already running, restart cleanly.
        StopFlash();

        _worldX = packet.WorldX;
        _worldZ = packet.WorldZ;
        // The hub sits just below the cloud level, which is derived from
        // the relative cloud level and the world's height.
        float cloudLevelRel = _capi.ModLoader
            .GetModSystem<Vintagestory.GameContent.WeatherSystemClient>()?.CloudLevelRel ?? 1f;
        // Example: a relative level of 0.5 on a 256-high map puts the cloud level at 128, the hub
        // at 123 and the base at 93.
        int mapHeight = _capi.World.BlockAccessor.MapSizeY;
        double cloudBandCenterY = cloudLevelRel * mapHeight;
        _crownY = cloudBandCenterY - CloudMarginBelowCrown;
        _baseY = _crownY - CrownHeight;
        _duration = packet.DurationSeconds;
        _elapsed = 0f;
        _active = true;
        _burstSpawned = false;
        _bellPlayed = false;
        _burstSoundPlayed = false;
        _spokeFlared = false;
        _diagBurstLogged = false;

        // Lock the spoke azimuths for this flash. A single random
        // offset is sampled here and shared by the spoke rays and the
        // spoke flare, so every spoke stays on the same 14 direction
        // rays for the entire cinematic.
        float spokeAzimuthOffset = (float)(_rng.NextDouble() * Math.PI * 2);
        const float spokeStep = (float)(Math.PI * 2 / SpokeCount);
        for (int i = 0; i < SpokeCount; i++)
        {
            float theta = spokeAzimuthOffset + i * spokeStep;
            _spokeDirX[i] = (float)Math.Cos(theta);
            _spokeDirZ[i] = (float)Math.Sin(theta);
        }

        // The listener runs every 50 ms. Its id is stored so StopFlash can unregister it, and an
        // id of 0 counts as no listener.
        _tickListenerId = _capi.Event.RegisterGameTickListener(OnClientTick, 50);
    }

    private void OnClientTick(float dt)
    {
        if (!_active) return;

        // Advance elapsed time scaled by the calendar speed relative to
        // the default, clamped to [1, MaxAdvanceMultiplier].
        var calendar = _capi.World.Calendar;
        // Example: SpeedOfTime 60 × CalendarSpeedMul 0.5 = 30, giving a rate of 1; 720 × 1 = 720
        // gives 24, clamped to 12. A slowed or paused calendar still advances at 1, so the
        // cinematic always finishes.
        float advanceRate = GameMath.Clamp(
            (calendar.SpeedOfTime * calendar.CalendarSpeedMul) / DefaultEffectiveGameSpeed,
            1f, MaxAdvanceMultiplier);
        _elapsed += dt * advanceRate;

        // Ends on scaled time, not wall time, so a fast calendar shortens the whole timeline;
        // StopFlash unregisters this listener, so nothing runs after the last tick.
        if (_elapsed >= _duration)
        {
            StopFlash();
            return;
        }

        double baseX = _worldX;
        double baseY = _baseY;
        double baseZ = _worldZ;
        double crownY = _crownY;

        // === SPOKE WHEEL ===
        //
        // Spoke-roll intensity: quadratic ramp 0 → 1 over [0, burst],
        // then an exponential decay over [burst, duration].
        float intensity;
        if (_elapsed < BurstTime)
        {
            // Example: at 10s p is 0.5 and intensity 0.25, so each spoke gets 4 particles; at 19s
            // intensity is about 0.9 and each spoke gets 16.
            float p = _elapsed / BurstTime;
            intensity = p * p;
            SpawnSpokeRays(baseX, crownY, baseZ, intensity);
        }
        else
        {
            // Example: duration 30 and elapsed 25 give progress 0.5 and a factor of e^-2 ≈ 0.135.
            // The Math.Max floor keeps this finite when the duration is at or below BurstTime, in
            // which case the tick at the top stops the flash before this branch matters.
            float decayProgress = (_elapsed - BurstTime) / Math.Max(0.01f, _duration - BurstTime);
            float decayFactor = (float)Math.Exp(-4.0 * decayProgress);
            // Spokes stop at a factor of 0.02, about 98% of the way through the decay, while the
            // afterglow below runs on to 0.01. At full decay the spokes are passed half the
            // factor, so they restart at half strength right after the burst.
            if (decayFactor > 0.02f)
            {
                SpawnSpokeRays(baseX, crownY, baseZ, decayFactor * 0.5f);
            }
        }

        // Spoke flare fires once at the burst moment, along the same
        // locked spoke azimuths.
        if (!_spokeFlared && _elapsed >= BurstTime)
        {
            _spokeFlared = true;
            SpawnSpokeFlare(baseX, crownY, baseZ);
        }

        // Deep bell at BellTime, once per cinematic.
        if (!_bellPlayed && _elapsed >= BellTime)
        {
            _bellPlayed = true;
            PlayWorldSound(SoundBell, baseX, baseY, baseZ, 0.7f, BellSoundRange, 0.4f);
        }

        // Burst sound at BurstSoundTime, once per cinematic.
        if (!_burstSoundPlayed && _elapsed >= BurstSoundTime)
        {
            _burstSoundPlayed = true;
            PlayWorldSound(SoundBurst, baseX, baseY, baseZ, 0.85f, BurstSoundRange, 0.6f);
        }

        // Harbinger phase: between HarbingerStartTime and BurstTime, green
        // wisps rise around the anchor. Smoothstep intensity ramps from 0
        // at the start of the window to 1 at the end.
        if (_elapsed >= HarbingerStartTime && _elapsed < BurstTime)
        {
            // Example: at 18.75s t is 0.5 and smoothstep is 0.5, giving 4 wisps. Math.Max keeps at
            // least one wisp at the very start of the window.
            float t = (_elapsed - HarbingerStartTime) / (BurstTime - HarbingerStartTime);
            float wispIntensity = t * t * (3 - 2 * t);  // smoothstep
            int wispCount = Math.Max(1, (int)(HarbingerParticlesPerTick * wispIntensity));
            SpawnHarbingerWisps(baseX, baseY, baseZ, wispCount, wispIntensity);
        }

        // Flash burst at BurstTime; `_burstSpawned` keeps it to one tick.
        if (!_burstSpawned && _elapsed >= BurstTime)
        {
            _burstSpawned = true;
            SpawnFlashBurst(baseX, baseY, baseZ);
        }

        // === AFTERGLOW ===
        //
        // Past BurstTime, afterglow particles keep spawning around the
        // flash site with a count that decays exponentially over the
        // remaining duration.
        if (_elapsed >= BurstTime)
        {
            float decayProgress = (_elapsed - BurstTime) / Math.Max(0.01f, _duration - BurstTime);
            float decayFactor = (float)Math.Exp(-4.0 * decayProgress);
            if (decayFactor > 0.01f)
            {
                // Example: a factor of 0.5 gives 7 particles. The count reaches 0 once the factor
                // falls below 1/15, so the 0.01 check above rarely decides anything.
                int decayCount = (int)(DecayParticlesPerTick * decayFactor);
                if (decayCount > 0)
                {
                    SpawnAfterglowParticles(baseX, baseY, baseZ, decayCount, decayFactor);
                }
            }
        }
    }

    private void PlayWorldSound(AssetLocation sound,
        double sx, double sy, double sz,
        float pitch, float range, float volume)
    {
        _capi.World.PlaySoundAt(sound, sx, sy, sz,
            null, pitch, range, volume);
    }

    private void StopFlash()
    {
        // The other timeline fields are left as they are. Every path that starts a flash resets
        // them in OnGreenFlashReceived.
        _active = false;
        _burstSpawned = false;
        _bellPlayed = false;
        _burstSoundPlayed = false;
        _spokeFlared = false;
        // Guarded so that a repeated stop, or a stop before any flash, does not unregister id 0.
        if (_tickListenerId != 0)
        {
            _capi.Event.UnregisterGameTickListener(_tickListenerId);
            _tickListenerId = 0;
        }
    }

    private void DiagLog(string msg)
    {
    }

    // === Phase 1: Flash burst ===

    /// <summary>
    /// Main burst at the flash position: dispatches the ground beam,
    /// ground impact ring and ground column, then spawns
    /// <see cref="BurstParticleCount"/> particles in a pillar whose
    /// height tapers with distance from the center.
    /// </summary>
    private void SpawnFlashBurst(double baseX, double baseY, double baseZ)
    {
        if (!_diagBurstLogged)
        {
            _diagBurstLogged = true;
            DiagLog($"BURST FIRING at ({baseX:F0},{baseY:F0},{baseZ:F0}) " +
                $"- dispatching ground beam + ring + burst + sky dome");
        }

        SpawnGroundBeam(baseX, baseY, baseZ);
        SpawnGroundImpactRing(baseX, baseZ);
        SpawnGroundBurst(baseX, baseZ);

        for (int i = 0; i < BurstParticleCount; i++)
        {
            double theta = _rng.NextDouble() * Math.PI * 2;
            float dirX = (float)Math.Cos(theta);
            float dirZ = (float)Math.Sin(theta);

            float rNorm = (float)_rng.NextDouble();
            float r = rNorm * FlashHalfWidth;
            double hRand = _rng.NextDouble();
            // Squaring a uniform value puts most particles low in the pillar; the taper 1 - r²
            // brings the height to 0 at the rim.
            double heightNorm = hRand * hRand;
            float taper = 1f - rNorm * rNorm;
            double pY = baseY + heightNorm * FlashMaxHeight * taper;
            double pX = baseX + dirX * r;
            double pZ = baseZ + dirZ * r;

            float heightF = (float)heightNorm;
            int color;
            if (rNorm < 0.3f && heightF < 0.3f)
            {
                color = ColorFlashCore;
            }
            else if (rNorm < 0.6f)
            {
                color = ColorFlashMid;
            }
            else
            {
                color = ColorFlashEdge;
            }

            // Example: at the center size is 8, and at the rim 3, before a random ×0.7-1.3 scale.
            float size = 3f + (1f - rNorm) * 5f;
            size *= 0.7f + (float)_rng.NextDouble() * 0.6f;
            float vy = 2f + heightF * 6f;
            float horizSpeed = rNorm * BeamJitterHalfWidth;
            float lifeLength = 0.6f + (float)_rng.NextDouble() * 0.8f;

            var props = new SimpleParticleProperties(
                1f, 1f,
                color,
                new Vec3d(pX, pY, pZ),
                new Vec3d(pX + 0.5, pY + 0.5, pZ + 0.5),
                new Vec3f(dirX * horizSpeed - 0.2f, vy - 0.5f, dirZ * horizSpeed - 0.2f),
                new Vec3f(dirX * horizSpeed + 0.2f, vy + 0.5f, dirZ * horizSpeed + 0.2f),
                lifeLength,
                -0.01f,
                size * 0.8f,
                size * 1.2f,
                EnumParticleModel.Quad)
            {
                LightEmission = FullLightEmission,
                VertexFlags = FullGlowFlag,
                WithTerrainCollision = false,
                Async = true,
                OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -400),
                SizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -3f)
            };

            _capi.World.SpawnParticles(props);
        }
    }

    // === Phase 2: Ground beam ===

    /// <summary>
    /// Vertical beam from the terrain at the flash position up to the
    /// anchor height. Skipped when the beam would be shorter than 5 blocks.
    /// </summary>
    private void SpawnGroundBeam(double baseX, double baseY, double baseZ)
    {
        // The rain-map height is the top block that stops rain at this column. Unloaded or high
        // terrain can leave too little room for the beam, and that case is skipped.
        int groundY = _capi.World.BlockAccessor.GetRainMapHeightAt(
            (int)Math.Floor(baseX), (int)Math.Floor(baseZ));
        // Example: ground at 70 and a base at 93 give a beam of 22 blocks and 132 particles.
        double beamHeight = baseY - (groundY + 1);
        if (beamHeight < 5)
        {
            DiagLog($"  SpawnGroundBeam SKIPPED: groundY={groundY} " +
                $"baseY={baseY:F0} beamHeight={beamHeight:F0} (< 5). " +
                $"Chunk probably unloaded on this client, or anchor " +
                $"is on a peak near cloud level.");
            return;
        }

        int particleCount = (int)(beamHeight * BeamParticlesPerBlock);
        DiagLog($"  SpawnGroundBeam: groundY={groundY} beamHeight={beamHeight:F0} " +
            $"particles={particleCount} " +
            $"top=({baseX:F0},{baseY:F0},{baseZ:F0}) " +
            $"bottom=({baseX:F0},{groundY + 1},{baseZ:F0})");

        for (int i = 0; i < particleCount; i++)
        {
            // Stratified sampling puts exactly one particle in each 1/count slice of the height,
            // so the beam has no gaps.
            double u = (i + _rng.NextDouble()) / particleCount;
            double startY = groundY + 1 + u * beamHeight;

            double jx = (_rng.NextDouble() - 0.5) * 2 * BeamJitterHalfWidth;
            double jz = (_rng.NextDouble() - 0.5) * 2 * BeamJitterHalfWidth;

            double pX = baseX + jx;
            double pZ = baseZ + jz;

            float fallSpeed = 0.3f + (float)_rng.NextDouble() * 0.5f;
            int color = _rng.NextDouble() < 0.25 ? ColorFlashCore : ColorFlashMid;

            // Tapering width: wider toward the top of the beam.
            float particleUFromTop = (float)u;
            // u runs from 0 at the ground to 1 at the base, so the width grows from 1.5 to 3
            // toward the top.
            float widthScale = BeamJitterHalfWidth + particleUFromTop * BeamJitterHalfWidth;
            widthScale *= 0.85f + (float)_rng.NextDouble() * 0.3f;

            var props = new SimpleParticleProperties(
                1f, 1f,
                color,
                new Vec3d(pX, startY, pZ),
                new Vec3d(pX + 0.3, startY + 0.3, pZ + 0.3),
                new Vec3f(-0.05f, fallSpeed - 0.1f, -0.05f),
                new Vec3f(0.05f, fallSpeed + 0.1f, 0.05f),
                0.7f + (float)_rng.NextDouble() * 0.8f,
                0f,
                widthScale * 0.85f,
                widthScale * 1.15f,
                EnumParticleModel.Quad)
            {
                LightEmission = FullLightEmission,
                VertexFlags = FullGlowFlag,
                WithTerrainCollision = false,
                Async = true,
                OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -250),
                SizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -1.2f)
            };

            _capi.World.SpawnParticles(props);
        }
    }

    // === Phase 3: Ground impact ring ===

    /// <summary>
    /// 1200 particles spawned just above the ground at the flash position
    /// and pushed outward horizontally in all directions with a light
    /// upward drift. Lifetimes of 2-3.5s.
    /// </summary>
    private void SpawnGroundImpactRing(double baseX, double baseZ)
    {
        int groundY = _capi.World.BlockAccessor.GetRainMapHeightAt(
            (int)Math.Floor(baseX), (int)Math.Floor(baseZ));
        DiagLog($"  SpawnGroundImpactRing: center=({baseX:F0},{groundY + 1},{baseZ:F0}) " +
            $"particles=1200 maxRadius~35blk lifeLength=2.0-3.5s");
        for (int i = 0; i < 1200; i++)
        {
            // Evenly spaced azimuths with a small random offset.
            double theta = ((double)i / 1200) * (Math.PI * 2) + _rng.NextDouble() * 0.02;
            float dirX = (float)Math.Cos(theta);
            float dirZ = (float)Math.Sin(theta);
            // The spawn radius is only 1.5 blocks. The ring's spread comes from the 4-10 blocks/s
            // outward speed over a 2-3.5 s life.
            float maxRadius = BeamJitterHalfWidth;

            float r = (float)_rng.NextDouble() * maxRadius;
            double spawnX = baseX + dirX * r;
            double spawnZ = baseZ + dirZ * r;
            // Spawn just slightly above ground so nothing clips oddly.
            double spawnY = groundY + 0.5 + _rng.NextDouble() * 2.0;

            // Horizontal push of 4-10 blocks/s.
            float horizSpeed = (4f + (float)_rng.NextDouble() * 6f);
            float vx = dirX * horizSpeed;
            float vz = dirZ * horizSpeed;
            // Light upward drift.
            float vy = 0.2f + (float)_rng.NextDouble() * 0.6f;
            double colorRand = _rng.NextDouble();
            int color = colorRand < 0.7 ? ColorFlashMid :
                        colorRand < 0.9 ? ColorFlashCore : ColorFlashEdge;

            // Big initial particle size to read on screen.
            float size = 4f + (float)_rng.NextDouble() * 4f;

            var props = new SimpleParticleProperties(
                1f, 1f,
                color,
                new Vec3d(spawnX, spawnY, spawnZ),
                new Vec3d(spawnX + 0.3, spawnY + 0.3, spawnZ + 0.3),
                new Vec3f(vx - 0.2f, vy - 0.1f, vz - 0.2f),
                new Vec3f(vx + 0.2f, vy + 0.1f, vz + 0.2f),
                2f + (float)_rng.NextDouble() * BeamJitterHalfWidth,
                -0.02f,
                size * 0.9f,
                size * 1.2f,
                EnumParticleModel.Quad)
            {
                LightEmission = FullLightEmission,
                VertexFlags = FullGlowFlag,
                WithTerrainCollision = false,
                Async = true,
                OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -120),
                SizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -0.8f)
            };

            _capi.World.SpawnParticles(props);
        }
    }

    // === Phase 4: Ground column ===

    /// <summary>
    /// 800 particles in a column rising from the ground at the flash
    /// position (half-width 30, up to 100 blocks high). Height is
    /// squared-random and tapers toward the column's edge; colors shift
    /// from core through mid to edge with distance from the center.
    /// </summary>
    private void SpawnGroundBurst(double baseX, double baseZ)
    {
        // The + 1 starts the column on top of the surface block rather than inside it.
        double groundY = _capi.World.BlockAccessor.GetRainMapHeightAt(
            (int)Math.Floor(baseX), (int)Math.Floor(baseZ)) + 1;
        float halfWidth = 30f;
        float maxHeight = 100f;
        DiagLog($"  SpawnGroundBurst: center=({baseX:F0},{groundY:F0},{baseZ:F0}) " +
            $"particles={800} halfWidth={halfWidth:F0} " +
            $"maxHeight={maxHeight:F0}");

        for (int i = 0; i < 800; i++)
        {
            double theta = _rng.NextDouble() * Math.PI * 2;
            float dirX = (float)Math.Cos(theta);
            float dirZ = (float)Math.Sin(theta);

            float rNorm = (float)_rng.NextDouble();
            float r = rNorm * halfWidth;
            double hRand = _rng.NextDouble();
            double heightNorm = hRand * hRand;
            float taper = 1f - rNorm * rNorm;
            double pY = groundY + heightNorm * maxHeight * taper;
            double pX = baseX + dirX * r;
            double pZ = baseZ + dirZ * r;

            float heightF = (float)heightNorm;
            int color;
            if (rNorm < 0.3f && heightF < 0.3f)
            {
                color = ColorFlashCore;
            }
            else if (rNorm < 0.6f)
            {
                color = ColorFlashMid;
            }
            else
            {
                color = ColorFlashEdge;
            }

            float size = 3f + (1f - rNorm) * 5f;
            size *= 0.7f + (float)_rng.NextDouble() * 0.6f;
            float vy = 1f + heightF * 3f;
            float horizSpeed = rNorm * 1f;
            float lifeLength = 0.8f + (float)_rng.NextDouble() * 1.2f;

            var props = new SimpleParticleProperties(
                1f, 1f,
                color,
                new Vec3d(pX, pY, pZ),
                new Vec3d(pX + 0.5, pY + 0.5, pZ + 0.5),
                new Vec3f(dirX * horizSpeed - 0.15f, vy - 0.3f, dirZ * horizSpeed - 0.15f),
                new Vec3f(dirX * horizSpeed + 0.15f, vy + 0.3f, dirZ * horizSpeed + 0.15f),
                lifeLength,
                -0.01f,
                size * 0.8f,
                size * 1.2f,
                EnumParticleModel.Quad)
            {
                LightEmission = FullLightEmission,
                VertexFlags = FullGlowFlag,
                WithTerrainCollision = false,
                Async = true,
                OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -200),
                SizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -1.5f)
            };

            _capi.World.SpawnParticles(props);
        }
    }

    // === Afterglow ===

    /// <summary>
    /// Afterglow particles around the flash site after the burst. Size
    /// scales with <paramref name="intensity"/>; particles rise and fade.
    /// </summary>
    private void SpawnAfterglowParticles(double baseX, double baseY, double baseZ, int count, float intensity)
    {
        for (int i = 0; i < count; i++)
        {
            double theta = _rng.NextDouble() * Math.PI * 2;
            float dirX = (float)Math.Cos(theta);
            float dirZ = (float)Math.Sin(theta);

            float rNorm = (float)_rng.NextDouble();
            float r = rNorm * FlashHalfWidth * 0.5f;
            double hRand = _rng.NextDouble();
            double heightNorm = hRand * hRand;
            float taper = 1f - rNorm * rNorm;
            // The afterglow covers half the burst's radius and half its height: up to 30 blocks
            // out and 200 up.
            double pY = baseY + heightNorm * FlashMaxHeight * 0.5 * taper;
            double pX = baseX + dirX * r;
            double pZ = baseZ + dirZ * r;

            int color = rNorm < 0.4f ? ColorFlashMid : ColorFlashEdge;
            float size = BeamJitterHalfWidth + (1f - rNorm) * 2.5f;
            size *= intensity;
            float vy = 0.5f + (float)_rng.NextDouble() * 2f;
            float horizSpeed = rNorm * 0.3f;

            var props = new SimpleParticleProperties(
                1f, 1f,
                color,
                new Vec3d(pX, pY, pZ),
                new Vec3d(pX + 0.3, pY + 0.3, pZ + 0.3),
                new Vec3f(dirX * horizSpeed, vy, dirZ * horizSpeed),
                new Vec3f(dirX * horizSpeed + 0.1f, vy + 0.5f, dirZ * horizSpeed + 0.1f),
                0.5f + (float)_rng.NextDouble() * 0.8f,
                -0.01f,
                size * 0.7f,
                size * 1f,
                EnumParticleModel.Quad)
            {
                LightEmission = FullLightEmission,
                VertexFlags = FullGlowFlag,
                WithTerrainCollision = false,
                OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -300)
            };

            _capi.World.SpawnParticles(props);
        }
    }

    // === Spoke Rays ===
    //
    // 14 blue rays radiating outward from the hub at crown height.
    // Before the burst they ramp up with the elapsed time; after the
    // burst they decay exponentially.

    /// <summary>
    /// Spawns the blue spoke rays. Each of the <see cref="SpokeCount"/>
    /// spokes is a strip of particles along its direction from the hub
    /// out to <see cref="SpokeLength"/>. Count ramps with
    /// <paramref name="intensity"/> (0..1).
    /// </summary>
    private void SpawnSpokeRays(double hubX, double hubY, double hubZ, float intensity)
    {
        // Hardcodes the same 18 as SpokeParticlesPerRay. At least one particle per spoke spawns
        // even at intensity 0, which is the first tick.
        int perSpoke = Math.Max(1, (int)(18 * intensity));
        int color = intensity > 0.6f ? ColorSpokeMid : ColorSpokeFaint;

        for (int i = 0; i < SpokeCount; i++)
        {
            float dirX = _spokeDirX[i];
            float dirZ = _spokeDirZ[i];
            for (int j = 0; j < perSpoke; j++)
            {
                // Distribute along the spoke length (0 → SpokeLength)
                float r = (float)_rng.NextDouble() * SpokeLength;
                double px = hubX + dirX * r;
                double pz = hubZ + dirZ * r;
                // Small positional jitter gives the spoke visual depth.
                double py = hubY + ((float)_rng.NextDouble() - 0.5f) * 4f;
                px += ((float)_rng.NextDouble() - 0.5f) * 4f;
                pz += ((float)_rng.NextDouble() - 0.5f) * 4f;

                // Example: intensity 1 gives a width of 1.5-3.5; intensity 0 scales that by 0.6.
                float widthScale = (BeamJitterHalfWidth + (float)_rng.NextDouble() * 2f) * (0.6f + intensity * 0.4f);
                float vMag = 0.15f + (float)_rng.NextDouble() * 0.2f;

                var props = new SimpleParticleProperties(
                    1f, 1f,
                    color,
                    new Vec3d(px, py, pz),
                    new Vec3d(px + 0.1, py + 0.1, pz + 0.1),
                    new Vec3f(dirX * vMag - 0.02f, -0.02f, dirZ * vMag - 0.02f),
                    new Vec3f(dirX * vMag + 0.02f, 0.02f, dirZ * vMag + 0.02f),
                    0.8f + (float)_rng.NextDouble() * 1.2f,
                    0f,
                    widthScale * 0.8f,
                    widthScale * 1.2f,
                    EnumParticleModel.Quad)
                {
                    LightEmission = FullLightEmission,
                    VertexFlags = FullGlowFlag,
                    WithTerrainCollision = false,
                    Async = true,
                    OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -100)
                };

                _capi.World.SpawnParticles(props);
            }
        }
    }

    // === Spoke Flare ===
    //
    // At the burst moment the spoke wheel flares: particles spawn along
    // each of the 14 pre-locked spoke azimuths and drift outward along
    // them. The spoke directions are computed once per cinematic in
    // OnGreenFlashReceived, so the flare reuses exactly those rays.

    /// <summary>
    /// Outward flare along each spoke when the flash launches. Each spoke
    /// spawns <see cref="SpokeFlareParticlesPerRay"/> particles along its
    /// length with a small position scatter and a horizontal outward push.
    /// Lifetime is only 0.3-0.7s so the flare reads as a fast bright burst.
    /// </summary>
    private void SpawnSpokeFlare(double hubX, double hubY, double hubZ)
    {
        for (int i = 0; i < SpokeCount; i++)
        {
            float dirX = _spokeDirX[i];
            float dirZ = _spokeDirZ[i];

            for (int p = 0; p < SpokeFlareParticlesPerRay; p++)
            {
                // Flare particles are scattered over the full 2000-block spoke, in the same way as
                // the rays.
                float rStart = (float)_rng.NextDouble() * SpokeLength;
                double px = hubX + dirX * rStart;
                double pz = hubZ + dirZ * rStart;
                double py = hubY + ((float)_rng.NextDouble() - 0.5f) * SpokeWidth * 0.5f;
                px += ((float)_rng.NextDouble() - 0.5f) * SpokeWidth * 0.7f;
                pz += ((float)_rng.NextDouble() - 0.5f) * SpokeWidth * 0.7f;

                float size = 2.5f + (float)_rng.NextDouble() * 3.5f;
                float horizSpeed = BeamJitterHalfWidth + (float)_rng.NextDouble() * 2f;
                float vx = dirX * horizSpeed;
                float vz = dirZ * horizSpeed;
                float vy = 0f;

                var props = new SimpleParticleProperties(
                    1f, 1f,
                    ColorSpokeFlare,
                    new Vec3d(px, py, pz),
                    new Vec3d(px + 0.3, py + 0.3, pz + 0.3),
                    new Vec3f(vx - 0.1f, vy - 0.1f, vz - 0.1f),
                    new Vec3f(vx + 0.1f, vy + 0.1f, vz + 0.1f),
                    0.3f + (float)_rng.NextDouble() * 0.4f,
                    0f,
                    size * 0.8f,
                    size * 1.2f,
                    EnumParticleModel.Quad)
                {
                    LightEmission = FullLightEmission,
                    VertexFlags = FullGlowFlag,
                    WithTerrainCollision = false,
                    Async = true,
                    OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -350),
                    SizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -2f)
                };

                _capi.World.SpawnParticles(props);
            }
        }
    }

    // === Harbinger Wisps ===

    /// <summary>
    /// Green wisps rising around the anchor before the burst. Radius is
    /// up to 35% of <see cref="FlashHalfWidth"/>, height is cubic-random
    /// up to 40 blocks. Colors switch from dim to bright green once
    /// <paramref name="intensity"/> passes 0.6.
    /// </summary>
    private void SpawnHarbingerWisps(double baseX, double baseY, double baseZ, int count, float intensity)
    {
        for (int i = 0; i < count; i++)
        {
            double theta = _rng.NextDouble() * Math.PI * 2;
            float dirX = (float)Math.Cos(theta);
            float dirZ = (float)Math.Sin(theta);

            float rNorm = (float)_rng.NextDouble();
            float r = rNorm * FlashHalfWidth * 0.35f;
            double hRand = _rng.NextDouble();
            // Cubing a uniform value puts most wisps near the base; the highest reach 40 blocks
            // above it.
            double heightNorm = hRand * hRand * hRand;
            double py = baseY + heightNorm * 40;
            double px = baseX + dirX * r;
            double pz = baseZ + dirZ * r;

            int color = intensity > 0.6f ? ColorHarbingerBright : ColorHarbinger;
            // Example: intensity 1 gives a width scale of 2.0 before the random ×0.7-1.3 scale.
            float widthScale = 0.5f + intensity * BeamJitterHalfWidth;
            widthScale *= 0.7f + (float)_rng.NextDouble() * 0.6f;
            float vy = 0.3f + (float)_rng.NextDouble() * 1f;
            float horizSpeed = rNorm * 0.1f;

            var props = new SimpleParticleProperties(
                1f, 1f,
                color,
                new Vec3d(px, py, pz),
                new Vec3d(px + 0.3, py + 0.3, pz + 0.3),
                new Vec3f(dirX * horizSpeed, vy, dirZ * horizSpeed),
                new Vec3f(dirX * horizSpeed + 0.05f, vy + 0.3f, dirZ * horizSpeed + 0.05f),
                1f + (float)_rng.NextDouble() * BeamJitterHalfWidth,
                -0.005f,
                widthScale * 0.8f,
                widthScale * 1.2f,
                EnumParticleModel.Quad)
            {
                LightEmission = FullLightEmission,
                VertexFlags = FullGlowFlag,
                WithTerrainCollision = false,
                OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -80)
            };

            _capi.World.SpawnParticles(props);
        }
    }

    // === Sound timing constants ===

    /// <summary>Deep bell at t=19s.</summary>
    private const float BellTime = 19f;
    /// <summary>Translocation burst sound at t=19.8s.</summary>
    private const float BurstSoundTime = 19.8f;
}
