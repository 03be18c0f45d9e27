using ProtoBuf;

namespace RenteVo.Systems
{
    /// <summary>
    /// Server→client HUD push for the cooperative oar-rowing rhythm bar.
    /// </summary>
    [ProtoContract]
    public sealed class OarRowingHudPacket
    {
        /// <summary>Rowing phase.</summary>
        [ProtoMember(1)] public byte Phase { get; set; }

        /// <summary>Seconds elapsed since the last stroke.</summary>
        [ProtoMember(2)] public double ElapsedSinceStrokeSeconds { get; set; }

        /// <summary>Total bar length in seconds.</summary>
        [ProtoMember(3)] public double BarTotalSeconds { get; set; }

        /// <summary>Start of the early yellow segment.</summary>
        [ProtoMember(4)] public double YellowEarlyStartSeconds { get; set; }

        /// <summary>Start of the green window.</summary>
        [ProtoMember(5)] public double GreenStartSeconds { get; set; }

        /// <summary>End of the green window.</summary>
        [ProtoMember(6)] public double GreenEndSeconds { get; set; }

        /// <summary>End of the late yellow segment.</summary>
        [ProtoMember(7)] public double YellowLateEndSeconds { get; set; }

        /// <summary>True if propulsion is functional.</summary>
        [ProtoMember(8)] public bool IsFunctional { get; set; }

        /// <summary>Quality of the last stroke.</summary>
        [ProtoMember(9)] public byte LastStrokeQuality { get; set; }

        /// <summary>Count of players rowing together.</summary>
        [ProtoMember(10)] public byte TogetherCount { get; set; }
    }
}
