using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;

namespace RenteVo.Systems
{
    /// <summary>
    /// Outcome of a manual flash attempt via <see cref="GreenFlashSystem.TryFireGreenFlash"/>.
    /// Distinguishes "no players online" / "no hotspot found" from "fired" so the
    /// admin command can echo a useful message.
    /// </summary>
    public readonly struct GreenFlashFireResult
    {
        public bool Fired { get; init; }                // True iff a flash was broadcast
        public double HotspotX { get; init; }           // Only valid when Fired == true
        public double HotspotZ { get; init; }           // Only valid when Fired == true
        public string HotspotKey { get; init; }         // Cooldown-tracker key
        public double DistanceFromReference { get; init; }  // World-XZ distance from ref player
        public string ReferencePlayerName { get; init; }
        public string Reason { get; init; }             // Human-readable diagnostic
    }

    /// <summary>
    /// Read-only snapshot of a single tracked flash cooldown. Returned by
    /// <see cref="GreenFlashSystem.GetActiveCooldowns"/> for the list command.
    /// </summary>
    public readonly struct GreenFlashCooldownEntry
    {
        public string TileKey { get; init; }       // Tile "X,Z" key
        public double LastFlashDay { get; init; }  // Calendar total days at the time of the flash
        public double DaysRemaining { get; init; } // > 0 means still cooling down
    }

    /// <summary>
    /// Server-side post-sunset Green Flash driver. Once per day when the sun
    /// descends into full darkness, picks a random online player, finds the
    /// nearest eligible hotspot via
    /// <see cref="LeyLineSystem.FindHotspotsInRadius"/>, then broadcasts a
    /// <see cref="GreenFlashPacket"/> to all clients anchored on that
    /// hotspot.
    /// </summary>
    /// <remarks>
    /// Runs on a 1000ms server tick and uses the server calendar for the sun
    /// position. Persists per-hotspot cooldowns via SaveGame.StoreData so
    /// flashes don't re-fire on cooldown after a server restart.
    /// </remarks>
    public sealed class GreenFlashSystem : IDisposable
    {
        // Dependencies -----------------------------------------------------------
        private readonly ICoreServerAPI _sapi;
        /// <summary>
        /// Cooldown keys are tile coordinates, so every hotspot in the same LeyLineTileSize tile
        /// shares one cooldown entry.
        /// </summary>
        private readonly RitualNetwork _network;
        private readonly Action<string> _log;
        private readonly Action<string> _logVerbose;

        // Schedule state ----------------------------------------------------------
        private float _prevSunY = float.NaN;
        private double _prevTotalDays;
        /// <summary>
        /// Holds the floored calendar day of the last scheduled fire, and blocks a second scheduled
        /// flash on the same day. Manual fires do not update it.
        /// </summary>
        private int _lastFlashDay = int.MinValue;
        private Random _rng;
        private long _tickListenerId;

        private const string SAVE_KEY = "rentevo:green-flash-cooldowns";

        // Cooldown tracking -------------------------------------------------------

        /// <summary>
        /// Per-hotspot last-flash timestamps, keyed by tile "X,Z". Server-side
        /// authoritative; persisted via SaveGame.StoreData so the cooldown
        /// survives server restart.
        /// </summary>
        private Dictionary<string, double> _flashCooldowns = new Dictionary<string, double>();

        // Event: fires after each broadcast ---------------------------------------

        /// <summary>
        /// Fired right after a green flash is broadcast to clients.
        /// Args: (worldX, worldZ) of the flash anchor.
        /// </summary>
        public static event Action<double, double>? OnFlashFired;

        // Ctor / dispose ----------------------------------------------------------

        public GreenFlashSystem(
            ICoreServerAPI sapi,
            RitualNetwork network,
            Action<string> log,
            Action<string> logVerbose)
        {
            _sapi         = sapi        ?? throw new ArgumentNullException(nameof(sapi));
            _network      = network     ?? throw new ArgumentNullException(nameof(network));
            _log          = log         ?? throw new ArgumentNullException(nameof(log));
            _logVerbose   = logVerbose  ?? throw new ArgumentNullException(nameof(logVerbose));
            // Seeded from the world seed with the sign bit masked off. The sequence of chosen
            // players repeats for the same world across restarts.
            _rng          = new Random(unchecked((int)(sapi.World.Seed & 0x7FFFFFFF)));

            // Server tick at a 1000ms cadence.
            _tickListenerId = _sapi.Event.RegisterGameTickListener(OnServerTick, 1000);

            // Save/load hooks for persistent cooldown state.
            _sapi.Event.SaveGameLoaded  += OnSaveGameLoaded;
            _sapi.Event.GameWorldSave   += OnGameWorldSave;
        }

