/*
 * Carries a ship-area map refresh as protobuf fields: a center chunk and radius, chunk X and Z
 * arrays that default to empty rather than null, and a gate flag.
 */
using ProtoBuf;

namespace RenteVo.Systems
{
    /// <summary>
    /// Server→client. Map chunks to refresh around a ship.
    /// </summary>
    [ProtoContract]
    public sealed class ShipMapHealPacket
    {
        [ProtoMember(1)] public int CenterChunkX { get; set; }
        [ProtoMember(2)] public int CenterChunkZ { get; set; }
        [ProtoMember(3)] public int RadiusChunks { get; set; }
        [ProtoMember(4)] public int[] ChunkXs { get; set; } = System.Array.Empty<int>();
        [ProtoMember(5)] public int[] ChunkZs { get; set; } = System.Array.Empty<int>();
        [ProtoMember(6)] public bool FossilGateEnabled { get; set; }
    }
}
