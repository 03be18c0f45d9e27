
namespace RenteVo.Systems.Probes.SpiritJourney;

// Authoritative counting module for spirit-journey probes.
//
// ContinuousSitTimer — accumulates sit seconds continuously while seated; any unseat
//   resets to 0. The foundational "N consecutive seconds" gate. Use the statePrefix
//   constructor overload to scope entries so two simultaneous timers on the same
//   player/state pair do not clobber each other.
//
// BlockTypeCounter — counts broken blocks whose code contains a substring. The
//   foundational "sustain over a volume of breakage" gate (e.g. mine 2000 ore).
//
// All state is per-player in ClueProbeState, namespaced via a key prefix.

internal class ContinuousSitTimer
{
    /// <summary>
    /// The prefix is prepended to every key, so timers that share a prefix share a count.
    /// </summary>
    private readonly string _statePrefix;

    public ContinuousSitTimer(string statePrefix = "") { _statePrefix = statePrefix; }

    private string KeyElapsed => _statePrefix + "sit_elapsed";

    public void OnTickSitting(string playerUid, ClueProbeState state, float deltaSeconds)
    {
        // Time is added only while seated. One missed non-seated tick resets the count, so it
        // measures consecutive time.
        state.Add(playerUid, KeyElapsed, deltaSeconds);
    }

    public void OnTickNotSitting(string playerUid, ClueProbeState state)
    {
        state.Set(playerUid, KeyElapsed, 0.0);
    }

    public double GetElapsed(string playerUid, ClueProbeState state) =>
        state.Get(playerUid, KeyElapsed);

    public bool HasReached(string playerUid, ClueProbeState state, double targetSeconds) =>
        state.Get(playerUid, KeyElapsed) >= targetSeconds;

    public void Reset(string playerUid, ClueProbeState state) =>
        state.Set(playerUid, KeyElapsed, 0.0);
}

internal class BlockTypeCounter
{
    private readonly string _statePrefix;
    private readonly string _matchSubstring;

    public BlockTypeCounter(string matchSubstring, string statePrefix = "")
    {
        _matchSubstring = matchSubstring;
        _statePrefix = statePrefix;
    }

    private string KeyCount => _statePrefix + "block_count";

    public int OnBlockBroken(string? blockCode, string playerUid, ClueProbeState state)
    {
        // A return of -1 means nothing was counted, either because the code was null or it did not
        // match; callers must not treat it as a count.
        if (blockCode == null) return -1;
        // Matching is a case-insensitive substring test, so "ore" also matches any code that
        // merely contains those letters.
        if (!blockCode.Contains(_matchSubstring, System.StringComparison.OrdinalIgnoreCase)) return -1;
        // The returned value is the new running total after this break, for example 2000 on the
        // 2000th match.
        return (int)state.Add(playerUid, KeyCount, 1.0);
    }

    public int GetCount(string playerUid, ClueProbeState state) =>
        (int)state.Get(playerUid, KeyCount);

    public bool HasReached(string playerUid, ClueProbeState state, int target) =>
        state.Get(playerUid, KeyCount) >= target;

    public void Reset(string playerUid, ClueProbeState state) =>
        state.Set(playerUid, KeyCount, 0.0);
}
