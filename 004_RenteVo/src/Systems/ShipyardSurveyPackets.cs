/*
 * Defines the shipyard survey exchange: an empty request from the client and a flat server reply
 * of counts, limits and pass flags, all as numbered protobuf fields.
 */
using ProtoBuf;

namespace RenteVo.Systems
{
    /// <summary>Client→server: request a survey of the shipyard.</summary>
    [ProtoContract]
    public sealed class ShipyardSurveyRequestPacket
    {
    }

    /// <summary>Server→client: result of the shipyard survey.</summary>
    [ProtoContract]
    public sealed class ShipyardSurveyResponsePacket
    {
        [ProtoMember(1)] public bool HasZone { get; set; }
        [ProtoMember(2)] public long ZoneId { get; set; }
        [ProtoMember(3)] public int ChargedCorners { get; set; }
        [ProtoMember(4)] public int CornerCount { get; set; }
        [ProtoMember(5)] public int HullBlocks { get; set; }
        [ProtoMember(6)] public bool BoatLike { get; set; }
        [ProtoMember(7)] public int MinHullBlocks { get; set; }
        [ProtoMember(8)] public bool Contiguous { get; set; }
        [ProtoMember(9)] public int OrphanBlocks { get; set; }
        [ProtoMember(10)] public int WheelCount { get; set; }
        [ProtoMember(11)] public int SailCount { get; set; }
        [ProtoMember(12)] public int OarCount { get; set; }
        [ProtoMember(13)] public bool WheelOk { get; set; }
        [ProtoMember(14)] public bool PropulsionOk { get; set; }
        [ProtoMember(15)] public bool SailsWithinCap { get; set; }
        [ProtoMember(16)] public bool OarsWithinCap { get; set; }
        [ProtoMember(17)] public bool FixturesOk { get; set; }
        [ProtoMember(18)] public int MaxSails { get; set; }
        [ProtoMember(19)] public int MaxOars { get; set; }
        /// <summary>
        /// Without this flag, a buoyancy result that was never computed and one that sinks would
        /// both arrive as WillFloat false.
        /// </summary>
        [ProtoMember(20)] public bool BuoyancyComputed { get; set; }
        [ProtoMember(21)] public bool WillFloat { get; set; }
        [ProtoMember(22)] public double MaxLiftKg { get; set; }
        [ProtoMember(23)] public double TotalMassKg { get; set; }
        [ProtoMember(24)] public int ColumnsChecked { get; set; }
        [ProtoMember(25)] public int ColumnsFailed { get; set; }
        [ProtoMember(26)] public int RequiredDepth { get; set; }
        /// <summary>
        /// An unset int arrives as 0, and (0, 0, 0) is itself a valid block position, so this flag
        /// is the only way to tell that FirstFailX, FirstFailY and FirstFailZ carry a real
        /// position.
        /// </summary>
        [ProtoMember(27)] public bool HasFirstFailurePos { get; set; }
        [ProtoMember(28)] public int FirstFailX { get; set; }
        [ProtoMember(29)] public int FirstFailY { get; set; }
        [ProtoMember(30)] public int FirstFailZ { get; set; }
        [ProtoMember(31)] public bool Ready { get; set; }
        /// <summary>
        /// Field numbers do not follow topic: MaxWheels is 32 while MaxSails and MaxOars are 18 and
        /// 19. New fields must take the next free number, and existing numbers must never be
        /// reused.
        /// </summary>
        [ProtoMember(32)] public int MaxWheels { get; set; }
        [ProtoMember(33)] public bool WaterOk { get; set; }
        [ProtoMember(34)] public int WetCorners { get; set; }
    }
}
