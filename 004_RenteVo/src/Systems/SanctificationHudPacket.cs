using ProtoBuf;

namespace RenteVo.Systems
{
    /// <summary>
    /// Server→client HUD push for the hull-sanctification jump window.
    /// </summary>
    [ProtoContract]
    public sealed class SanctificationHudPacket
    {
        /// <summary>0=Dormant, 1=Arming, 2=Open.</summary>
        [ProtoMember(1)] public byte Phase { get; set; }

        /// <summary>Seconds elapsed in the current window.</summary>
        [ProtoMember(2)] public double WindowElapsedSeconds { get; set; }

        /// <summary>Total per-window budget.</summary>
        [ProtoMember(3)] public double WindowBudgetSeconds { get; set; }

        /// <summary>Jumps credited so far.</summary>
        [ProtoMember(4)] public int JumpsCompleted { get; set; }

        /// <summary>Total jumps required.</summary>
        [ProtoMember(5)] public int RequiredJumps { get; set; }
    }
}
