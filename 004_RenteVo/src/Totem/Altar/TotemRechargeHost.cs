using System;
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Totem.Altar;

/// <summary>
/// A recharge at an altar dias: after a short charging spell (shorter at higher mastery) every
/// totem beside the dias is filled back to full charge, and the rite ends.
/// </summary>
public sealed class TotemRechargeHost : ILocatableRitualHost, IDisposable
{
    private readonly ICoreServerAPI _sapi;
    private readonly BEBehaviorAltarDias _dias;
    private readonly string _playerUid;
    private readonly string _totemTypeId;
    private long _callbackId;

    public RitualState State { get; } = new RitualState();
    public BlockPos Epicentre => _dias.Pos;

    public TotemRechargeHost(ICoreServerAPI sapi, BEBehaviorAltarDias dias, string playerUid, string totemTypeId)
    {
        _sapi = sapi;
        _dias = dias;
        _playerUid = playerUid;
        _totemTypeId = totemTypeId;
    }

    public bool Begin() => Begin(MasteryTier.Novice);

    public bool Begin(MasteryTier tierOverride)
    {
        if (State.Phase != RitualPhase.Idle) return false;
        State.Phase = RitualPhase.Charging;
        State.ActiveRitualId = "totem-recharge:" + _totemTypeId;
        _callbackId = _sapi.Event.RegisterCallback(_ => Complete(), (4 - (int)tierOverride) * 5000);
        Tell("The altar draws on the ley to refill the totem.");
        return true;
    }

    private void Complete()
    {
        _callbackId = 0;
        int refilled = 0;
        for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    var totem = _sapi.World.BlockAccessor.GetBlockEntity(_dias.Pos.AddCopy(dx, dy, dz))?.GetBehavior<BEBehaviorTotem>();
                    if (totem == null || !totem.IsTotem) continue;
                    totem.SetCharge(RenteVoModSystem.Config.TotemMaxCharge, RenteVoModSystem.Config.TotemMaxCharge);
                    // The aura registry keeps its own charge of a deployed totem.
                    _sapi.ModLoader.GetModSystem<TotemAuraRegistry>()?.RechargeTotem(totem.Pos);
                    refilled++;
                }
        State.Phase = RitualPhase.Success;
        Tell(refilled > 0 ? "The totem is recharged." : "No totem stood beside the altar; the charge fades.");
        Dispose();
    }

    public void Dispose()
    {
        if (_callbackId != 0) _sapi.Event.UnregisterCallback(_callbackId);
        if (State.Phase != RitualPhase.Success) State.Phase = RitualPhase.Failure;
        RenteVoModSystem.ActionHosts?.Remove(this);
        _dias.ClearActiveHost();
    }

    private void Tell(string message)
        => (_sapi.World.PlayerByUid(_playerUid) as IServerPlayer)?.SendMessage(GlobalConstants.GeneralChatGroup, message, EnumChatType.Notification);
}
