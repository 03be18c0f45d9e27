using System.Collections.Generic;
using System.Linq;

namespace RenteVo.Systems;

/// <summary>
/// Tracks per-hotspot ley line cooldown timestamps.
/// Keyed by hotspot key so positions belonging to the same ley line hotspot
/// share cooldown state.
/// </summary>
public sealed class LeyLineCooldownTracker
{
    // Maps hotspot key → last completion timestamp
    private readonly Dictionary<string, double> _completionTimestamps = new();

    /// <summary>
    /// Record that the player just completed a ley line ritual for the hotspot at (blockX, blockZ).
    /// </summary>
    public void RecordCompletion(long worldSeed, double blockX, double blockZ, double currentTimestamp,
        int tileSize = 512, double jitterFraction = 0.75)
    {
        // Every position that maps to the same hotspot key shares one timestamp, so completing
        // anywhere in that hotspot restarts its cooldown.
        string key = GetHotspotKey(worldSeed, blockX, blockZ, tileSize, jitterFraction);
        _completionTimestamps[key] = currentTimestamp;
    }

    /// <summary>
    /// Returns true if the hotspot at (blockX, blockZ) is still on cooldown.
    /// </summary>
    public bool IsOnCooldown(long worldSeed, double blockX, double blockZ, double currentTimestamp,
        double cooldownDays, int tileSize = 512, double jitterFraction = 0.75)
    {
        return GetCooldownRemaining(worldSeed, blockX, blockZ, currentTimestamp, cooldownDays, tileSize, jitterFraction) > 0;
    }

    /// <summary>
    /// Returns the number of days remaining before the hotspot at (blockX, blockZ) is available again.
    /// Returns 0 if no cooldown is recorded or if the cooldown has expired.
    /// </summary>
    public double GetCooldownRemaining(long worldSeed, double blockX, double blockZ,
        double currentTimestamp, double cooldownDays, int tileSize = 512, double jitterFraction = 0.75)
    {
        // A zero or negative cooldown turns the cooldown off even when a timestamp exists.
        if (cooldownDays <= 0) return 0;

        string key = GetHotspotKey(worldSeed, blockX, blockZ, tileSize, jitterFraction);
        if (!_completionTimestamps.TryGetValue(key, out double lastCompletion)) return 0;

        // Timestamps and cooldownDays must use the same unit. Example: completion at 10.0 with a
        // 3-day cooldown, queried at 11.5, leaves 1.5.
        double elapsed = currentTimestamp - lastCompletion;
        double remaining = cooldownDays - elapsed;
        // A timestamp later than currentTimestamp makes elapsed negative, so the remaining time
        // exceeds cooldownDays.
        return remaining > 0 ? remaining : 0;
    }

    /// <summary>
    /// Returns a plain snapshot of all recorded cooldown timestamps.
    /// </summary>
    public Dictionary<string, double> ToSnapshot()
    {
        // A copy, so a caller changing the snapshot cannot change the tracker.
        return new Dictionary<string, double>(_completionTimestamps);
    }

    /// <summary>
    /// Loads a snapshot into the tracker, replacing any existing state.
    /// </summary>
    public void LoadSnapshot(Dictionary<string, double>? snapshot)
    {
        // Cleared first, so a null snapshot leaves the tracker empty rather than unchanged.
        _completionTimestamps.Clear();
        if (snapshot == null) return;
        foreach (var kvp in snapshot)
        {
            _completionTimestamps[kvp.Key] = kvp.Value;
        }
    }

    /// <summary>Number of hotspots currently tracked (for diagnostics).</summary>
    public int Count => _completionTimestamps.Count;

    /// <summary>
    /// Prunes tracker entries whose cooldown has already expired.
    /// Returns the number of entries removed.
    /// </summary>
    public int Prune(double currentTimestamp, double cooldownDays)
    {
        // Uses >=, matching GetCooldownRemaining, which reports 0 once elapsed equals
        // cooldownDays. Pruning with a smaller cooldownDays than later queries use removes entries
        // still on cooldown.
        var staleKeys = _completionTimestamps
            .Where(kvp => (currentTimestamp - kvp.Value) >= cooldownDays)
            .Select(kvp => kvp.Key)
            .ToList();

        foreach (var key in staleKeys)
        {
            _completionTimestamps.Remove(key);
        }
        return staleKeys.Count;
    }

    /// <summary>
    /// Drain a hotspot: record its completion timestamp, forcing a cooldown.
    /// Returns the hotspot key.
    /// </summary>
    public string DrainHotspot(long worldSeed, double blockX, double blockZ, double currentTimestamp,
        int tileSize = 512, double jitterFraction = 0.75)
    {
        string key = GetHotspotKey(worldSeed, blockX, blockZ, tileSize, jitterFraction);
        // Behaves like RecordCompletion but also returns the key to the caller.
        _completionTimestamps[key] = currentTimestamp;
        return key;
    }

    /// <summary>
    /// Recharge (clear) a hotspot's cooldown timestamp, ending its cooldown.
    /// Returns the hotspot key, or null if nothing was recorded.
    /// </summary>
    public string? RechargeHotspot(long worldSeed, double blockX, double blockZ,
        int tileSize = 512, double jitterFraction = 0.75)
    {
        string key = GetHotspotKey(worldSeed, blockX, blockZ, tileSize, jitterFraction);
        if (_completionTimestamps.Remove(key))
        {
            return key;
        }
        return null;
    }

    private static string GetHotspotKey(long worldSeed, double blockX, double blockZ, int tileSize, double jitterFraction)
    {
        // Keys must come from the same tileSize and jitterFraction on every call, or the same
        // position maps to different keys.
        return LeyLineSystem.GetHotspotKey(worldSeed, blockX, blockZ, tileSize, jitterFraction);
    }
}
