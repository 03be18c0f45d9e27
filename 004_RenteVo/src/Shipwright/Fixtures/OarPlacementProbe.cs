namespace RenteVo.Shipwright.Fixtures;

using System.Collections.Generic;
using ProtoBuf;
using RenteVo.Idol;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;

/// <summary>Client's question: would a placement at
/// <see cref="X"/>,<see cref="Y"/>,<see cref="Z"/> facing
/// <see cref="Q"/> have a free footprint, would it awaken, and how
/// far would the blades reach? The client cannot answer these
/// itself, so it requests the server's answer, debounced.</summary>
[ProtoContract]
public sealed class OarPlacementProbeRequestPacket
{
    /// <summary>
    /// The reply echoes these coordinates, and the client cache keys its replies on them.
    /// </summary>
    [ProtoMember(1)] public int X { get; set; }
    [ProtoMember(2)] public int Y { get; set; }
    [ProtoMember(3)] public int Z { get; set; }
    /// <summary>The preview's facing (quarter turn).</summary>
    [ProtoMember(4)] public int Q { get; set; }
    /// <summary>The preview target's dimension.</summary>
    [ProtoMember(5)] public int Dim { get; set; }
}

/// <summary>Server's answer: the footprint verdict from
/// <see cref="BlockDormantShipwright.TryBuildFootprint"/> and, where
/// the cell would awaken, the reach from
/// <see cref="OarWaterProbe.ProbeBestReach"/>. Reach fields are -1
/// when not known. The reply echoes the probed cell and facing so a
/// stale reply for a previous target is never applied.</summary>
[ProtoContract]
public sealed class OarPlacementProbeReplyPacket
{
    [ProtoMember(1)] public int X { get; set; }
    [ProtoMember(2)] public int Y { get; set; }
    [ProtoMember(3)] public int Z { get; set; }
    /// <summary>The facing this reply answers.</summary>
    [ProtoMember(4)] public int Q { get; set; }
    /// <summary>Echo of the request's dimension.</summary>
    [ProtoMember(12)] public int Dim { get; set; }
    /// <summary><see cref="BlockDormantShipwright.TryBuildFootprint"/>'s
    /// own verdict.</summary>
    [ProtoMember(5)] public bool FootprintFree { get; set; }
    /// <summary>When not free: the index of the cell that blocked it.</summary>
    [ProtoMember(6)] public int BlockedCellIndex { get; set; } = -1;
    /// <summary>Whether the cell is on a launched ship.</summary>
    [ProtoMember(7)] public bool WouldAwaken { get; set; }
    /// <summary>The probed reach magnitude; -1 when none.</summary>
    [ProtoMember(8)] public int ReachCells { get; set; } = -1;
    /// <summary>The yaw direction of the reach; -1 when unused.</summary>
    [ProtoMember(9)] public int ReachDirIndex { get; set; } = -1;
    /// <summary>The ray index of the reach; -1 when unused.</summary>
    [ProtoMember(10)] public int ReachRayIndex { get; set; } = -1;
    /// <summary>The outboard direction index
    /// (<see cref="OarOutboardResolver"/>; -1 unknown).</summary>
    [ProtoMember(11)] public int OutboardDirIndex { get; set; } = -1;
}

/// <summary>A held-oar rotation nudge: a delta of +1/-1, or
/// <see cref="Reset"/> to return the dial to zero.</summary>
[ProtoContract]
public sealed class OarPlacementDialPacket
{
    /// <summary>Ignored when <see cref="Reset"/>.</summary>
    [ProtoMember(1)] public int Delta { get; set; }
    /// <summary>
    /// When set, Delta is not checked and no held assembly is needed.
    /// </summary>
    [ProtoMember(2)] public bool Reset { get; set; }
}

/// <summary>
/// Server handlers for <see cref="OarPlacementProbeRequestPacket"/> and
/// <see cref="OarPlacementDialPacket"/>. The probe re-reads the held
/// dormant assembly through
/// <see cref="DormantPlacementPreview.TryReadHeldDormantAssembly"/>,
/// enforces a proximity gate, then answers with
/// <see cref="BlockDormantShipwright.TryBuildFootprint"/>'s verdict and,
/// where the cell would awaken, the <see cref="OarWaterProbe.ProbeBestReach"/>
/// result.
/// </summary>
public static class OarPlacementProbeService
{
    /// <summary>
    /// Probes farther than 8 blocks from the player get no reply, and the client keeps showing no
    /// server verdict.
    /// </summary>
    private const double MaxProbeDistance = 8.0;

