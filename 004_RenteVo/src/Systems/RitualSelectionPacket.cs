using ProtoBuf;

namespace RenteVo.Systems
{
    /// <summary>
    /// Client→server. The GUI sends this to commit the player's selection.
    /// </summary>
    [ProtoContract]
    public sealed class RitualSelectionPacket
    {
        /// <summary>
        /// Block coordinates of the altar the selection applies to.
        /// </summary>
        [ProtoMember(1)] public int X { get; set; }
        [ProtoMember(2)] public int Y { get; set; }
        [ProtoMember(3)] public int Z { get; set; }
        /// <summary>
        /// Must match an Id the server's ritual registry knows.
        /// </summary>
        [ProtoMember(4)] public string RitualId { get; set; } = "";
    }
}
