using System;
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Totem.Altar;

/// <summary>
/// A recharge at an altar dias: once the player has sat at the dias long enough (less at higher
/// mastery) every totem beside the dias is filled back to full charge, each recharged type earns
/// the player a mastery credit, and the rite ends.
/// </summary>
public sealed class TotemRechargeHost : ILocatableRitualHost, IDisposable
{
    private readonly ICoreServerAPI _sapi;
    private readonly BEBehaviorAltarDias _dias;
    private readonly string _playerUid;
    private readonly string _totemTypeId;
    private long _listenerId;
    private float _sitSeconds;
    private float _requiredSitSeconds;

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
        _requiredSitSeconds = (4 - (int)tierOverride) * 5f;
        _listenerId = _sapi.Event.RegisterGameTickListener(OnTick, 100);
        Tell("The altar draws on the ley to refill the totem.");
        return true;
    }

    /// <summary>Adds the time the player sits at the dias; the rite completes once it is enough.</summary>
    private void OnTick(float dt)
    {
        var player = _sapi.World.PlayerByUid(_playerUid);
        if (player == null || !_dias.IsPlayerSittingNearDias(player)) return;
        _sitSeconds += dt;
        if (_sitSeconds >= _requiredSitSeconds) Complete();
    }

    private void Complete()
    {
        _sapi.Event.UnregisterGameTickListener(_listenerId);
        _listenerId = 0;
        var credited = new System.Collections.Generic.HashSet<string>();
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
                    if (credited.Add(totem.TotemTypeId) && _sapi.World.PlayerByUid(_playerUid) is IServerPlayer sp)
                        TotemMasteryTracker.RecordRechargeCredit(sp, totem.TotemTypeId, RenteVoModSystem.Config);
                }
        State.Phase = RitualPhase.Success;
        Tell(refilled > 0 ? "The totem is recharged." : "No totem stood beside the altar; the charge fades.");
        Dispose();
    }

    public void Dispose()
    {
        if (_listenerId != 0) _sapi.Event.UnregisterGameTickListener(_listenerId);
        if (State.Phase != RitualPhase.Success) State.Phase = RitualPhase.Failure;
        RenteVoModSystem.ActionHosts?.Remove(this);
        _dias.ClearActiveHost();
    }

    private void Tell(string message)
        => (_sapi.World.PlayerByUid(_playerUid) as IServerPlayer)?.SendMessage(GlobalConstants.GeneralChatGroup, message, EnumChatType.Notification);
}
