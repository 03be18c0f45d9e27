namespace RenteVo.Shipwright.Fixtures;

using System.Collections.Generic;
using RenteVo.Systems;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

/// <summary>Debounced cache for the oar preview's server probe: at
/// most one request per <c>MinRequestIntervalMs</c> across all cells,
/// and replies kept per cell, dimension and facing.</summary>
public sealed class OarPlacementProbeCache
{
    private const long MinRequestIntervalMs = 100;
    /// <summary>
    /// Clearing everything at the limit keeps memory bounded without tracking age; recent cells
    /// then request again.
    /// </summary>
    private const int MaxEntries = 32; // cell × facing; cleared when exceeded

    private readonly Dictionary<Key, OarPlacementProbeReplyPacket> _replies =
        new Dictionary<Key, OarPlacementProbeReplyPacket>();
    private long _nextSendMs;
    private bool _warnedFootprintDisagreement;

    /// <summary>The latest reply for this exact cell and facing, if
    /// any. Otherwise may send a request (debounced) and returns null.</summary>
    public OarPlacementProbeReplyPacket Observe(
        RitualNetwork net, BlockPos pos, int q, long nowMs)
    {
        if (pos == null) return null;

        var key = new Key(pos, q);
        // A cached reply is returned indefinitely; it is only refreshed after Reset or after the
        // cache is cleared at the size limit.
        if (_replies.TryGetValue(key, out var reply)) return reply;

        // An unavailable network, or a time before the next allowed
        // send, holds.
        if (net == null || nowMs < _nextSendMs) return null;
        // The send slot is used even if the reply is lost; the next attempt comes 100 ms later.
        _nextSendMs = nowMs + MinRequestIntervalMs;

        net.RequestOarPlacementProbe(new OarPlacementProbeRequestPacket
        {
            X = pos.X,
            Y = pos.Y,
            Z = pos.Z,
            Dim = pos.dimension,
            Q = key.Q,
        });
        return null; // the reply arrives later through Accept
    }

    public void Accept(OarPlacementProbeReplyPacket reply)
    {
        if (reply == null) return;
        if (_replies.Count >= MaxEntries) _replies.Clear();
        // The key is built from the echoed fields, so a reply is stored under the cell it answers,
        // not the current target.
        _replies[new Key(new BlockPos(reply.X, reply.Y, reply.Z, reply.Dim), reply.Q)] = reply;
    }

    public void Reset()
    {
        _replies.Clear();
        _nextSendMs = 0;
    }

    /// <summary>True the first time the client's and the server's
    /// footprint verdicts disagree; false otherwise.</summary>
    public bool ShouldReportDisagreement(bool clientFree, bool serverFree)
    {
        if (clientFree == serverFree || _warnedFootprintDisagreement) return false;
        _warnedFootprintDisagreement = true;
        return true;
    }

    private readonly struct Key : System.IEquatable<Key>
    {
        public readonly int X, Y, Z, Q, Dim;

        public Key(BlockPos pos, int q)
        {
            // Masking q here makes facings 4 and 0 share a key, matching the server's own masking.
            X = pos.X; Y = pos.Y; Z = pos.Z; Q = q & 3; Dim = pos.dimension;
        }

        public bool Equals(Key o)
            => X == o.X && Y == o.Y && Z == o.Z && Q == o.Q && Dim == o.Dim;
        public override bool Equals(object o)
            => o is Key k ? Equals(k) : false;
        public override int GetHashCode()
        {
            unchecked
            {
                int h = 17;
                h = h * 31 + X; h = h * 31 + Y; h = h * 31 + Z; h = h * 31 + Q; h = h * 31 + Dim;
                return h;
            }
        }
    }
}