        public void Dispose()
        {
            if (_tickListenerId != 0)
            {
                _sapi.Event.UnregisterGameTickListener(_tickListenerId);
                _tickListenerId = 0;
            }
            _sapi.Event.SaveGameLoaded  -= OnSaveGameLoaded;
            _sapi.Event.GameWorldSave   -= OnGameWorldSave;
        }

        // Server tick -------------------------------------------------------------

        private void OnServerTick(float dt)
        {
            var cfg = RenteVoModSystem.Config;
            if (!cfg.EnableGreenFlash) return;

            IGameCalendar cal = _sapi.World.Calendar;
            double totalDays = cal.TotalDays;

            // With no player online there is no reference position: reset the
            // sun baseline so the next sample doesn't compare against a stale
            // value, and don't fire any flash.
            Vec3d? refPos = GetScheduleReferencePos();
            if (refPos == null)
            {
                _prevSunY    = float.NaN;
                _prevTotalDays = totalDays;
                return;
            }

            // Threshold = -SunDiscRadiusY: the disc has descended into full darkness.
            float fullDarkThreshold = -cfg.SkyClock.SunDiscRadiusY;
            // Sampled at a fixed reference player, because the sun position depends on location.
            float nowSunY = (float)cal.GetSunPosition(refPos, totalDays).Y;

            bool crossedDown = GreenFlashSchedule.CrossedSunsetDownward(_prevSunY, nowSunY, fullDarkThreshold);

            // After a time jump of more than half a day the crossing may have
            // been skipped entirely: fire if it is dark now and the sun is
            // still descending a short time ahead.
            if (!crossedDown && !float.IsNaN(_prevSunY) && totalDays - _prevTotalDays > 0.5)
            {
                float hoursPerDay = Math.Max(1f, cal.HoursPerDay);
                // Looks ahead 0.1 hours, given in days. With 24 hours per day that is about 0.0042
                // days. Clamping to at least 1 avoids dividing by zero.
                float sunYAhead = (float)cal.GetSunPosition(refPos, totalDays + 0.1 / hoursPerDay).Y;
                crossedDown = GreenFlashSchedule.InPostSunsetDark(nowSunY, sunYAhead, fullDarkThreshold);
            }

            // The baseline updates on every tick, whether or not a flash fires, so each crossing
            // is seen once.
            _prevSunY      = nowSunY;
            _prevTotalDays = totalDays;

            if (crossedDown)
            {
                int dayNow = (int)Math.Floor(totalDays);
                if (dayNow == _lastFlashDay) return;
                // Set before the attempt, so a failed search (no eligible hotspot) still uses up
                // today's scheduled flash.
                _lastFlashDay = dayNow;
                TryFireGreenFlash();
            }
        }

        private Vec3d? GetScheduleReferencePos()
        {
            IPlayer[] onlinePlayers = _sapi.World.AllOnlinePlayers;
            if (onlinePlayers == null || onlinePlayers.Length == 0) return null;
            // Player with the lowest UID among those with an entity, so the
            // reference stays stable across ticks while that player is online.
            IPlayer? first = null;
            foreach (IPlayer p in onlinePlayers)
            {
                if (p == null || p.Entity == null) continue;
                // Ordinal comparison gives a culture-independent order, so the same player stays
                // the reference.
                if (first == null || string.CompareOrdinal(p.PlayerUID, first.PlayerUID) < 0)
                    first = p;
            }
            return first?.Entity?.Pos?.XYZ;
        }

        // Manual flash trigger (also used by the admin command) -------------------

