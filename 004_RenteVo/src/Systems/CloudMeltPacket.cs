using ProtoBuf;

namespace RenteVo.Systems
{
    /// <summary>
    /// Server→client. Melts the clouds for the given duration.
    /// </summary>
    [ProtoContract]
    public sealed class CloudMeltPacket
    {
        /// <summary>
        /// Length of the melt in milliseconds, not in seconds like the HUD packets.
        /// </summary>
        [ProtoMember(1)] public int DurationMs { get; set; }
    }
}
