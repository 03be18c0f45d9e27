using ProtoBuf;

namespace RenteVo.Systems
{
    /// <summary>Server→client: scroll read — client classifies and notifies + plays sound.</summary>
    [ProtoContract]
    public sealed class ScrollReadNotifyPacket
    {
        /// <summary>
        /// Clue identity; the client resolves it to the name and glyph so the
        /// client's own language applies.
        /// </summary>
        [ProtoMember(1)] public string ClueId { get; set; } = "";
    }

    /// <summary>Server→client: offer template choice.</summary>
    [ProtoContract]
    public sealed class TemplateCommitmentOfferPacket
    {
        /// <summary>
        /// Block position of the altar that the offer belongs to.
        /// </summary>
        [ProtoMember(1)] public int X { get; set; }
        [ProtoMember(2)] public int Y { get; set; }
        [ProtoMember(3)] public int Z { get; set; }
        /// <summary>
        /// Parallel to DisplayNames: index i of both arrays describes the same template, so both
        /// must keep equal length and order.
        /// </summary>
        [ProtoMember(4)] public string[] TemplateIds { get; set; } = System.Array.Empty<string>();
        [ProtoMember(5)] public string[] DisplayNames { get; set; } = System.Array.Empty<string>();
    }

    /// <summary>Client→server: player picked a template.</summary>
    [ProtoContract]
    public sealed class TemplateCommitmentResponsePacket
    {
        /// <summary>
        /// Echoes the coordinates from the offer so the server can tie the answer to that altar.
        /// </summary>
        [ProtoMember(1)] public int X { get; set; }
        [ProtoMember(2)] public int Y { get; set; }
        [ProtoMember(3)] public int Z { get; set; }
        /// <summary>
        /// Should be one of the TemplateIds sent in the offer.
        /// </summary>
        [ProtoMember(4)] public string ChosenTemplateId { get; set; } = "";
    }
}
