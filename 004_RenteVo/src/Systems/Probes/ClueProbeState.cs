/*
 * Stores double-valued counters for each player, keyed first by player UID and then by a string
 * key that each probe chooses. Probes read values with Get, write with Set or Add, and clear a
 * player with ResetPlayer. ToSnapshot and LoadSnapshot copy the whole table out and back in, so
 * saved data can be restored later.
 */
using System.Collections.Generic;

namespace RenteVo.Systems.Probes;

/// <summary>
/// Per-player double counters.
/// Probes own the keys they increment; this class is shape-agnostic.
/// </summary>
public class ClueProbeState
{
    private readonly Dictionary<string, Dictionary<string, double>> _values
        = new Dictionary<string, Dictionary<string, double>>();

    public double Get(string playerUid, string key, double defaultVal = 0)
    {
        // Both lookups must succeed. A missing player and a missing key both fall through to
        // defaultVal.
        if (_values.TryGetValue(playerUid, out var byPlayer)
            && byPlayer.TryGetValue(key, out var v))
        {
            return v;
        }
        return defaultVal;
    }

    public void Set(string playerUid, string key, double value)
    {
        GetOrCreate(playerUid)[key] = value;
    }

    public double Add(string playerUid, string key, double amount)
    {
        var byPlayer = GetOrCreate(playerUid);
        // When the key is absent, TryGetValue leaves current at 0, so the first Add stores just
        // the amount. For example, Add(uid, "blocks", 1) on an empty player returns 1.
        byPlayer.TryGetValue(key, out var current);
        current += amount;
        byPlayer[key] = current;
        return current;
    }

    public void ResetPlayer(string playerUid)
    {
        // Removes every key stored for this player.
        _values.Remove(playerUid);
    }

    public void ResetAll()
    {
        _values.Clear();
    }

    public Dictionary<string, Dictionary<string, double>> ToSnapshot()
    {
        var result = new Dictionary<string, Dictionary<string, double>>(_values.Count);
        foreach (var (uid, byPlayer) in _values)
        {
            // Each inner dictionary is copied, so later edits to the snapshot and to the live
            // state do not affect each other.
            result[uid] = new Dictionary<string, double>(byPlayer);
        }
        return result;
    }

    public void LoadSnapshot(Dictionary<string, Dictionary<string, double>> snapshot)
    {
        // Existing data is cleared first, so players who are absent from the snapshot end up with
        // no state.
        _values.Clear();
        foreach (var (uid, byPlayer) in snapshot)
        {
            _values[uid] = new Dictionary<string, double>(byPlayer);
        }
    }

    private Dictionary<string, double> GetOrCreate(string playerUid)
    {
        if (!_values.TryGetValue(playerUid, out var byPlayer))
        {
            byPlayer = new Dictionary<string, double>();
            _values[playerUid] = byPlayer;
        }
        return byPlayer;
    }
}
