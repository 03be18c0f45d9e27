using System;
using System.Collections.Generic;
using ProtoBuf;

namespace RenteVo.Totem;

/// <summary>
/// Snapshot of one player's Spirit Journey for a single totem type.
///
/// Fields:
///   TotemTypeId    -- the totem identity this journey is for
///   ActivationCode -- the code for this totem type; can be empty
///   CurrentStage   -- how far through the chain this player has progressed
///   MaxStages      -- number of stages in the chain
///   IsComplete     -- chain finished
///   HintTier       -- hint level for this totem type
/// </summary>
[ProtoContract]
public sealed class SpiritJourneyEntry
{
    /// <summary>
    /// Member numbers are the wire identity; changing or reusing one breaks decoding between
    /// mismatched client and server builds.
    /// </summary>
    [ProtoMember(1)] public string TotemTypeId    { get; set; } = "";
    [ProtoMember(2)] public int    CurrentStage   { get; set; }
    [ProtoMember(3)] public int    MaxStages      { get; set; }
    [ProtoMember(4)] public bool   IsComplete     { get; set; }
    /// <summary>
    /// protobuf-net writes an empty array as no field, so an empty code reads back as empty rather
    /// than null because of this initializer.
    /// </summary>
    [ProtoMember(5)] public int[]  ActivationCode { get; set; } = Array.Empty<int>();
    [ProtoMember(6)] public int    HintTier       { get; set; }
}

/// <summary>
/// Carries the list of Spirit Journey entries.
/// </summary>
[ProtoContract]
public sealed class SpiritJourneySyncPacket
{
    /// <summary>
    /// An empty list is sent as no field at all; the initializer keeps Entries non-null after
    /// decoding.
    /// </summary>
    [ProtoMember(1)] public List<SpiritJourneyEntry> Entries { get; set; } = new();
}

/// <summary>
/// Request for a <see cref="SpiritJourneySyncPacket"/>.
/// </summary>
[ProtoContract]
public sealed class SpiritJourneySyncRequest
{
}
