using System;

namespace RenteVo.Totem;

/// <summary>The client's copy of the totem resonance around the player, replaced by each ResonanceSyncPacket.</summary>
public class ClientResonanceCache
{
    public event Action StateChanged;
    public ResonanceSyncPacket State { get; private set; } = new ResonanceSyncPacket();

    public void ApplySync(ResonanceSyncPacket packet)
    {
        State = packet ?? new ResonanceSyncPacket();
        StateChanged?.Invoke();
    }
}
