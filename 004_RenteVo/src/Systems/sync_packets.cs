/*
 * Defines the protobuf-net messages passed between server and client for clue state and the survey
 * panel: a state sync with per-clue entries and ritual cooldown end times, an empty request asking
 * for it, and a survey request/response pair whose response carries rows of readings.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace RenteVo.Systems;

/// <summary>
/// ProtoMember numbers are each field's wire identity; renumbering breaks messages from peers using
/// the old layout, while renaming properties does not.
/// </summary>
[ProtoContract]
public sealed class ClueStateEntry
{
    [ProtoMember(1)] public string ClueId { get; set; } = "";
    [ProtoMember(2)] public string RitualId { get; set; } = "";
    [ProtoMember(3)] public string Title { get; set; } = "";
    [ProtoMember(4)] public int CurrentStage { get; set; }
    [ProtoMember(5)] public int MaxStages { get; set; }
    [ProtoMember(6)] public int SortOrder { get; set; }
    [ProtoMember(7)] public double DiscoveredAtHours { get; set; }
    [ProtoMember(8)] public bool FullyDecoded { get; set; }
}

[ProtoContract]
public sealed class RitualCooldownEntry
{
    [ProtoMember(1)] public string RitualId { get; set; } = "";
    [ProtoMember(2)] public double CooldownEndsAtHours { get; set; }
}

[ProtoContract]
public sealed class ClueStateSyncPacket
{
    [ProtoMember(1)] public List<ClueStateEntry> Entries { get; set; } = new();
    [ProtoMember(2)] public float HintRevealDelayHours { get; set; }
    [ProtoMember(3)] public List<RitualCooldownEntry> RitualCooldowns { get; set; } = new();
}

/// <summary>
/// Carries no fields; its type alone signals the request.
/// </summary>
[ProtoContract]
public sealed class ClueStateSyncRequest { }

[ProtoContract]
public sealed class ClueSurveyRequestPacket
{
    [ProtoMember(1)] public string ClueId { get; set; } = "";
    [ProtoMember(2)] public bool OptInPress { get; set; }
}

[ProtoContract]
public sealed class ClueSurveyResponsePacket
{
    [ProtoMember(1)] public string ClueId { get; set; } = "";
    [ProtoMember(2)] public EnumSurveyState State { get; set; }
    [ProtoMember(3)] public List<SurveyRowDto> Rows { get; set; } = new();
}

[ProtoContract]
public sealed class SurveyRowDto
{
    [ProtoMember(1)] public string LangKey { get; set; } = "";
    [ProtoMember(2)] public float Value { get; set; }
}
