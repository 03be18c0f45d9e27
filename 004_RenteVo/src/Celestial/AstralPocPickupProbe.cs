using System;
using System.Collections.Generic;
using ProtoBuf;
using RenteVo.Systems;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Celestial
{
    /// <summary>
    /// Proof-of-concept celestial trigger, hardcoded to one item.
    ///
    /// Picking up `game:gear-temporal` at night reveals the best visible constellation from the
    /// 'temporal' pool to the collecting player, with a `TraceDelayMs` delay so the VFX can play first.
    ///
    /// Intentionally throwaway-friendly: no shared singletons, no public API beyond Dispose. Replacing the
    /// PoC later means deleting this file and its ModSystem wiring.
    /// </summary>
    public sealed partial class AstralPocPickupProbe : IDisposable
    {
        /// <summary>
        /// Off-switch for smoke-testing other surfaces without the PoC firing on every gear pickup.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Only the path is compared here; the domain named in the class summary is not part of
        /// this constant.
        /// </summary>
        private const string TargetItemPath = "gear-temporal";
        private const string PoolCode = "temporal";
        /// <summary>
        /// This must stay at least AstralGuideFx.RecommendedTraceDelayMs, or the trace would appear
        /// while the streamer is still playing.
        /// </summary>
        private const int TraceDelayMs = 7000; // covers the ~6.4s streamer

        private readonly ICoreServerAPI _sapi;
        private readonly RitualNetwork _network;
        private bool _disposed;

        /// <summary>
        /// This holds player UIDs that have already received a reveal. A player in the set gets no
        /// further reveal until ResetLatch removes them, and the set lives only as long as this
        /// instance.
        /// </summary>
        private readonly HashSet<string> _revealedUids = new HashSet<string>();

        public AstralPocPickupProbe(ICoreServerAPI sapi, RitualNetwork network)
        {
            _sapi = sapi ?? throw new ArgumentNullException(nameof(sapi));
            _network = network ?? throw new ArgumentNullException(nameof(network));

            // Listen for item pickups on the server event bus.
            _sapi.Event.RegisterEventBusListener(OnEventBusEvent, 0.5, "onitemcollected");
            ModLog.Info(_sapi.Logger, "[RA Astral] PoC pickup probe armed (temporal gear at night -> best visible from 'temporal' pool).");
        }

        public void Dispose()
        {
            _disposed = true;
        }

        /// <summary>
        /// Clears the one-shot latch so the next gear pickup will trigger a reveal again.
        /// </summary>
        /// <param name="playerUid">Specific player to clear, or null to clear everyone.</param>
        /// <returns>Number of latches cleared.</returns>
        public int ResetLatch(string playerUid = null)
        {
            if (playerUid == null)
            {
                int cleared = _revealedUids.Count;
                _revealedUids.Clear();
                return cleared;
            }
            // HashSet.Remove reports whether the UID was latched, so the count is only ever 0 or 1
            // here.
            return _revealedUids.Remove(playerUid) ? 1 : 0;
        }

        public int LatchedCount
        {
            get { return _revealedUids.Count; }
        }
    }

    /// <summary>
    /// Server->client packet carrying the pending and delivered pools for the current night.
    /// </summary>
    [ProtoContract]
    public sealed class AstralPendingSyncPacket
    {
        /// <summary>
        /// The protobuf field numbers are the wire format. Renumbering or reusing 1–3 breaks
        /// clients and servers running a different build. protobuf-net writes nothing for an empty
        /// list, so the initialiser gives receivers an empty list instead of null.
        /// </summary>
        [ProtoMember(1)] public List<string> PendingPools { get; set; } = new List<string>();
        /// <summary>
        /// NightId tells the receiver which night the two pools belong to.
        /// </summary>
        [ProtoMember(2)] public int NightId { get; set; }
        [ProtoMember(3)] public List<string> DeliveredPools { get; set; } = new List<string>();
    }
}
