using ProtoBuf;

namespace RenteVo.Idol
{
    /// <summary>Client asks the server to re-target the committed segment at X,Y,Z to SubcomponentId.</summary>
    [ProtoContract]
    public sealed class MultiblockSegmentPickPacket
    {
        [ProtoMember(1)] public int X { get; set; }
        [ProtoMember(2)] public int Y { get; set; }
        [ProtoMember(3)] public int Z { get; set; }
        [ProtoMember(4)] public int Dim { get; set; }
        [ProtoMember(5)] public string SubcomponentId { get; set; } = "";
    }
}
