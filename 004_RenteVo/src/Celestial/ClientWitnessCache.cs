using System;
using System.Collections.Generic;
using RenteVo.Systems;

namespace RenteVo.Celestial;

/// <summary>
/// The client's mirror of its witness ledger: the per-constellation states pushed by the server's
/// witness store. A full snapshot replaces the mirror; otherwise each state received replaces the
/// one of the same code.
/// </summary>
public sealed class ClientWitnessCache : IDisposable
{
    private readonly RitualNetwork _network;
    private readonly Dictionary<string, ConstellationWitnessState> _states = new(StringComparer.Ordinal);

    public event Action StateChanged;

    public ClientWitnessCache(RitualNetwork network)
    {
        _network = network;
        if (_network != null) _network.WitnessStateReceived += OnWitnessState;
    }

    public IReadOnlyCollection<ConstellationWitnessState> All => _states.Values;

    public ConstellationWitnessState Get(string code)
        => code != null && _states.TryGetValue(code, out var s) ? s : null;

    private void OnWitnessState(WitnessStateSyncPacket packet)
    {
        if (packet.FullSnapshot) _states.Clear();
        foreach (var state in packet.States ?? new List<ConstellationWitnessState>())
            if (!string.IsNullOrEmpty(state?.Code)) _states[state.Code] = state;
        StateChanged?.Invoke();
    }

    public void Dispose()
    {
        if (_network != null) _network.WitnessStateReceived -= OnWitnessState;
    }
}
