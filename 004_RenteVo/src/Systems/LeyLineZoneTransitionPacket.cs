using ProtoBuf;

namespace RenteVo.Systems
{
    /// <summary>
    /// Server→client. The player entered or left a ley-line zone.
    /// </summary>
    [ProtoContract]
    public sealed class LeyLineZoneTransitionPacket
    {
        /// <summary>True when the player walked into the zone; false when they walked out.</summary>
        [ProtoMember(1)] public bool Entered { get; set; }
    }
}
