using ProtoBuf;

namespace RenteVo.Systems
{
    /// <summary>
    /// Server→client. Current state of a ritual altar.
    /// </summary>
    [ProtoContract]
    public sealed class RitualStatePacket
    {
        /// <summary>
        /// Field numbers are the protobuf wire identity; renumbering or reusing one breaks clients
        /// built against the old layout.
        /// </summary>
        [ProtoMember(1)] public string HostId { get; set; } = "";
        /// <summary>
        /// Carries the phase enum's underlying value, so reordering that enum changes what clients
        /// decode.
        /// </summary>
        [ProtoMember(2)] public int Phase { get; set; }            // RitualPhase as int
        [ProtoMember(3)] public string ActiveRitualId { get; set; } = "";
        [ProtoMember(4)] public double ChargeElapsedSeconds { get; set; }
        [ProtoMember(5)] public double CooldownElapsedSeconds { get; set; }
        [ProtoMember(6)] public double ChargeBudgetSeconds { get; set; }
    }
}
