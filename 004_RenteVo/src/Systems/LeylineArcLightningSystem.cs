using System;
using System.Collections.Generic;
using System.Diagnostics;
using RenteVo.Config;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Systems;

/// <summary>
/// Periodically fires weather lightning bolts along storming leyline pairs visible to online
/// players. Polled on a 250ms server tick. VFX-only: never deals damage, spawns drops, or
/// mutates world state (calls <see cref="LeylinePairing.FindVisiblePairs"/> read-only).
/// </summary>
public sealed class LeylineArcLightningSystem : IDisposable
{
    private readonly ICoreServerAPI _sapi;
    private readonly Action<string> _logVerbose;
    private WeatherSystemServer? _weather;
    private long _tickListenerId;
    private readonly Random _rng;

    /// <summary>Hysteresis margin below the storm threshold before a previously latched arc storm
    /// resets.</summary>
    private const float StormEndHysteresis = 0.05f;

    /// <summary>Per-pair storm latch state.</summary>
    private readonly Dictionary<LeylinePair, StormState> _stormStates = new();

    /// <summary>Monotonic tick counter — increments each server tick, used to age out stale entries.</summary>
    private long _tickCounter;

    /// <summary>Stormy-state entries for <see cref="LeylinePair"/> not observed this many ticks (~21 min at 250ms) are evicted.</summary>
    private const int EvictAfterStaleTicks = 5000;

    /// <summary>Run the eviction scan every N ticks.</summary>
    private const int EvictEveryNTicks = 1000;

    public LeylineArcLightningSystem(ICoreServerAPI sapi, Action<string> logVerbose)
    {
        _sapi = sapi ?? throw new ArgumentNullException(nameof(sapi));
        _logVerbose = logVerbose ?? throw new ArgumentNullException(nameof(logVerbose));
        // Seed RNG with the world seed so it's deterministic per world.
        _rng = new Random(sapi.World.Seed & int.MaxValue);
        _tickListenerId = sapi.Event.RegisterGameTickListener(OnServerTick, TickIntervalMs);
    }

    const int TickIntervalMs = 250;

    /// <summary>Unregisters the server tick listener.</summary>
    public void Dispose()
    {
        if (_tickListenerId != 0)
        {
            _sapi.Event.UnregisterGameTickListener(_tickListenerId);
            _tickListenerId = 0;
        }
    }

    /// <summary>
    /// Forces one lightning bolt at <paramref name="pos"/>.
    /// Returns true on successful spawn, false if the weather system is unavailable.
    /// </summary>
    public bool TryForceStrike(Vec3d pos)
    {
        if (_weather == null)
        {
            _weather = _sapi.ModLoader.GetModSystem<WeatherSystemServer>(true);
            if (_weather == null) { _logVerbose("[LeylineArcLightning] TryForceStrike: WeatherSystemServer unavailable; strike not fired."); return false; }
        }

        _weather.SpawnLightningFlash(pos);
        return true;
    }