        /// <summary>
        /// Immediately fire a green flash on the nearest eligible hotspot to
        /// a random online player. Used by the server tick when the sunset
        /// crossing is detected; also used by the admin command so admins can
        /// trigger a flash without waiting for sunset.
        /// </summary>
        /// <returns>
        /// A <see cref="GreenFlashFireResult"/> with details about the firing
        /// outcome and which hotspot was targeted.
        /// </returns>
        public GreenFlashFireResult TryFireGreenFlash()
        {
            var cfg = RenteVoModSystem.Config;

            IPlayer[] onlinePlayers = _sapi.World.AllOnlinePlayers;
            if (onlinePlayers == null || onlinePlayers.Length == 0)
            {
                _logVerbose("[GreenFlash] No players online - skipping flash.");
                return new GreenFlashFireResult { Fired = false, Reason = "No players online - skipping flash." };
            }

            // Pick a random online player. Distribution doesn't matter;
            // the hotspot search below filters out far-away ones anyway.
            IPlayer reference = onlinePlayers[_rng.Next(onlinePlayers.Length)];
            EntityPlayer refEntity = reference.Entity;
            if (refEntity == null)
            {
                _logVerbose($"[GreenFlash] Reference player has no entity - skipping flash.");
                return new GreenFlashFireResult { Fired = false, ReferencePlayerName = reference.PlayerName, Reason = "Reference player has no entity - skipping flash." };
            }

            double refX = refEntity.Pos.X;
            double refZ = refEntity.Pos.Z;
            long worldSeed = _sapi.World.Seed;
            double nowDays = _sapi.World.Calendar.TotalDays;
            int flashCooldown = cfg.GreenFlashCooldownDays;

            // Find hotspots near the reference player; skip ones on cooldown
            // (green-flash or ritual-exhausted); take the first remaining one.
            var candidates = LeyLineSystem.FindHotspotsInRadius(
                worldSeed, refX, refZ,
                cfg.GreenFlashSearchRadius,
                cfg.LeyLineTileSize, cfg.LeyLineJitter);

            LeyLineCooldownTracker ritualCooldown = RenteVoModSystem.LeyLineCooldowns;
            float ritualCooldownDays = cfg.LeyLineCooldownDays;

            (double X, double Z, double Block)? best = null;
            string? bestKey = null;

            // The first candidate that passes wins, so "nearest" relies on the order
            // FindHotspotsInRadius returns.
            foreach ((double X, double Z, double Block) in candidates)
            {

                string key = MakeHotspotKey(X, Z, cfg.LeyLineTileSize);

                // Skip flash-cooldowned hotspots.
                if (_flashCooldowns.TryGetValue(key, out double lastFlashDay)
                    && (nowDays - lastFlashDay) < flashCooldown)
                    continue;

                // Skip ritual-exhausted hotspots (ceremony cooldown tile).
                if (ritualCooldown != null && ritualCooldownDays > 0f
                    && ritualCooldown.GetCooldownRemaining(
                           worldSeed, X, Z, nowDays, ritualCooldownDays,
                           cfg.LeyLineTileSize, cfg.LeyLineJitter) > 0.0)
                    continue;

                best = (X, Z, Block);
                bestKey = key;
                break;
            }

            if (!best.HasValue || bestKey == null)
            {
                string reason = $"No eligible hotspot found near {reference.PlayerName} " +
                    $"at ({refX:F0}, {refZ:F0}) within {cfg.GreenFlashSearchRadius} blocks " +
                    $"(all candidates on green-flash cooldown or ritual-exhausted).";
                _logVerbose($"[GreenFlash] {reason}");
                return new GreenFlashFireResult { Fired = false, ReferencePlayerName = reference.PlayerName, Reason = reason };
            }

            // The cooldown is recorded before broadcasting. A flash that fails to deliver still
            // puts the tile on cooldown.
            _flashCooldowns[bestKey] = nowDays;

            // Broadcast once; all clients receive the same hotspot anchor.
            var packet = new GreenFlashPacket
            {
                WorldX          = best.Value.X,
                WorldZ          = best.Value.Z,
                DurationSeconds = cfg.GreenFlashDurationSeconds
            };
            _network.BroadcastGreenFlash(packet);

            // Notify subscribers; a throwing subscriber must not break the flash.
            try { OnFlashFired?.Invoke(packet.WorldX, packet.WorldZ); }
            catch (Exception ex) { _log($"[GreenFlash] OnFlashFired subscriber threw: {ex.Message}"); }

            // Block is treated as a squared distance. For example, 2500 gives a reported distance
            // of 50.
            double distFromRef = Math.Sqrt(best.Value.Block);
            _log($"[GreenFlash] Flash fired! Target hotspot=({best.Value.X:F0}, {best.Value.Z:F0}), " +
                $"dist from ref player {reference.PlayerName}={distFromRef:F0}");

            return new GreenFlashFireResult {
                Fired = true,
                HotspotX = best.Value.X,
                HotspotZ = best.Value.Z,
                HotspotKey = bestKey,
                DistanceFromReference = distFromRef,
                ReferencePlayerName = reference.PlayerName
            };
        }

