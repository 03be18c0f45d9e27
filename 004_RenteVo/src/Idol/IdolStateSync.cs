/*
 * Defines the protobuf contracts used to sync idol state: an empty request, and a reply packet.
 * The reply holds per-template idol knowledge and mastery counts, shipwright fixture mastery,
 * popped multiblock ids and material recipes per template. Member numbers are the wire tags, so
 * they must stay fixed for both ends to read each other's packets.
 */
using System.Collections.Generic;

namespace RenteVo.Idol
{
    [ProtoBuf.ProtoContract]
    public sealed class IdolStateEntry
    {
        [ProtoBuf.ProtoMember(1)] public string TemplateId { get; set; } = "";
        [ProtoBuf.ProtoMember(2)] public bool PatternKnown { get; set; }
        /// <summary>
        /// The tier name is stored as text and defaults to novice; the four counts beside it hold
        /// one value per tier.
        /// </summary>
        [ProtoBuf.ProtoMember(3)] public string MasteryTier { get; set; } = "novice";
        [ProtoBuf.ProtoMember(4)] public int NoviceCount { get; set; }
        [ProtoBuf.ProtoMember(5)] public int PracticedCount { get; set; }
        [ProtoBuf.ProtoMember(6)] public int SkilledCount { get; set; }
        [ProtoBuf.ProtoMember(7)] public int MasterCount { get; set; }
    }

    [ProtoBuf.ProtoContract]
    public sealed class IdolRecipeEntry
    {
        [ProtoBuf.ProtoMember(1)] public string TemplateId { get; set; } = "";
        [ProtoBuf.ProtoMember(2)] public List<string> Materials { get; set; } = new List<string>();
    }

    [ProtoBuf.ProtoContract]
    public sealed class ShipwrightMasteryEntry
    {
        [ProtoBuf.ProtoMember(1)] public string TemplateId { get; set; } = "";
        [ProtoBuf.ProtoMember(2)] public long Count { get; set; }
        [ProtoBuf.ProtoMember(3)] public int Band { get; set; }
    }

    [ProtoBuf.ProtoContract]
    public sealed class IdolStateSyncPacket
    {
        /// <summary>
        /// Lists are created up front so a receiver gets non-null, possibly empty, collections even
        /// when protobuf-net leaves an empty list off the wire.
        /// </summary>
        [ProtoBuf.ProtoMember(1)] public List<IdolStateEntry> Entries { get; set; } = new List<IdolStateEntry>();

        /// <summary>Shipwright fixture mastery counters (kept separate from <see cref="Entries"/>).</summary>
        [ProtoBuf.ProtoMember(2)] public List<ShipwrightMasteryEntry> ShipwrightFixtureMastery { get; set; } = new List<ShipwrightMasteryEntry>();

        /// <summary>Ids of multiblock blueprints that have been popped.</summary>
        [ProtoBuf.ProtoMember(3)] public List<string> PoppedMultiblockIds { get; set; } = new List<string>();

        /// <summary>Material recipes per template.</summary>
        [ProtoBuf.ProtoMember(4)] public List<IdolRecipeEntry> TemplateRecipes { get; set; } = new List<IdolRecipeEntry>();
    }

    /// <summary>
    /// The message has no fields; its type alone carries the request.
    /// </summary>
    [ProtoBuf.ProtoContract]
    public sealed class IdolStateSyncRequest
    {
    }
}
