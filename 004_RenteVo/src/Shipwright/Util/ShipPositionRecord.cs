using ProtoBuf;

namespace RenteVo.Shipwright.Util
{
    /// <summary>Where a ship was last seen: its entity id, position, sub-dimension and when the entry was written.</summary>
    [ProtoContract]
    public class ShipPositionRecord
    {
        [ProtoMember(1)] public long ShipId;
        [ProtoMember(2)] public double X;
        [ProtoMember(3)] public double Y;
        [ProtoMember(4)] public double Z;
        [ProtoMember(5)] public int SubDimensionId;
        [ProtoMember(6)] public string LastUpdatedIsoUtc;
        /// <summary>The ship's number in order of first recording (1, 2, ...); 0 when unknown.</summary>
        [ProtoMember(7)] public int SequenceNumber;
    }
}