        /// <summary>
        /// Returns a snapshot of all tracked flash cooldowns, sorted by
        /// days remaining, fewest first. Empty list when no flashes are
        /// tracked.
        /// </summary>
        /// <param name="cooldownDays">
        /// Cooldown length used to compute the days remaining for each entry.
        /// </param>
        public IReadOnlyList<GreenFlashCooldownEntry> GetActiveCooldowns(int cooldownDays)
        {
            double nowDays = _sapi.World.Calendar.TotalDays;
            var result = new List<GreenFlashCooldownEntry>(_flashCooldowns.Count);
            foreach (var kv in _flashCooldowns)
            {
                // Negative values mean expired entries that have not been pruned yet. They still
                // appear until the next save.
                double daysRemaining = cooldownDays - (nowDays - kv.Value);
                result.Add(new GreenFlashCooldownEntry
                {
                    TileKey = kv.Key,
                    LastFlashDay = kv.Value,
                    DaysRemaining = daysRemaining
                });
            }
            result.Sort((GreenFlashCooldownEntry a, GreenFlashCooldownEntry b) => a.DaysRemaining.CompareTo(b.DaysRemaining));
            return result;
        }

        /// <summary>
        /// Clears all currently-tracked green-flash cooldowns. Admin/debug escape hatch.
        /// Returns the number of entries cleared.
        /// </summary>
        public int ClearAllFlashCooldowns()
        {
            int count = _flashCooldowns.Count;
            _flashCooldowns.Clear();
            _log.Invoke($"[GreenFlash] Cleared {count} flash cooldown(s).");
            return count;
        }

        /// <summary>
        /// Fires a green flash at the specified world position WITHOUT
        /// consuming any ritual cooldowns or checking eligibility. Used by
        /// the admin command to test the flash visual on any hotspot.
        /// </summary>
        public void ForceFlash(double worldX, double worldZ, float duration)
        {
            var packet = new GreenFlashPacket
            {
                WorldX = worldX,
                WorldZ = worldZ,
                DurationSeconds = duration
            };
            _network.BroadcastGreenFlash(packet);
            try { OnFlashFired?.Invoke(packet.WorldX, packet.WorldZ); }
            catch (Exception ex) { _log($"[GreenFlash] OnFlashFired subscriber threw: {ex.Message}"); }
            _log($"[GreenFlash] Forced flash: anchor=({worldX:F0}, {worldZ:F0}), dur={duration:F1}s");
        }

        // Cooldown keying ---------------------------------------------------------

        private static string MakeHotspotKey(double centerX, double centerZ, int tileSize)
        {
            // Floor before integer division keeps negative coordinates in the right tile. For
            // example, X=-0.5 with tile size 256 gives tile -1, not 0.
            int tileX = LeyLineSystem.FloorDiv((int)Math.Floor(centerX), tileSize);
            int tileZ = LeyLineSystem.FloorDiv((int)Math.Floor(centerZ), tileSize);
            return $"{tileX},{tileZ}";
        }

        // Persistence -------------------------------------------------------------

        private void OnSaveGameLoaded()
        {
            try
            {
                byte[] data = _sapi.WorldManager.SaveGame.GetData(SAVE_KEY);
                if (data == null || data.Length == 0)
                {
                    _logVerbose("[GreenFlash] No persisted cooldown data ? starting fresh.");
                    return;
                }

                // The fallback default is returned for empty or undecodable data. Deserialization
                // exceptions are caught below.
                var loaded = Vintagestory.API.Util.SerializerUtil.Deserialize<
                    Dictionary<string, double>
                >(data, new Dictionary<string, double>());

                _flashCooldowns = loaded;
                _logVerbose($"[GreenFlash] Loaded {loaded.Count} hotspot cooldown(s) from save.");
            }
            catch (Exception ex)
            {
                _log($"[GreenFlash] Failed to load cooldown data: {ex.Message}. Starting fresh.");
                _flashCooldowns = new Dictionary<string, double>();
            }
        }

        private void OnGameWorldSave()
        {
            try
            {
                // Prune expired entries before saving so the persisted blob
                // stays small over long server uptimes.
                double now = _sapi.World.Calendar.TotalDays;
                int window = RenteVoModSystem.Config.GreenFlashCooldownDays;
                var toRemove = new Dictionary<string, double>();
                foreach (var kv in _flashCooldowns)
                {
                    // Keeps only entries still inside the window. A window of 0 or less drops
                    // every entry.
                    if (now - kv.Value < window)
                        toRemove[kv.Key] = kv.Value;
                }
                // The dictionary is replaced rather than edited in place, because removing keys
                // while enumerating would throw.
                _flashCooldowns = toRemove;

                byte[] data = Vintagestory.API.Util.SerializerUtil.Serialize(_flashCooldowns);
                _sapi.WorldManager.SaveGame.StoreData(SAVE_KEY, data);
                _logVerbose($"[GreenFlash] Saved {_flashCooldowns.Count} active cooldown(s) ({data.Length} bytes).");
            }
            catch (Exception ex)
            {
                // Never let a persistence failure cascade into a server save failure.
                _log($"[GreenFlash] Failed to save cooldown data: {ex.Message}. World save continues.");
            }
        }
    }
}
