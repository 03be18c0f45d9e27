using ProtoBuf;

namespace RenteVo.Systems
{
    /// <summary>
    /// Client→server auto-row preference.
    /// </summary>
    [ProtoContract]
    public sealed class OarAutoRowPreferencePacket
    {
        /// <summary>True = automatic rowing; False = manual.</summary>
        [ProtoMember(1)] public bool Enabled { get; set; }
    }
}
