using ProtoBuf;

namespace RenteVo.Systems
{
    /// <summary>
    /// Server→client. The player entered or left a ritual ward zone.
    /// </summary>
    [ProtoContract]
    public sealed class WardZoneTransitionPacket
    {
        /// <summary>True when the player walked into the zone; false when they walked out.</summary>
        [ProtoMember(1)] public bool Entered { get; set; }
    }
}
