using ProtoBuf;

namespace RenteVo.Systems
{
    /// <summary>
    /// Server→client. Whether the player may change the world configuration.
    /// </summary>
    [ProtoContract]
    public sealed class ConfigMenuAccessPacket
    {
        /// <summary>
        /// Sent by the server; the client only shows or hides world-config options based on it.
        /// </summary>
        [ProtoMember(1)] public bool WorldAccessGranted { get; set; }
    }
}
