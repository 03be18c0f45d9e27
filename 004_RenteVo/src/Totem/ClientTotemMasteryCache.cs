using System;

namespace RenteVo.Totem;

/// <summary>The client's copy of its totem recharge mastery, replaced whole by each TotemMasterySyncPacket.</summary>
public class ClientTotemMasteryCache
{
    public event Action StateChanged;
    public TotemMasterySyncPacket State { get; private set; } = new TotemMasterySyncPacket();

    public void ApplySync(TotemMasterySyncPacket packet)
    {
        State = packet ?? new TotemMasterySyncPacket();
        StateChanged?.Invoke();
    }
}
