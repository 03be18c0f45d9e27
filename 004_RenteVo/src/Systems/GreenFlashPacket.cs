using ProtoBuf;

namespace RenteVo.Systems
{
    /// <summary>
    /// Server→client. Shows a flash burst at the supplied world position.
    /// </summary>
    [ProtoContract]
    public sealed class GreenFlashPacket
    {
        /// <summary>World X of the burst center.</summary>
        [ProtoMember(1)] public double WorldX { get; set; }

        /// <summary>World Z of the burst center.</summary>
        [ProtoMember(2)] public double WorldZ { get; set; }

        /// <summary>Duration of the visual flash in seconds.</summary>
        [ProtoMember(3)] public float DurationSeconds { get; set; }
    }
}
