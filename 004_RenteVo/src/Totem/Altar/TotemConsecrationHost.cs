/*
 * Drives one totem consecration through RitualState phases. Begin moves Idle to Charging and marks
 * the dias active. OnVertexCharged collects the five vertex charges and checks their order against
 * the totem type's sequence generator when there is one; the fifth moves the rite to Climax and
 * opens the deposit. OnPhosphoriteDeposited fully charges every totem in the 3x3x3 cube around the
 * dias, sets Success and disposes. Dispose turns any unfinished phase into Failure, removes the
 * host from ActionHosts and returns the dias to Dormant.
 */
using System;
using System.Collections.Generic;
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Totem.Altar;

/// <summary>
/// One consecration at an altar dias: the five vertex gems are charged, then phosphorite is
/// deposited on an intersection, which consecrates (fully charges) the totem beside the dias and
/// ends the rite. The dias keeps the host until it ends or is disposed.
/// </summary>
public sealed class TotemConsecrationHost : ILocatableRitualHost, IDisposable
{
    private readonly ICoreServerAPI _sapi;
    private readonly BEBehaviorAltarDias _dias;
    private readonly string _playerUid;
    private readonly string _totemTypeId;
    /// <summary>
    /// Zero-based indices of vertices charged so far; a repeated index is not added twice.
    /// </summary>
    private readonly HashSet<int> _chargedVertices = new HashSet<int>();
    /// <summary>
    /// One-based indices in the order they were charged; this is what ValidateOrder checks.
    /// </summary>
    private readonly List<int> _activationOrder = new List<int>();
    private MasteryTier _tier = MasteryTier.Novice;

    public RitualState State { get; } = new RitualState();
    public BlockPos Epicentre => _dias.Pos;
    public bool IsAwaitingDeposit { get; private set; }

    public TotemConsecrationHost(ICoreServerAPI sapi, BEBehaviorAltarDias dias, string playerUid, string totemTypeId)
    {
        _sapi = sapi;
        _dias = dias;
        _playerUid = playerUid;
        _totemTypeId = totemTypeId;
    }

    public bool Begin() => Begin(MasteryTier.Novice);

    public bool Begin(MasteryTier tierOverride)
    {
        // A host runs once: a second Begin, or one after the rite ended, returns false.
        if (State.Phase != RitualPhase.Idle) return false;
        _tier = tierOverride;
        State.Phase = RitualPhase.Charging;
        State.ActiveRitualId = "totem-consecration:" + _totemTypeId;
        _dias.SetPhase(AltarPhase.RitualActive, "consecration begun (" + _tier + ")");
        Tell("The altar stirs. Charge all five vertex gems to draw the " + _totemTypeId + " spirit.");
        return true;
    }

    public void OnVertexCharged(int vertexIndex, IServerPlayer player)
    {
        // Charges outside Charging, and repeats of an already charged vertex, are ignored, so the
        // count reaches 5 only with five distinct indices.
        if (State.Phase != RitualPhase.Charging || !_chargedVertices.Add(vertexIndex)) return;
        // The vertices must be charged in the totem's activation order (numbered from 1).
        _activationOrder.Add(vertexIndex + 1);
        var sequence = RenteVoModSystem.JourneyManager?.Sequences.GetGenerator(_totemTypeId);
        // The prefix is checked after each charge: charging vertex 2 then vertex 0 checks [3, 1].
        // With no generator, any order is accepted.
        if (sequence != null && !sequence.ValidateOrder(_activationOrder.ToArray()))
        {
            // The phase stays Charging, so the player can start the sequence over.
            DischargeVertices();
            Tell("Vertex " + (vertexIndex + 1) + " answers out of turn; the gems go dark. Charge them again in the " + _totemTypeId + " order.");
            return;
        }
        if (_chargedVertices.Count < 5)
        {
            Tell("Vertex " + (vertexIndex + 1) + " hums (" + _chargedVertices.Count + "/5).");
            return;
        }
        State.Phase = RitualPhase.Climax;
        IsAwaitingDeposit = true;
        Tell("All five gems burn. Deposit phosphorite on a star-line intersection to seal the rite.");
    }

    /// <summary>A wrong order undoes the charges so far.</summary>
    private void DischargeVertices()
    {
        // Each vertex is looked up at the dias's height, not at the Y stored in its position.
        foreach (var v in _dias.GetVertexPositions() ?? Array.Empty<BlockPos>())
            if (v != null && _sapi.World.BlockAccessor.GetBlockEntity(new BlockPos(v.X, _dias.Pos.Y, v.Z)) is BETotemDiasVertex vertex)
                vertex.Discharge();
        _chargedVertices.Clear();
        _activationOrder.Clear();
    }

    public void OnPhosphoriteDeposited(BlockPos intersectionPos, IServerPlayer player)
    {
        // The flag is cleared first, so a second deposit does nothing; the intersection position
        // and player are not read.
        if (!IsAwaitingDeposit) return;
        IsAwaitingDeposit = false;
        for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    var totem = _sapi.World.BlockAccessor.GetBlockEntity(_dias.Pos.AddCopy(dx, dy, dz))?.GetBehavior<BEBehaviorTotem>();
                    if (totem != null && totem.IsTotem)
                    {
                        totem.SetCharge(RenteVoModSystem.Config.TotemMaxCharge, RenteVoModSystem.Config.TotemMaxCharge);
                        // The aura registry is refilled as well, since it keeps its own charge for
                        // a deployed totem.
                        _sapi.ModLoader.GetModSystem<TotemAuraRegistry>()?.RechargeTotem(totem.Pos);
                    }
                }
        State.Phase = RitualPhase.Success;
        Tell("The " + _totemTypeId + " totem is consecrated.");
        // Success is set before Dispose, so Dispose leaves it unchanged.
        Dispose();
    }

    public void Dispose()
    {
        if (State.Phase != RitualPhase.Success) State.Phase = RitualPhase.Failure;
        RenteVoModSystem.ActionHosts?.Remove(this);
        _dias.SetPhase(AltarPhase.Dormant, "consecration ended (" + State.Phase + ")");
        _dias.ClearActiveHost();
    }

    private void Tell(string message)
        => (_sapi.World.PlayerByUid(_playerUid) as IServerPlayer)?.SendMessage(GlobalConstants.GeneralChatGroup, message, EnumChatType.Notification);
}
