/*
 * Keeps the client's last received list of spirit journey entries and raises StateChanged after
 * every sync, so listeners re-read AllEntries or look up one totem's entry by its id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenteVo.Totem;

/// <summary>The client's copy of its spirit journeys, replaced whole by each SpiritJourneySyncPacket.</summary>
public class ClientSpiritJourneyCache
{
    private List<SpiritJourneyEntry> _entries = new();

    public event Action StateChanged;
    public IReadOnlyList<SpiritJourneyEntry> AllEntries => _entries;
    public bool HasAnyJourneys => _entries.Count > 0;

    public void ApplySync(SpiritJourneySyncPacket packet)
    {
        // A null packet or a packet with a null list empties the cache, so stale entries never
        // survive a sync.
        _entries = packet?.Entries ?? new List<SpiritJourneyEntry>();
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Matching ignores case; with no match the result is null.
    /// </summary>
    public SpiritJourneyEntry GetEntry(string totemTypeId)
        => _entries.FirstOrDefault(e => string.Equals(e.TotemTypeId, totemTypeId, StringComparison.OrdinalIgnoreCase));
}
