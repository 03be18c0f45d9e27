/*
 * Carries a show-or-hide command for one constellation, with timing, effect and origin options;
 * the ProtoMember numbers, not the property names, identify fields on the wire, so server and
 * client must agree on them.
 */
using ProtoBuf;

namespace RenteVo.Systems
{
    /// <summary>
    /// Server→client. Shows or hides a constellation.
    /// </summary>
    [ProtoContract]
    public sealed class ConstellationRevealPacket
    {
        [ProtoMember(1)] public string Code { get; set; } = "";
        [ProtoMember(2)] public bool Animate { get; set; }
        [ProtoMember(3)] public int DelayMs { get; set; }
        [ProtoMember(4)] public bool Hide { get; set; }
        [ProtoMember(5)] public bool WithGuideFx { get; set; }
        [ProtoMember(6)] public double OriginX { get; set; }
        [ProtoMember(7)] public double OriginY { get; set; }
        [ProtoMember(8)] public double OriginZ { get; set; }
        [ProtoMember(9)] public int StarStyle { get; set; }
    }
}