    void OnServerTick(float dt)
    {
        _tickCounter++;

        // Config is re-read every tick so a toggle takes effect without restarting the system.
        RitualConfig cfg = RenteVoModSystem.Config;
        if (!cfg.EnableLeylineArcLightning) return;

        // The weather system is looked up lazily and retried each tick until it exists.
        if (_weather == null)
        {
            _weather = _sapi.ModLoader.GetModSystem<WeatherSystemServer>(true);
            if (_weather == null) { _logVerbose("[LeylineArcLightning] WeatherSystemServer unavailable; lightning effect will not fire."); return; }
        }

        // ── Collect visible leyline pairs ──────────────────────────────────────────────
        IPlayer[] players = _sapi.World.AllOnlinePlayers;
        if (players == null || players.Length == 0) return;

        // A set, so a pair visible to several players is processed only once per tick.
        _pairScratch.Clear();
        long worldSeed = _sapi.World.Seed;
        int tileSize = cfg.LeyLineTileSize;
        double jitter = cfg.LeyLineJitter;
        double maxDist = cfg.LeylineVfxMaxPairDistance;
        double playerRadius = cfg.LeylineVfxPlayerRadius;

        foreach (IPlayer player in players)
        {
            EntityPlayer? entity = player?.Entity;
            if (entity == null) continue;
            foreach (LeylinePair pair in LeylinePairing.FindVisiblePairs(
                worldSeed, entity.Pos.X, entity.Pos.Z, playerRadius, maxDist, tileSize, jitter))
            {
                _pairScratch.Add(pair);
            }
        }

        if (_pairScratch.Count == 0) return;

        // ── Spawn lightning along each visible pair ──────────────────────────────────
        // Storm state is sampled at the geometric midpoint of the two endpoints.
        float probability = Math.Clamp(cfg.LeylineArcLightningTickProbability, 0f, 1f);
        float stormThreshold = Math.Clamp(cfg.LeylineArcLightningStormThreshold, 0f, 1f);
        float stormParticipation = Math.Clamp(cfg.LeylineArcLightningStormParticipationChance, 0f, 1f);
        double strikeSkyOffset = cfg.LeylineArcLightningStrikeSkyOffset;
        bool bypassSchedule = cfg.LeylineVfxBypassSchedule;
        // Wall-clock time since construction, not game time, so the burst schedule keeps running
        // while the game is paused.
        double channelNow = _clock.Elapsed.TotalSeconds;
        double burstPeriod = cfg.LeylineArcLightningBurstPeriodSeconds;
        double burstActive = cfg.LeylineArcLightningBurstActiveSeconds;
        int channelTileSize = cfg.LeyLineTileSize;
        long channelSeed = _sapi.World.Seed;

        foreach (LeylinePair pair in _pairScratch)
        {
            // The burst gate runs before any weather sampling or RNG draws, so inactive pairs use
            // neither.
            bool active = bypassSchedule
                || LeylineSchedule.IsBurstActive(pair, channelSeed, 4258065856097811150L, channelTileSize, channelNow,
                    burstPeriod, burstActive);
            if (!active) continue;

            double midX = (pair.Ax + pair.Bx) * 0.5;
            double midZ = (pair.Az + pair.Bz) * 0.5;

            Vec3d stormSamplePos = new Vec3d(midX, _sapi.World.SeaLevel, midZ);
            float precip = _weather.GetPrecipitation(stormSamplePos);
            bool isStorming = precip >= stormThreshold;
            // With a threshold of 0.6, a latched storm resets only when precipitation drops below
            // 0.55; values in between keep the current latch.
            bool fellBelowHysteresis = precip < (stormThreshold - StormEndHysteresis);

            // Unseen pairs start from default state: not storming, not a lightning storm.
            StormState state = _stormStates.TryGetValue(pair, out StormState existing) ? existing : default;
            state.LastSeenTick = _tickCounter;

            if (isStorming && !state.WasStorming)
            {
                // Start of a new storm: latch whether this storm "rages" (storm arcs) or stays calm.
                state.IsLightningStorm = _rng.NextDouble() < stormParticipation;
            }
            else if (fellBelowHysteresis && state.WasStorming)
            {
                // Storm cleared below the hysteresis margin: reset the latch.
                state.IsLightningStorm = false;
            }
            // WasStorming stays true inside the hysteresis band, so a dip to 0.58 does not re-roll
            // participation when precipitation climbs back to 0.6.
            state.WasStorming = isStorming || (state.WasStorming && !fellBelowHysteresis);

            _stormStates[pair] = state;

            // Strikes need live precipitation at the threshold, not just a latched storm.
            if (!isStorming) continue;
            if (!state.IsLightningStorm) continue;
            // The per-tick chance is drawn only for raging storms, so the shared RNG sequence
            // depends on which pairs qualify.
            if (_rng.NextDouble() >= probability) continue;

            // Uniform position along the straight segment between the two nodes.
            double selectT = _rng.NextDouble();
            double strikeTileX = pair.Ax + selectT * (pair.Bx - pair.Ax);
            double strikeTileZ = pair.Az + selectT * (pair.Bz - pair.Az);

            // Only strike if the chosen point still samples inside the storm band at sea level.
            Vec3d strikeSamplePos = new Vec3d(strikeTileX, _sapi.World.SeaLevel, strikeTileZ);
            float strikePrecip = _weather.GetPrecipitation(strikeSamplePos);
            // A random point on a long segment may lie outside the rain cell that covers the
            // midpoint.
            if (strikePrecip < stormThreshold) continue;

            // The bolt itself is spawned the configured offset above sea level.
            Vec3d strikePos = new Vec3d(strikeTileX, _sapi.World.SeaLevel + strikeSkyOffset, strikeTileZ);

            _weather.SpawnLightningFlash(strikePos);
        }

        // At 250ms ticks the scan runs about every 4 minutes and drops pairs unseen for about 21
        // minutes.
        if (_tickCounter % EvictEveryNTicks == 0 && _stormStates.Count > 0)
        {
            long cutoff = _tickCounter - EvictAfterStaleTicks;
            // The list is allocated only when something is stale, and removal happens after
            // enumeration because the dictionary cannot change while it is enumerated.
            List<LeylinePair>? stale = null;
            foreach (KeyValuePair<LeylinePair, StormState> kvp in _stormStates)
            {
                if (kvp.Value.LastSeenTick < cutoff)
                {
                    stale ??= new List<LeylinePair>();
                    stale.Add(kvp.Key);
                }
            }
            if (stale != null)
            {
                foreach (LeylinePair key in stale)
                {
                    _stormStates.Remove(key);
                }
            }
        }
    }

    /// <summary>Reused per-tick set of visible leyline pairs.</summary>
    private readonly HashSet<LeylinePair> _pairScratch = new();

    /// <summary>Per-pair storm state: tracks whether the storm is currently active and whether this storm was chosen for arc lightning.</summary>
    private struct StormState
    {
        /// <summary>Whether the previous sample was inside a storm band.</summary>
        public bool WasStorming;

        /// <summary>Whether the current storm was chosen as an "arc lightning" storm (vs. calm rain passing through).</summary>
        public bool IsLightningStorm;

        /// <summary>Tick counter value when this state was last written — used to age out and evict stale entries.</summary>
        public long LastSeenTick;
    }

    /// <summary>Clock driving the burst schedule.</summary>
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
}
