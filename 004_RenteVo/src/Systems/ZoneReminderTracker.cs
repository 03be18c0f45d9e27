using System.Collections.Generic;
using System.Linq;

namespace RenteVo.Systems;

/// <summary>
/// Per-player per-zone reminder throttle.
///
/// Pure-CLR helper. One instance lives on <see cref="RenteVoModSystem"/>
/// (<see cref="RenteVoModSystem.ZoneReminders"/>).
///
/// State is held in a <c>Dictionary&lt;"playerUid|zoneKey", lastReminderTotalHours&gt;</c>;
/// callers pass an interval in calendar hours.
/// </summary>
public sealed class ZoneReminderTracker
{
    private readonly Dictionary<string, double> _lastReminderHour = new();

    /// <summary>
    /// Returns <c>true</c> if the caller should emit a reminder now, <c>false</c> to suppress.
    /// Records the new timestamp on a positive result. Always <c>true</c> when
    /// <paramref name="intervalHours"/> is zero or negative — that's the RitualConfig gate for
    /// "always emit" mode.
    /// </summary>
    public bool ShouldRemind(string playerUid, string zoneKey, double nowHours, double intervalHours)
    {
        // A non-positive interval records nothing, so switching back to a positive interval starts
        // with no history for that key.
        if (intervalHours <= 0) return true;

        var key = playerUid + "|" + zoneKey;
        // The interval is a strict lower bound: with a 24-hour interval, a reminder at hour 10
        // blocks until hour 34, when it fires again.
        if (_lastReminderHour.TryGetValue(key, out double last) && nowHours - last < intervalHours)
        {
            return false;
        }

        // The timestamp is stored only when a reminder is allowed, so suppressed attempts never
        // push the next reminder later.
        _lastReminderHour[key] = nowHours;
        return true;
    }

    /// <summary>
    /// Forgets records older than <paramref name="intervalHours"/> so memory does not grow
    /// unbounded across a long-running server. Treats a non-positive
    /// <paramref name="intervalHours"/> as a no-op (the throttle is disabled).
    /// </summary>
    public int Prune(double nowHours, double intervalHours)
    {
        // The caller should pass the largest interval in use; a smaller one could drop records
        // still throttling zones with longer intervals.
        if (intervalHours <= 0) return 0;

        // Stale keys are collected first because the dictionary cannot be changed while it is
        // being enumerated.
        var stale = _lastReminderHour
            .Where(kv => nowHours - kv.Value >= intervalHours)
            .Select(kv => kv.Key)
            .ToList();

        foreach (var k in stale) _lastReminderHour.Remove(k);
        return stale.Count;
    }

    /// <summary>
    /// Returns a copy of the current state so the caller can serialise it.
    /// </summary>
    public Dictionary<string, double> ToSnapshot()
        => new(_lastReminderHour);

    /// <summary>
    /// Restores a snapshot. Replaces in-memory state. Entries whose timestamps are
    /// stale relative to the calendar will be pruned by the next <see cref="Prune"/> pass.
    /// </summary>
    public void LoadSnapshot(Dictionary<string, double>? snapshot)
    {
        // Existing state is cleared even for a null snapshot, which leaves the tracker empty.
        _lastReminderHour.Clear();
        if (snapshot is null) return;

        foreach (var kv in snapshot)
        {
            _lastReminderHour[kv.Key] = kv.Value;
        }
    }

    /// <summary>Diagnostic — current backing-store size.</summary>
    public int Count => _lastReminderHour.Count;
}
