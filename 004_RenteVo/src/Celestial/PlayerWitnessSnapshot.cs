using System.Collections.Generic;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Celestial
{
    /// <summary>
    /// Serialized shape of one player's persisted witness ledger.
    /// </summary>
    [ProtoContract]
    public sealed class PlayerWitnessSnapshot
    {
        /// <summary>
        /// The uid defaults to empty rather than null so a record written without one still
        /// deserializes to a string.
        /// </summary>
        [ProtoMember(1)] public string PlayerUid { get; set; } = "";
        /// <summary>
        /// An empty list may read back as null, so readers should expect null here.
        /// </summary>
        [ProtoMember(2)] public List<ConstellationWitnessState> States { get; set; }
    }

    /// <summary>
    /// Top-level container of a whole ledger save, holding every player's
    /// snapshot.
    /// </summary>
    [ProtoContract]
    public sealed class WitnessLedgerSnapshot
    {
        /// <summary>
        /// A save with no players may deserialize with this list null rather than empty.
        /// </summary>
        [ProtoMember(1)] public List<PlayerWitnessSnapshot> Players { get; set; }
    }
}
