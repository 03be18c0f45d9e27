using ProtoBuf;

namespace RenteVo.Systems
{
    /// <summary>
    /// Server→client push for the wheel rudder HUD.
    /// </summary>
    [ProtoContract]
    public sealed class WheelRudderHudPacket
    {
        /// <summary>
        /// When false, the client hides the HUD and WheelValue has no effect.
        /// </summary>
        [ProtoMember(1)] public bool Visible { get; set; }
        [ProtoMember(2)] public float WheelValue { get; set; }
    }
}
