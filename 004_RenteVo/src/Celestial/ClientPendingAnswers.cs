using System;
using System.Collections.Generic;
using RenteVo.Systems;
using Vintagestory.API.Client;

namespace RenteVo.Celestial;

/// <summary>
/// The client's record of tonight's astral answers, as the server last pushed it: the pools still
/// pending and those already delivered, for the night id they belong to.
/// </summary>
public sealed class ClientPendingAnswers : IDisposable
{
    private readonly ICoreClientAPI _capi;
    private readonly RitualNetwork _network;

    public int NightId { get; private set; } = int.MinValue;
    public IReadOnlyList<string> PendingPools { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<string> DeliveredPools { get; private set; } = Array.Empty<string>();

    public event Action StateChanged;

    public ClientPendingAnswers(ICoreClientAPI capi, RitualNetwork network)
    {
        _capi = capi;
        _network = network;
        if (_network != null) _network.PendingAnswersReceived += OnPending;
    }

    private void OnPending(AstralPendingSyncPacket packet)
    {
        NightId = packet.NightId;
        PendingPools = packet.PendingPools ?? new List<string>();
        DeliveredPools = packet.DeliveredPools ?? new List<string>();
        StateChanged?.Invoke();
    }

    public void Dispose()
    {
        if (_network != null) _network.PendingAnswersReceived -= OnPending;
    }
}
