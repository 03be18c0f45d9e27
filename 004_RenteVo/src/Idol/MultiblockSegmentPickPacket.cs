using ProtoBuf;

namespace RenteVo.Idol
{
    /// <summary>
    /// Client to server: the player picked which multiblock segment the ghost block at X,Y,Z should
    /// become (sent from the idol legend). Field numbers stay fixed so both sides agree.
    /// </summary>
    [ProtoContract]
    public sealed class MultiblockSegmentPickPacket
    {
        [ProtoMember(1)] public int X { get; set; }
        [ProtoMember(2)] public int Y { get; set; }
        [ProtoMember(3)] public int Z { get; set; }
        [ProtoMember(4)] public string SegmentId { get; set; } = "";
    }
}
