using ProtoBuf;
using System.Collections.Generic;

namespace RenteVo.Systems
{
    /// <summary>
    /// Server→client: the active totem buffs, sent when the buff state changes.
    /// </summary>
    [ProtoContract]
    public sealed class TotemBuffStatePacket
    {
        /// <summary>
        /// Carries the full buff set rather than a change, so an empty list means no buffs are
        /// active.
        /// </summary>
        [ProtoMember(1)] public List<TotemBuffEntry> ActiveBuffs { get; set; } = new List<TotemBuffEntry>();
    }

    /// <summary>
    /// One row per active totem buff; TemplateId is the stable key, while DisplayName and
    /// BuffDescription are for display only.
    /// </summary>
    [ProtoContract]
    public sealed class TotemBuffEntry
    {
        /// <summary>Totem class: "earth"|"sea"|"wind".</summary>
        [ProtoMember(1)] public string TotemTypeId { get; set; } = "";
        /// <summary>Template display name.</summary>
        [ProtoMember(2)] public string DisplayName { get; set; } = "";
        /// <summary>Player-facing buff summary text.</summary>
        [ProtoMember(3)] public string BuffDescription { get; set; } = "";
        /// <summary>Stable template id.</summary>
        [ProtoMember(4)] public string TemplateId { get; set; } = "";
    }
}