    /// <summary>Answers a placement probe for the held assembly.</summary>
    public static void HandleProbeRequest(ICoreServerAPI sapi, IServerPlayer player,
        OarPlacementProbeRequestPacket packet)
    {
        if (sapi == null || player == null || packet == null) return;

        // The server reads what the player really holds, so the client cannot probe an assembly it
        // does not hold.
        if (!DormantPlacementPreview.TryReadHeldDormantAssembly(player,
                out _, out var segments, out var followUp) || segments == null ||
            followUp?.DecoratorFactory == null)
        {
            return;
        }

        var pos = new BlockPos(packet.X, packet.Y, packet.Z, packet.Dim);
        // Ship-aware, so distance holds even when the cell is inside a moving vessel's
        // subdimension.
        if (!ShipAwareProximity.IsWithin(sapi, player, pos, MaxProbeDistance)) return;

        // The facing is masked to 0..3 before use and in the echoed reply.
        int q = packet.Q & 3;
        var reply = new OarPlacementProbeReplyPacket { X = pos.X, Y = pos.Y, Z = pos.Z, Dim = pos.dimension, Q = q };

        var componentCells = new List<BlockPos>(segments.Count);
        reply.FootprintFree = BlockDormantShipwright.TryBuildFootprint(sapi.World,
            pos, segments, q, componentCells, out int blockedIndex);
        reply.BlockedCellIndex = blockedIndex;
        // The reach fields keep -1 when the cell is not on a launched ship.
        reply.WouldAwaken = BlockDormantShipwright.IsOnLaunchedShip(pos);
        if (reply.WouldAwaken)
        {
            // The subdimension's owning ship is the host for both the
            // outboard side and the reach probe.
            int subDimId = Dimensions.SubDimensionIdForPos(pos.X, pos.Z);
            // The lookup result is not checked; a missing ship reaches Resolve as null and gives
            // outboard -1.
            BlockPosShipResolver.TryGetShipBySubDimId(sapi.World, subDimId,
                out var targetShip);

            int outboard = OarOutboardResolver.Resolve(targetShip, pos);
            reply.OutboardDirIndex = outboard;
            var probe = OarWaterProbe.ProbeBestReach(sapi, pos, targetShip, outboard, null);
            int loomDir = OarOutboardResolver.LoomDirection(outboard, probe.DirIndex);
            reply.ReachCells = probe.Reach;
            reply.ReachDirIndex = loomDir;
            // The ray index is dropped along with the direction, so the client never tilts toward
            // a rejected side.
            reply.ReachRayIndex = loomDir < 0 ? -1 : probe.RayIndex;
        }

        RenteVoModSystem.RitualNet?.SendOarPlacementProbeTo(player, reply);
    }

    /// <summary>Moves the placement rotation dial by one nudge, or
    /// resets it. Only while the held assembly uses the placement
    /// dial.</summary>
    public static void HandleDialRequest(ICoreServerAPI sapi,
        IServerPlayer player, OarPlacementDialPacket packet)
    {
        if (sapi == null || player?.Entity == null || packet == null) return;
        if (packet.Reset)
        {
            ClearDial(player);
            return;
        }
        // The wire contract is nudges of exactly +1/-1; anything else
        // is dropped whole.
        if (packet.Delta != 1 && packet.Delta != -1) return;

        if (!DormantPlacementPreview.TryReadHeldDormantAssembly(player,
                out _, out _, out var followUp) ||
            followUp?.UsesPlacementDial != true)
        {
            return;
        }

        var tree = player.Entity.WatchedAttributes;
        if (tree == null) return;
        int cur = tree.GetInt("ra:oarPlaceQOffset");
        // Wraps into 0..3; example: 0 with delta -1 gives 3.
        int next = GameMath.Mod(cur + packet.Delta, 4);
        tree.SetInt("ra:oarPlaceQOffset", next);
        // The attribute is watched, so marking the path dirty sends the new offset to the client.
        tree.MarkPathDirty("ra:oarPlaceQOffset");
    }

    public static void ClearDial(IPlayer player)
    {
        var tree = player?.Entity?.WatchedAttributes;
        if (tree == null) return;
        // This skips marking a watched attribute dirty when nothing changes.
        if (tree.GetInt("ra:oarPlaceQOffset") == 0) return;
        tree.SetInt("ra:oarPlaceQOffset", 0);
        tree.MarkPathDirty("ra:oarPlaceQOffset");
    }
}
