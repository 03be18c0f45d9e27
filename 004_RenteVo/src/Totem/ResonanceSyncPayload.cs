using System.Collections.Generic;
using ProtoBuf;

namespace RenteVo.Totem
{
    /// <summary>
    /// One active totem's public-facing data: type, tier, weight, plus the
    /// client-side HUD metadata (distance from the local player + a
    /// charge-fraction for the reservoir indicator + a 'within range' flag
    /// for the halo pulse). Sent in <see cref="ResonanceSyncPacket.Totems"/>
    /// so the HUD can render a per-totem breakdown alongside the aggregate reading.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Distance / InRange / ChargeFraction are PLAYER-RELATIVE so the server
    /// computes them against the player who requested the snapshot —
    /// multiplayer reads correctly per-client without a second packet type.
    /// </para>
    /// <para>
    /// ProtoBuf schema: explicit field indices (1..6) are stable across
    /// versions. Never renumber a field; reserve the index if you remove
    /// one — readers from older clients will silently skip unknown fields
    /// rather than mis-parse them.
    /// </para>
    /// </remarks>
    [ProtoContract]
    public sealed class ResonanceTotemEntry
    {
        /// <summary>Block code's last path segment, e.g. "totem-novice".</summary>
        [ProtoMember(1)] public string TotemTypeId { get; set; } = "";

        /// <summary>Mastery tier the totem contributes at; matches CaptureWeight's lookup keys.</summary>
        [ProtoMember(2)] public string Tier { get; set; } = "novice";

        /// <summary>Capture weight contributed. Same value summed into WeightedResonance.</summary>
        [ProtoMember(3)] public float Weight { get; set; } = 1f;

        /// <summary>Player → totem distance in blocks. Used by the HUD for the per-totem readout.</summary>
        [ProtoMember(4)] public float Distance { get; set; }

        /// <summary>True if the totem is within resonance range.</summary>
        [ProtoMember(5)] public bool InResonanceRange { get; set; }

        /// <summary>
        /// 0..1 fraction of reservoir charge. Populated when refinement is
        /// enabled; 0 when the legacy block-count model is in use.
        /// </summary>
        [ProtoMember(6)] public float ChargeFraction { get; set; }
    }

    /// <summary>
    /// Server-to-client snapshot of the calling player's active apotheosis
    /// resonance. The client uses it to drive a live HUD readout.
    /// </summary>
    /// <remarks>
    /// Sent unconditionally (even if WeightedResonance = 0) so the client can
    /// explicitly clear any overlay state — disconnects, dimension changes,
    /// and circle mutations all rebuild the snapshot from the server's
    /// authoritative state.
    /// </remarks>
    [ProtoContract]
    public sealed class ResonanceSyncPacket
    {
        /// <summary>HS-weighted sum of contributing totems. 0 = no resonance.</summary>
        [ProtoMember(1)] public float WeightedResonance { get; set; }

        /// <summary>
        /// Per-second willpower drain applied while any of the player's
        /// required stat gates are below threshold. HS-weighted so an
        /// expert mantel buys more drain headroom for the same input
        /// resonance. 0 if the player has no active resonance.
        /// </summary>
        [ProtoMember(2)] public float StabilityDrainPerSecond { get; set; }

        /// <summary>
        /// Defaults to 1.0. Reserved for future offering / willpower
        /// scaling without breaking the wire format.
        /// </summary>
        [ProtoMember(3)] public float DrainMultiplier { get; set; } = 1f;

        /// <summary>Number of totems within range that contributed to this resonance.</summary>
        [ProtoMember(4)] public int ActiveTotemCount { get; set; }

        /// <summary>
        /// Total number of resonance-accepting totems deployed by the player,
        /// regardless of whether they're within range. The HUD compares this
        /// against <see cref="ActiveTotemCount"/> to surface "out of range"
        /// hints rather than fading silently when the player walks away.
        /// </summary>
        [ProtoMember(5)] public int TotalDeployedCount { get; set; }

        /// <summary>
        /// Per-totem breakdown for the HUD's expanded view. Always populated
        /// (one entry per of <see cref="TotalDeployedCount"/>), even when no
        /// totem contributes — the HUD renders the empty list as "no totems
        /// deployed" rather than fading out.
        /// </summary>
        [ProtoMember(6)] public List<ResonanceTotemEntry> Totems { get; set; } = new List<ResonanceTotemEntry>();

        /// <summary>
        /// Highest mastery tier among contributing (in-range) totems. Empty
        /// string or "novice" when none are within range. Used by the HUD's
        /// constellation alignment bonus indicator.
        /// </summary>
        [ProtoMember(7)] public string HighestTotemMastery { get; set; } = "novice";

        /// <summary>
        /// Estimated seconds until the player's willpower reaches the drain
        /// threshold. -1 means no active drain. Computed by the sync handler
        /// from the player's current willpower and the drain rate.
        /// </summary>
        [ProtoMember(8)] public float SecondsToThreshold { get; set; } = -1f;
    }
}
