/*
 * Keeps a two-level dictionary, player uid then totem type, of journey progress. Every query goes
 * through TryGet, so an unknown player or totem reads as undiscovered, stage 0 and time 0.
 * RecordDiscovery creates an entry, AdvanceStage moves it forward until the last stage, and
 * ToSnapshot and LoadSnapshot convert to and from nested number arrays for saving.
 */
using System.Collections.Generic;

namespace RenteVo.Totem;

/// <summary>
/// Per player and totem type: whether the journey is discovered, its stage (0-based) and the game
/// hour that stage was reached. A journey is complete on its last stage. Saved as
/// player -> totem -> [stage, reachedAtHours].
/// </summary>
public class SpiritJourneyProgressionTracker
{
    private readonly Dictionary<string, Dictionary<string, JourneyProgress>> _byPlayer = new();

    private bool TryGet(string playerUid, string totemType, out JourneyProgress progress)
    {
        progress = default;
        return _byPlayer.TryGetValue(playerUid, out var journeys) && journeys.TryGetValue(totemType, out progress);
    }

    private void Set(string playerUid, string totemType, JourneyProgress progress)
    {
        // The inner dictionary for a player is created on first write.
        if (!_byPlayer.TryGetValue(playerUid, out var journeys)) _byPlayer[playerUid] = journeys = new();
        journeys[totemType] = progress;
    }

    public bool HasDiscovered(string playerUid, string totemType) => TryGet(playerUid, totemType, out _);

    public int GetCurrentStage(string playerUid, string totemType)
        => TryGet(playerUid, totemType, out var p) ? p.CurrentStage : 0;

    public double GetStageReachedTime(string playerUid, string totemType)
        => TryGet(playerUid, totemType, out var p) ? p.ReachedAtGameHours : 0;

    public bool IsJourneyComplete(string playerUid, string totemType)
        => TryGet(playerUid, totemType, out var p) && p.CurrentStage >= SpiritJourneyDefinitionFactory.StagesPerJourney - 1;

    /// <summary>Starts the journey at stage 0; a journey already discovered is left as it is.</summary>
    public void RecordDiscovery(string playerUid, string totemType, double currentGameHours)
    {
        if (!HasDiscovered(playerUid, totemType))
            Set(playerUid, totemType, new JourneyProgress { CurrentStage = 0, ReachedAtGameHours = currentGameHours });
    }

    /// <summary>The new stage, or -1 when the journey is undiscovered or already complete.</summary>
    public int AdvanceStage(string playerUid, string totemType, double currentGameHours)
    {
        // Undiscovered or complete journeys stay untouched, e.g. stage 3 advances to 4 and the
        // next call returns -1.
        if (!TryGet(playerUid, totemType, out var p) || IsJourneyComplete(playerUid, totemType)) return -1;
        p.CurrentStage++;
        p.ReachedAtGameHours = currentGameHours;
        // p is written back through Set so the stored entry holds the new stage and time.
        Set(playerUid, totemType, p);
        return p.CurrentStage;
    }

    /// <summary>
    /// Stores the stage as given and creates the entry if it is missing; stages past the last one
    /// read as complete.
    /// </summary>
    public void ForceStage(string playerUid, string totemType, int stage, double currentGameHours)
        => Set(playerUid, totemType, new JourneyProgress { CurrentStage = stage, ReachedAtGameHours = currentGameHours });

    public void ResetJourney(string playerUid, string totemType)
    {
        // Removes only the entry, so the journey reads as undiscovered again; the player's inner
        // dictionary stays, possibly empty.
        if (_byPlayer.TryGetValue(playerUid, out var journeys)) journeys.Remove(totemType);
    }

    public Dictionary<string, Dictionary<string, double[]>> ToSnapshot()
    {
        var snapshot = new Dictionary<string, Dictionary<string, double[]>>();
        foreach (var (uid, journeys) in _byPlayer)
        {
            var row = snapshot[uid] = new Dictionary<string, double[]>();
            // The stage is stored as a double beside the hour, e.g. stage 2 reached at hour 150.5
            // becomes [2, 150.5].
            foreach (var (totem, p) in journeys) row[totem] = new double[] { p.CurrentStage, p.ReachedAtGameHours };
        }
        return snapshot;
    }

    public void LoadSnapshot(Dictionary<string, Dictionary<string, double[]>> snapshot)
    {
        // Clearing first makes a load replace all progress; a null snapshot leaves the tracker
        // empty.
        _byPlayer.Clear();
        if (snapshot == null) return;
        // Rows that are null or hold fewer than two numbers are skipped, and the stage is
        // truncated back to an int.
        foreach (var (uid, journeys) in snapshot)
            foreach (var (totem, v) in journeys)
                if (v != null && v.Length >= 2) Set(uid, totem, new JourneyProgress { CurrentStage = (int)v[0], ReachedAtGameHours = v[1] });
    }
}
