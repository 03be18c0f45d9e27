/*
 * Wraps two Vintage Story network channels for the mod. The main channel carries a fixed list of
 * packet types and is registered separately on the server and on the client; the anchor channel is
 * only created and exposed. Server code sends through the Send and Broadcast methods, and hears
 * client packets through the On... events and the OnSelectionReceived property, which the server
 * message handlers raise. Client code sends through the Request, Send and Notify methods, and
 * hears server packets through the ...Received events; ritual state packets are also cached per
 * host. A channel field stays null until its Register method runs, and every send through it is
 * skipped until then.
 */
using System;
using System.Collections.Generic;
using RenteVo.Celestial;
using RenteVo.Idol;
using RenteVo.Shipwright.Fixtures;
using RenteVo.Totem;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace RenteVo.Systems
{
    /// <summary>
    /// Thin wrapper around IServerNetworkChannel / IClientNetworkChannel for the
    /// ritual state protocol. The main channel carries the ritual state
    /// broadcasts, the client selection and request packets and the per-player
    /// sync and HUD pushes. A separate anchor channel is registered on its own,
    /// without message types.
    /// </summary>
    public sealed class RitualNetwork
    {
        /// <summary>
        /// The anchor and main channels use different names, so they register as two independent
        /// channels. Each side must use the same name for the game to pair its ends.
        /// </summary>
        public const string AnchorChannelName = "rentevo.anchor";

        /// <summary>
        /// Set by RegisterAnchorServerSide and exposed unchanged by AnchorServerChannel. It stays
        /// null on a client and before that call.
        /// </summary>
        private IServerNetworkChannel? _anchorServerChannel;
        /// <summary>
        /// Set by RegisterAnchorClientSide and exposed unchanged by AnchorClientChannel. It stays
        /// null on a dedicated server and before that call.
        /// </summary>
        private IClientNetworkChannel? _anchorClientChannel;

        /// <summary>
        /// Name passed to RegisterChannel by both RegisterServerSide and RegisterClientSide, which
        /// ties the two ends of the main channel together.
        /// </summary>
        public const string ChannelName = "rentevo.ritualstate";

        /// <summary>
        /// Main channel on the server, null until RegisterServerSide runs. Every server send uses a
        /// null-conditional call, so a send before registration still runs its argument checks and
        /// then does nothing.
        /// </summary>
        private IServerNetworkChannel? _serverChannel;
        /// <summary>
        /// Main channel on the client, null until RegisterClientSide runs. Some client sends only
        /// test it for null; others also require Connected before sending.
        /// </summary>
        private IClientNetworkChannel? _clientChannel;

        /// <summary>
        /// Client-side cache of the newest RitualStatePacket per HostId. Only
        /// OnClientReceivedStatePacket writes to it, and nothing in this class removes entries.
        /// </summary>
        private readonly Dictionary<string, RitualStatePacket> _latestByHost = new Dictionary<string, RitualStatePacket>();

        /// <summary>
        /// Read-only access to the anchor channels. This class adds no message types or handlers to
        /// them, so anything sent or received on them is up to the caller.
        /// </summary>
        public IServerNetworkChannel? AnchorServerChannel => _anchorServerChannel;
        public IClientNetworkChannel? AnchorClientChannel => _anchorClientChannel;

        /// <summary>
        /// Registers the anchor channel on the server and keeps the returned channel. There is no
        /// null check: a null sapi throws NullReferenceException from sapi.Network rather than
        /// ArgumentNullException.
        /// </summary>
        public void RegisterAnchorServerSide(ICoreServerAPI sapi)
        {
            IServerNetworkChannel channel = sapi.Network.RegisterChannel(AnchorChannelName);
            _anchorServerChannel = channel;
        }

        /// <summary>
        /// Client counterpart of RegisterAnchorServerSide. It also keeps the returned channel
        /// without adding message types, and a null capi fails on capi.Network.
        /// </summary>
        public void RegisterAnchorClientSide(ICoreClientAPI capi)
        {
            IClientNetworkChannel channel = capi.Network.RegisterChannel(AnchorChannelName);
            _anchorClientChannel = channel;
        }

        // Clue survey wire. The client asks about a specific clue and the
        // server answers with a single reply packet sent to that player only.
        public event Action<ClueSurveyResponsePacket>? ClueSurveyReceived;
        /// <summary>
        /// Raised on the server by the ClueSurveyRequestPacket handler in RegisterServerSide, with
        /// the sender and the request. The handler sends no answer itself; a subscriber can reply
        /// to that player with SendClueSurveyTo.
        /// </summary>
        public event Action<IServerPlayer, ClueSurveyRequestPacket>? OnClueSurveyRequested;

        /// <summary>
        /// Client-side request. It silently does nothing when the main channel is unregistered or
        /// not connected, so a call made during startup is dropped rather than queued.
        /// </summary>
        public void RequestClueSurvey(string clueId, bool optInPress)
        {
            if (_clientChannel is null || !_clientChannel.Connected)
            {
                return;
            }
            // A null clueId goes out as an empty string, so the server never sees a null id from
            // this method. optInPress is passed through unchanged.
            _clientChannel.SendPacket(new ClueSurveyRequestPacket
            {
                ClueId = clueId ?? "",
                OptInPress = optInPress,
            });
        }

        /// <summary>
        /// Server reply to one player. Both arguments are checked before the channel, so a null
        /// throws even when the channel is not registered and nothing would have been sent.
        /// </summary>
        public void SendClueSurveyTo(IServerPlayer player, ClueSurveyResponsePacket packet)
        {
            if (player is null) throw new ArgumentNullException(nameof(player));
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            _serverChannel?.SendPacket(packet, new IServerPlayer[] { player });
        }

        /// <summary>
        /// Client handler for ClueSurveyResponsePacket, wired in RegisterClientSide. It loops over
        /// the subscribers itself rather than invoking the event: a plain multicast invoke stops at
        /// the first subscriber that throws, while this loop catches per subscriber so the rest
        /// still get the packet.
        /// </summary>
        private void OnClientReceivedClueSurvey(ClueSurveyResponsePacket packet)
        {
            if (packet is null) return;
            // With no subscribers the packet is simply dropped; nothing here stores it for later.
            if (ClueSurveyReceived is null)
            {
                return;
            }
            // GetInvocationList returns a snapshot array. Subscribers added or removed while this
            // loop runs only affect the next packet.
            foreach (Delegate subscriber in ClueSurveyReceived.GetInvocationList())
            {
                try
                {
                    ((Action<ClueSurveyResponsePacket>)subscriber)(packet);
                }
                catch { }
            }
        }

        /// <summary>
        /// Single handler for incoming selection packets: whoever set it last
        /// receives them.
        /// </summary>
        public Action<IServerPlayer, RitualSelectionPacket>? OnSelectionReceived { get; set; }

        // Idol preview clicks (setup auto-chisel and scroll rotation).
        public event Action<IServerPlayer, IdolAutoChiselRequestPacket>? OnAutoChiselRequested;
        /// <summary>
        /// Raised by the IdolScrollRotateRequestPacket handler with the sender and the packet as
        /// received. The matching client sender is SendScrollRotateRequest.
        /// </summary>
        public event Action<IServerPlayer, IdolScrollRotateRequestPacket>? OnScrollRotateRequested;
        // Multiblock segment inspection clicks.
        public event Action<IServerPlayer, MultiblockSegmentPickPacket>? OnSegmentPickRequested;

        /// <summary>
        /// Returns the cache dictionary itself behind a read-only interface. A reference taken once
        /// sees later packets without reading the property again.
        /// </summary>
        public IReadOnlyDictionary<string, RitualStatePacket> LatestByHost => _latestByHost;

        /// <summary>
        /// HostId of the most recent RitualStatePacket handled on the client, null until the first
        /// one arrives. Example: packets for hosts A, then B, then A again leave two entries in
        /// LatestByHost and this property at A.
        /// </summary>
        public string? LastUpdatedHostId { get; private set; }

        /// <summary>
        /// Client event, raised only after the cache and LastUpdatedHostId are updated. A
        /// subscriber reading LatestByHost therefore already sees the packet it was handed.
        /// </summary>
        public event Action<RitualStatePacket>? StateUpdated;

        /// <summary>
        /// Registers the main channel on the server: first every packet type for both directions,
        /// then handlers only for packets that clients send. Events referenced in the handlers are
        /// read when a packet arrives, so subscribing after this call still works.
        /// </summary>
        public void RegisterServerSide(ICoreServerAPI sapi)
        {
            if (sapi is null) throw new ArgumentNullException(nameof(sapi));
            // RegisterMessageType and SetMessageHandler each return the channel, so the whole
            // setup is one chain stored in _serverChannel. This type list must match
            // RegisterClientSide entry for entry and in the same order, because the channel
            // numbers message types by registration order. Any mismatch makes the two sides decode
            // packets as the wrong type.
            _serverChannel = sapi.Network.RegisterChannel(ChannelName)
                .RegisterMessageType<RitualStatePacket>()
                .RegisterMessageType<RitualSelectionPacket>()
                .RegisterMessageType<GreenFlashPacket>()
                .RegisterMessageType<ClueStateSyncPacket>()
                .RegisterMessageType<ClueStateSyncRequest>()
                .RegisterMessageType<IdolStateSyncPacket>()
                .RegisterMessageType<IdolStateSyncRequest>()
                .RegisterMessageType<WardZoneTransitionPacket>()
                .RegisterMessageType<LeyLineZoneTransitionPacket>()
                .RegisterMessageType<ScrollReadNotifyPacket>()
                .RegisterMessageType<IdolAutoChiselRequestPacket>()
                .RegisterMessageType<IdolScrollRotateRequestPacket>()
                .RegisterMessageType<MultiblockSegmentPickPacket>()
                .RegisterMessageType<TemplateCommitmentOfferPacket>()
                .RegisterMessageType<TemplateCommitmentResponsePacket>()
                .RegisterMessageType<ResonanceSyncPacket>()
                .RegisterMessageType<ResonanceTotemEntry>()
                .RegisterMessageType<SpiritJourneySyncPacket>()
                .RegisterMessageType<SpiritJourneyEntry>()
                .RegisterMessageType<SpiritJourneySyncRequest>()
                .RegisterMessageType<TotemBuffStatePacket>()
                .RegisterMessageType<TotemBuffEntry>()
                .RegisterMessageType<SanctificationHudPacket>()
                .RegisterMessageType<OarRowingHudPacket>()
                .RegisterMessageType<WheelRudderHudPacket>()
                .RegisterMessageType<ConstellationRevealPacket>()
                .RegisterMessageType<CloudMeltPacket>()
                .RegisterMessageType<WitnessStateSyncPacket>()
                .RegisterMessageType<AstralPendingSyncPacket>()
                .RegisterMessageType<TotemMasterySyncPacket>()
                .RegisterMessageType<TotemMasteryEntry>()
                .RegisterMessageType<TotemMasterySyncRequest>()
                .RegisterMessageType<ShipMapHealPacket>()
                .RegisterMessageType<ShipyardSurveyRequestPacket>()
                .RegisterMessageType<ShipyardSurveyResponsePacket>()
                .RegisterMessageType<ClueSurveyRequestPacket>()
                .RegisterMessageType<ClueSurveyResponsePacket>()
                .RegisterMessageType<ConfigMenuAccessPacket>()
                .RegisterMessageType<OarPlacementProbeRequestPacket>()
                .RegisterMessageType<OarPlacementProbeReplyPacket>()
                .RegisterMessageType<OarPlacementDialPacket>()
                .RegisterMessageType<OarAutoRowPreferencePacket>()
                .SetMessageHandler<OarAutoRowPreferencePacket>((player, pkt) =>
                {
                    // The auto-row preference bypasses the event layer and goes straight to
                    // OarAutoRow.SetFor with the sender's entity. A null player passes a null
                    // entity, and any exception from SetFor is discarded.
                    try { Shipwright.Fixtures.OarAutoRow.SetFor(player?.Entity, pkt.Enabled); }
                    catch (Exception) { }
                })
                .SetMessageHandler<RitualSelectionPacket>((player, pkt) =>
                {
                    // Each server handler wraps its dispatch in try/catch so a throwing subscriber
                    // cannot escape into the network layer. For the multicast events below, a
                    // plain Invoke stops at the first throwing subscriber, so later subscribers
                    // miss that packet. Only the client handlers dispatch subscriber by
                    // subscriber.
                    try
                    {
                        // Reads the property at the moment the packet arrives, so a handler
                        // assigned after registration still receives packets. With no handler set,
                        // the packet is dropped.
                        OnSelectionReceived?.Invoke(player, pkt);
                    }
                    catch (Exception) { }
                })
                .SetMessageHandler<ClueStateSyncRequest>((player, _) =>
                {
                    try
                    {
                        // The request carries no data, hence the discarded parameter; only the
                        // sending player is passed on. A subscriber can answer that player with
                        // SendClueStateTo.
                        OnClueSyncRequested?.Invoke(player);
                    }
                    catch (Exception) { }
                })
                .SetMessageHandler<IdolStateSyncRequest>((player, _) =>
                {
                    try
                    {
                        // Same shape as the clue request: only the player is forwarded, and
                        // SendIdolStateTo is the matching reply.
                        OnIdolSyncRequested?.Invoke(player);
                    }
                    catch (Exception) { }
                })
                .SetMessageHandler<ScrollReadNotifyPacket>((player, pkt) =>
                {
                    try
                    {
                        // A null ClueId is forwarded as an empty string, so subscribers never get
                        // null here even though NotifyScrollRead on the client never sends an
                        // empty id.
                        OnScrollReadNotified?.Invoke(player, pkt.ClueId ?? "");
                    }
                    catch (Exception) { }
                })
                .SetMessageHandler<IdolAutoChiselRequestPacket>((player, pkt) =>
                {
                    try
                    {
                        // Forwards the whole packet together with its sender. The client side
                        // sends these through SendAutoChiselRequest.
                        OnAutoChiselRequested?.Invoke(player, pkt);
                    }
                    catch (Exception) { }
                })
                .SetMessageHandler<IdolScrollRotateRequestPacket>((player, pkt) =>
                {
                    try
                    {
                        OnScrollRotateRequested?.Invoke(player, pkt);
                    }
                    catch (Exception) { }
                })
                .SetMessageHandler<MultiblockSegmentPickPacket>((player, pkt) =>
                {
                    try
                    {
                        // Segment picks sent by SendSegmentPickRequest arrive here unchanged,
                        // paired with the sending player.
                        OnSegmentPickRequested?.Invoke(player, pkt);
                    }
                    catch (Exception) { }
                })
                .SetMessageHandler<TemplateCommitmentResponsePacket>((player, pkt) =>
                {
                    try
                    {
                        // The client's answer to an offer from SendCommitmentOffer arrives here
                        // together with the player who sent it.
                        OnCommitmentResponseReceived?.Invoke(player, pkt);
                    }
                    catch (Exception) { }
                })
                .SetMessageHandler<SpiritJourneySyncRequest>((player, _) =>
                {
                    try
                    {
                        // Only the player is forwarded; SendJourneyStateTo is the matching way to
                        // push the state back.
                        OnJourneySyncRequested?.Invoke(player);
                    }
                    catch (Exception) { }
                })
                .SetMessageHandler<TotemMasterySyncRequest>((player, _) =>
                {
                    try
                    {
                        // Raised with the asking player only; a subscriber can answer with
                        // SendTotemMasteryTo.
                        OnTotemMasterySyncRequested?.Invoke(player);
                    }
                    catch (Exception) { }
                })
                .SetMessageHandler<ShipyardSurveyRequestPacket>((player, _) =>
                {
                    try
                    {
                        // Only the player is forwarded, not the request packet; a report can go
                        // back through SendShipyardSurveyTo.
                        OnShipyardSurveyRequested?.Invoke(player);
                    }
                    catch (Exception) { }
                })
                .SetMessageHandler<ClueSurveyRequestPacket>((player, packet) =>
                {
                    try
                    {
                        // Unlike the data-less sync requests, this handler forwards the packet
                        // itself, which carries the clue id and opt-in flag set by
                        // RequestClueSurvey.
                        OnClueSurveyRequested?.Invoke(player, packet);
                    }
                    catch (Exception) { }
                })
                // Oar placer probe/dial: the client asks for the placement
                // verdict of the looked-at anchor, or nudges the dial.
                .SetMessageHandler<OarPlacementProbeRequestPacket>((player, packet) =>
                {
                    try
                    {
                        // The request packet is forwarded as received. A subscriber answers that
                        // player through SendOarPlacementProbeTo.
                        OnOarPlacementProbeRequested?.Invoke(player, packet);
                    }
                    catch (Exception) { }
                })
                .SetMessageHandler<OarPlacementDialPacket>((player, packet) =>
                {
                    try
                    {
                        // Dial nudges are forwarded the same way, but this class has no reply
                        // packet for them.
                        OnOarPlacementDialRequested?.Invoke(player, packet);
                    }
                    catch (Exception) { }
                });
        }

        /// <summary>
        /// Registers the main channel on the client with the same type list as the server, then
        /// sets handlers only for packets that the server sends. A null capi throws
        /// ArgumentNullException before anything is registered.
        /// </summary>
        public void RegisterClientSide(ICoreClientAPI capi)
        {
            if (capi is null) throw new ArgumentNullException(nameof(capi));
            // Keep this list in step with RegisterServerSide. A new packet type has to be added at
            // the same position in both lists.
            _clientChannel = capi.Network.RegisterChannel(ChannelName)
                .RegisterMessageType<RitualStatePacket>()
                .RegisterMessageType<RitualSelectionPacket>()
                .RegisterMessageType<GreenFlashPacket>()
                .RegisterMessageType<ClueStateSyncPacket>()
                .RegisterMessageType<ClueStateSyncRequest>()
                .RegisterMessageType<IdolStateSyncPacket>()
                .RegisterMessageType<IdolStateSyncRequest>()
                .RegisterMessageType<WardZoneTransitionPacket>()
                .RegisterMessageType<LeyLineZoneTransitionPacket>()
                .RegisterMessageType<ScrollReadNotifyPacket>()
                .RegisterMessageType<IdolAutoChiselRequestPacket>()
                .RegisterMessageType<IdolScrollRotateRequestPacket>()
                .RegisterMessageType<MultiblockSegmentPickPacket>()
                .RegisterMessageType<TemplateCommitmentOfferPacket>()
                .RegisterMessageType<TemplateCommitmentResponsePacket>()
                .RegisterMessageType<ResonanceSyncPacket>()
                .RegisterMessageType<ResonanceTotemEntry>()
                .RegisterMessageType<SpiritJourneySyncPacket>()
                .RegisterMessageType<SpiritJourneyEntry>()
                .RegisterMessageType<SpiritJourneySyncRequest>()
                .RegisterMessageType<TotemBuffStatePacket>()
                .RegisterMessageType<TotemBuffEntry>()
                .RegisterMessageType<SanctificationHudPacket>()
                .RegisterMessageType<OarRowingHudPacket>()
                .RegisterMessageType<WheelRudderHudPacket>()
                .RegisterMessageType<ConstellationRevealPacket>()
                .RegisterMessageType<CloudMeltPacket>()
                .RegisterMessageType<WitnessStateSyncPacket>()
                .RegisterMessageType<AstralPendingSyncPacket>()
                .RegisterMessageType<TotemMasterySyncPacket>()
                .RegisterMessageType<TotemMasteryEntry>()
                .RegisterMessageType<TotemMasterySyncRequest>()
                .RegisterMessageType<ShipMapHealPacket>()
                .RegisterMessageType<ShipyardSurveyRequestPacket>()
                .RegisterMessageType<ShipyardSurveyResponsePacket>()
                .RegisterMessageType<ClueSurveyRequestPacket>()
                .RegisterMessageType<ClueSurveyResponsePacket>()
                .RegisterMessageType<ConfigMenuAccessPacket>()
                .RegisterMessageType<OarPlacementProbeRequestPacket>()
                .RegisterMessageType<OarPlacementProbeReplyPacket>()
                .RegisterMessageType<OarPlacementDialPacket>()
                .RegisterMessageType<OarAutoRowPreferencePacket>()
                .SetMessageHandler<OarPlacementProbeReplyPacket>(OnClientReceivedOarPlacementProbe)
                .SetMessageHandler<ConfigMenuAccessPacket>(OnClientReceivedConfigMenuAccess)
                .SetMessageHandler<ShipMapHealPacket>(OnClientReceivedShipMapHeal)
                .SetMessageHandler<WheelRudderHudPacket>(OnClientReceivedWheelRudderHud)
                .SetMessageHandler<RitualStatePacket>(OnClientReceivedStatePacket)
                .SetMessageHandler<GreenFlashPacket>(OnClientReceivedGreenFlash)
                .SetMessageHandler<ClueStateSyncPacket>(OnClientReceivedClueSync)
                .SetMessageHandler<IdolStateSyncPacket>(OnClientReceivedIdolSync)
                .SetMessageHandler<WardZoneTransitionPacket>(OnClientReceivedWardTransition)
                .SetMessageHandler<LeyLineZoneTransitionPacket>(OnClientReceivedLeyLineTransition)
                .SetMessageHandler<TemplateCommitmentOfferPacket>(OnClientReceivedCommitmentOffer)
                .SetMessageHandler<ResonanceSyncPacket>(OnClientReceivedResonanceSync)
                .SetMessageHandler<SpiritJourneySyncPacket>(OnClientReceivedJourneySync)
                .SetMessageHandler<TotemBuffStatePacket>(OnClientReceivedTotemBuffState)
                .SetMessageHandler<SanctificationHudPacket>(OnClientReceivedSanctificationHud)
                .SetMessageHandler<OarRowingHudPacket>(OnClientReceivedOarRowingHud)
                .SetMessageHandler<ConstellationRevealPacket>(OnClientReceivedConstellationReveal)
                .SetMessageHandler<CloudMeltPacket>(OnClientReceivedCloudMelt)
                .SetMessageHandler<WitnessStateSyncPacket>(OnClientReceivedWitnessState)
                .SetMessageHandler<AstralPendingSyncPacket>(OnClientReceivedPendingAnswers)
                .SetMessageHandler<TotemMasterySyncPacket>(OnClientReceivedTotemMasterySync)
                .SetMessageHandler<ShipyardSurveyResponsePacket>(OnClientReceivedShipyardSurvey)
                .SetMessageHandler<ClueSurveyResponsePacket>(OnClientReceivedClueSurvey);
        }

        /// <summary>
        /// Broadcast authoritative state to every connected player.
        /// </summary>
        public void BroadcastState(RitualStatePacket packet)
        {
            // A null packet throws even when the channel is unregistered. Otherwise the packet
            // goes to all connected players, and each client caches it per HostId in
            // OnClientReceivedStatePacket.
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            _serverChannel?.BroadcastPacket(packet);
        }

        /// <summary>
        /// Send a state packet to exactly one player.
        /// </summary>
        public void SendStateTo(IServerPlayer player, RitualStatePacket packet)
        {
            // Both arguments are validated before the channel check, so a null throws even when
            // nothing could be sent.
            if (player is null) throw new ArgumentNullException(nameof(player));
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            _serverChannel?.SendPacket(packet, new IServerPlayer[] { player });
        }

        /// <summary>
        /// Send a selection request from client to server.
        /// </summary>
        public void SendSelection(RitualSelectionPacket packet)
        {
            // Unlike the Request methods, this does not check Connected. It only skips sending
            // when the channel is unregistered, and a null packet throws.
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            _clientChannel?.SendPacket(packet);
        }

        /// <summary>Send an idol auto-chisel preview request from client to server.</summary>
        public void SendAutoChiselRequest(IdolAutoChiselRequestPacket packet)
        {
            // Same pattern as SendSelection: a null check, then a send skipped while the channel
            // is unregistered. The server raises OnAutoChiselRequested for it.
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            _clientChannel?.SendPacket(packet);
        }

        /// <summary>Send an idol scroll rotation request from client to server.</summary>
        public void SendScrollRotateRequest(IdolScrollRotateRequestPacket packet)
        {
            // Reaches the server's OnScrollRotateRequested event. There is no Connected check
            // here, only the null-conditional send.
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            _clientChannel?.SendPacket(packet);
        }

        /// <summary>Send a multiblock segment inspection click from client to server.</summary>
        public void SendSegmentPickRequest(MultiblockSegmentPickPacket packet)
        {
            // Reaches the server's OnSegmentPickRequested event, with the same null handling as
            // the other client sends.
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            _clientChannel?.SendPacket(packet);
        }

        /// <summary>
        /// Fires when a GreenFlashPacket lands on this client.
        /// </summary>
        public event Action<GreenFlashPacket>? GreenFlashReceived;

        /// <summary>
        /// Broadcast a green flash to every connected player.
        /// </summary>
        public void BroadcastGreenFlash(GreenFlashPacket packet)
        {
            // Server-only broadcast. On each client it raises GreenFlashReceived through
            // OnClientReceivedGreenFlash.
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            _serverChannel?.BroadcastPacket(packet);
        }

        /// <summary>
        /// Client handler for RitualStatePacket. It caches the packet first and notifies
        /// subscribers second.
        /// </summary>
        private void OnClientReceivedStatePacket(RitualStatePacket packet)
        {
            if (packet is null) return;
            // The indexer adds or overwrites, so repeated packets for one host keep only the
            // newest. The cache is updated even when no one is subscribed.
            _latestByHost[packet.HostId] = packet;
            LastUpdatedHostId = packet.HostId;
            if (StateUpdated is null)
            {
                return;
            }
            // Per-subscriber dispatch, as in the other client handlers: a throwing subscriber is
            // skipped and the rest still run.
            foreach (Delegate subscriber in StateUpdated.GetInvocationList())
            {
                try
                {
                    ((Action<RitualStatePacket>)subscriber)(packet);
                }
                catch { }
            }
        }

        private void OnClientReceivedGreenFlash(GreenFlashPacket packet)
        {
            if (packet is null) return;
            if (GreenFlashReceived is null)
            {
                return;
            }
            // Same snapshot-and-catch loop; the flash packet is not stored anywhere.
            foreach (Delegate subscriber in GreenFlashReceived.GetInvocationList())
            {
                try
                {
                    ((Action<GreenFlashPacket>)subscriber)(packet);
                }
                catch { }
            }
        }

        // Clue sync. ClueSyncReceived fires on the client; OnClueSyncRequested
        // fires on the server when a client asks for its clue state.
        public event Action<ClueStateSyncPacket>? ClueSyncReceived;
        public event Action<IServerPlayer>? OnClueSyncRequested;

        /// <summary>
        /// Server reply to a clue sync request. A subscriber of OnClueSyncRequested can call this
        /// with the asking player.
        /// </summary>
        public void SendClueStateTo(IServerPlayer player, ClueStateSyncPacket packet)
        {
            if (player is null) throw new ArgumentNullException(nameof(player));
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            _serverChannel?.SendPacket(packet, new IServerPlayer[] { player });
        }

        /// <summary>
        /// Dropped, not queued, when the channel is missing or disconnected. A caller that wants
        /// the state has to call again once connected.
        /// </summary>
        public void RequestClueSync()
        {
            if (_clientChannel is null || !_clientChannel.Connected)
            {
                return;
            }
            _clientChannel.SendPacket(new ClueStateSyncRequest());
        }

        /// <summary>Client to server: the per-player oar auto-row preference.
        /// Fire-and-forget.</summary>
        public void SendOarAutoRowPreference(bool enabled)
        {
            if (_clientChannel is null || !_clientChannel.Connected)
            {
                return;
            }
            // Only the flag travels. The server handler applies it to the sender's entity through
            // OarAutoRow.SetFor.
            _clientChannel.SendPacket(new OarAutoRowPreferencePacket { Enabled = enabled });
        }

        private void OnClientReceivedClueSync(ClueStateSyncPacket packet)
        {
            if (packet is null) return;
            if (ClueSyncReceived is null)
            {
                return;
            }
            // A subscriber that throws does not stop the others from receiving the clue state.
            foreach (Delegate subscriber in ClueSyncReceived.GetInvocationList())
            {
                try
                {
                    ((Action<ClueStateSyncPacket>)subscriber)(packet);
                }
                catch { }
            }
        }

        // Idol sync. Separate packet from ClueStateSync since the idol state
        // is consumed by a different subscriber set.
        public event Action<IdolStateSyncPacket>? IdolSyncReceived;
        /// <summary>
        /// Raised by the server's IdolStateSyncRequest handler with only the asking player; the
        /// reply path is SendIdolStateTo.
        /// </summary>
        public event Action<IServerPlayer>? OnIdolSyncRequested;

        public void SendIdolStateTo(IServerPlayer player, IdolStateSyncPacket packet)
        {
            if (player is null) throw new ArgumentNullException(nameof(player));
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            _serverChannel?.SendPacket(packet, new IServerPlayer[] { player });
        }

        /// <summary>
        /// Client request with the same connected-only guard as RequestClueSync.
        /// </summary>
        public void RequestIdolSync()
        {
            if (_clientChannel is null || !_clientChannel.Connected)
            {
                return;
            }
            _clientChannel.SendPacket(new IdolStateSyncRequest());
        }

        private void OnClientReceivedIdolSync(IdolStateSyncPacket packet)
        {
            if (packet is null) return;
            if (IdolSyncReceived is null)
            {
                return;
            }
            foreach (Delegate subscriber in IdolSyncReceived.GetInvocationList())
            {
                try
                {
                    ((Action<IdolStateSyncPacket>)subscriber)(packet);
                }
                catch { }
            }
        }

        // Totem-crafting mastery sync: per-player state pushed to the client
        // on request.
        public event Action<TotemMasterySyncPacket>? TotemMasterySyncReceived;
        /// <summary>
        /// Raised by the server's TotemMasterySyncRequest handler with the asking player.
        /// </summary>
        public event Action<IServerPlayer>? OnTotemMasterySyncRequested;

        public void SendTotemMasteryTo(IServerPlayer player, TotemMasterySyncPacket packet)
        {
            if (player is null) throw new ArgumentNullException(nameof(player));
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            _serverChannel?.SendPacket(packet, new IServerPlayer[] { player });
        }

        /// <summary>
        /// Sends an empty request; the server knows which player asked from the channel itself.
        /// </summary>
        public void RequestTotemMasterySync()
        {
            if (_clientChannel is null || !_clientChannel.Connected)
            {
                return;
            }
            _clientChannel.SendPacket(new TotemMasterySyncRequest());
        }

        private void OnClientReceivedTotemMasterySync(TotemMasterySyncPacket packet)
        {
            if (packet is null) return;
            if (TotemMasterySyncReceived is null)
            {
                return;
            }
            foreach (Delegate subscriber in TotemMasterySyncReceived.GetInvocationList())
            {
                try
                {
                    ((Action<TotemMasterySyncPacket>)subscriber)(packet);
                }
                catch { }
            }
        }

        // Config menu access (server to client). The client mirrors the result
        // into RenteVoModSystem.WorldConfigAccessGranted.
        public void SendConfigMenuAccess(IServerPlayer player, ConfigMenuAccessPacket packet)
        {
            if (player is null) throw new ArgumentNullException(nameof(player));
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            _serverChannel?.SendPacket(packet, new IServerPlayer[] { player });
        }

        /// <summary>
        /// Unlike the other client handlers, this one raises no event. The flag is written straight
        /// into a static, so the most recent packet decides the value.
        /// </summary>
        private void OnClientReceivedConfigMenuAccess(ConfigMenuAccessPacket packet)
        {
            if (packet is null) return;
            RenteVoModSystem.WorldConfigAccessGranted = packet.WorldAccessGranted;
        }

        // Ward ambient: one-way server -> client transition cues at the
        // circle edge.
        public event Action<WardZoneTransitionPacket>? WardZoneTransitionReceived;

        /// <summary>
        /// Sends to a single player; nothing in this class broadcasts ward transitions.
        /// </summary>
        public void SendWardZoneTransition(IServerPlayer player, WardZoneTransitionPacket packet)
        {
            if (player is null) throw new ArgumentNullException(nameof(player));
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            _serverChannel?.SendPacket(packet, new IServerPlayer[] { player });
        }

        private void OnClientReceivedWardTransition(WardZoneTransitionPacket packet)
        {
            if (packet is null) return;
            if (WardZoneTransitionReceived is null)
            {
                return;
            }
            foreach (Delegate subscriber in WardZoneTransitionReceived.GetInvocationList())
            {
                try
                {
                    ((Action<WardZoneTransitionPacket>)subscriber)(packet);
                }
                catch { }
            }
        }

        // Ley line ambient: one-way server -> client transition cues.
        public event Action<LeyLineZoneTransitionPacket>? LeyLineZoneTransitionReceived;

        /// <summary>
        /// Same single-player pattern as SendWardZoneTransition, on its own packet type and event.
        /// </summary>
        public void SendLeyLineZoneTransition(IServerPlayer player, LeyLineZoneTransitionPacket packet)
        {
            if (player is null) throw new ArgumentNullException(nameof(player));
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            _serverChannel?.SendPacket(packet, new IServerPlayer[] { player });
        }

        private void OnClientReceivedLeyLineTransition(LeyLineZoneTransitionPacket packet)
        {
            if (packet is null) return;
            if (LeyLineZoneTransitionReceived is null)
            {
                return;
            }
            foreach (Delegate subscriber in LeyLineZoneTransitionReceived.GetInvocationList())
            {
                try
                {
                    ((Action<LeyLineZoneTransitionPacket>)subscriber)(packet);
                }
                catch { }
            }
        }

        /// <summary>Client to server: the scroll has been read.
        /// Fire-and-forget.</summary>
        public event Action<IServerPlayer, string>? OnScrollReadNotified;

        /// <summary>
        /// A null or empty clueId is dropped before the channel check, so the server only receives
        /// non-empty ids from this path.
        /// </summary>
        public void NotifyScrollRead(string clueId)
        {
            if (string.IsNullOrEmpty(clueId)) return;
            if (_clientChannel is null || !_clientChannel.Connected) return;
            _clientChannel.SendPacket(new ScrollReadNotifyPacket { ClueId = clueId });
        }

        // Template commitment offer wire. Server sends a
        // TemplateCommitmentOfferPacket to a player; the client answers with a
        // TemplateCommitmentResponsePacket.
        public event Action<IServerPlayer, TemplateCommitmentResponsePacket>? OnCommitmentResponseReceived;
        public event Action<TemplateCommitmentOfferPacket>? CommitmentOfferReceived;

        /// <summary>
        /// Server to one player. The answer comes back through SendCommitmentResponse on the client
        /// and OnCommitmentResponseReceived on the server.
        /// </summary>
        public void SendCommitmentOffer(IServerPlayer player, TemplateCommitmentOfferPacket packet)
        {
            if (player is null) throw new ArgumentNullException(nameof(player));
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            _serverChannel?.SendPacket(packet, new IServerPlayer[] { player });
        }

        /// <summary>
        /// Client sender for the commitment answer. It throws on a null packet and skips the send
        /// when the channel is unregistered, without a Connected check.
        /// </summary>
        public void SendCommitmentResponse(TemplateCommitmentResponsePacket packet)
        {
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            _clientChannel?.SendPacket(packet);
        }

        private void OnClientReceivedCommitmentOffer(TemplateCommitmentOfferPacket packet)
        {
            if (packet is null) return;
            if (CommitmentOfferReceived is null)
            {
                return;
            }
            foreach (Delegate subscriber in CommitmentOfferReceived.GetInvocationList())
            {
                try
                {
                    ((Action<TemplateCommitmentOfferPacket>)subscriber)(packet);
                }
                catch { }
            }
        }

        // Totem buff state: per-player HUD sync.
        public event Action<TotemBuffStatePacket>? TotemBuffStateReceived;

        /// <summary>
        /// Per-player HUD push. A null argument throws before the channel is consulted.
        /// </summary>
        public void SendTotemBuffState(IServerPlayer player, TotemBuffStatePacket packet)
        {
            if (player is null) throw new ArgumentNullException(nameof(player));
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            _serverChannel?.SendPacket(packet, new IServerPlayer[] { player });
        }

        private void OnClientReceivedTotemBuffState(TotemBuffStatePacket packet)
        {
            if (packet is null) return;
            if (TotemBuffStateReceived is null)
            {
                return;
            }
            foreach (Delegate subscriber in TotemBuffStateReceived.GetInvocationList())
            {
                try
                {
                    ((Action<TotemBuffStatePacket>)subscriber)(packet);
                }
                catch { }
            }
        }

        /// <summary>Sanctification HUD: per-player push. Server to client,
        /// single player only.</summary>
        public event Action<SanctificationHudPacket>? SanctificationHudReceived;

        /// <summary>
        /// Same single-player send as the other HUD pushes.
        /// </summary>
        public void SendSanctificationHud(IServerPlayer player, SanctificationHudPacket packet)
        {
            if (player is null) throw new ArgumentNullException(nameof(player));
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            _serverChannel?.SendPacket(packet, new IServerPlayer[] { player });
        }

        private void OnClientReceivedSanctificationHud(SanctificationHudPacket packet)
        {
            if (packet is null) return;
            if (SanctificationHudReceived is null)
            {
                return;
            }
            foreach (Delegate subscriber in SanctificationHudReceived.GetInvocationList())
            {
                try
                {
                    ((Action<SanctificationHudPacket>)subscriber)(packet);
                }
                catch { }
            }
        }

        /// <summary>Oar rowing feedback: the server keeps the authoritative
        /// state and tells the client, which just renders. Server to client,
        /// single player only.</summary>
        public event Action<OarRowingHudPacket>? OarRowingHudReceived;

        /// <summary>
        /// Single-player send. On the client, OnClientReceivedOarRowingHud hands the packet to
        /// OarRowingHudReceived subscribers.
        /// </summary>
        public void SendOarRowingHud(IServerPlayer player, OarRowingHudPacket packet)
        {
            if (player is null) throw new ArgumentNullException(nameof(player));
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            _serverChannel?.SendPacket(packet, new IServerPlayer[] { player });
        }

        private void OnClientReceivedOarRowingHud(OarRowingHudPacket packet)
        {
            if (packet is null) return;
            if (OarRowingHudReceived is null)
            {
                return;
            }
            foreach (Delegate subscriber in OarRowingHudReceived.GetInvocationList())
            {
                try
                {
                    ((Action<OarRowingHudPacket>)subscriber)(packet);
                }
                catch { }
            }
        }

        /// <summary>Wheel rudder HUD. Server to client, single player
        /// only.</summary>
        public event Action<WheelRudderHudPacket>? WheelRudderHudReceived;

        /// <summary>
        /// Single-player send for the rudder HUD packet.
        /// </summary>
        public void SendWheelRudderHud(IServerPlayer player, WheelRudderHudPacket packet)
        {
            if (player is null) throw new ArgumentNullException(nameof(player));
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            _serverChannel?.SendPacket(packet, new IServerPlayer[] { player });
        }

        private void OnClientReceivedWheelRudderHud(WheelRudderHudPacket packet)
        {
            if (packet is null) return;
            if (WheelRudderHudReceived is null)
            {
                return;
            }
            foreach (Delegate subscriber in WheelRudderHudReceived.GetInvocationList())
            {
                try
                {
                    ((Action<WheelRudderHudPacket>)subscriber)(packet);
                }
                catch { }
            }
        }

        /// <summary>Constellation discovery reveal. Server to client, single
        /// player only.</summary>
        public event Action<ConstellationRevealPacket>? ConstellationRevealReceived;

        public void SendConstellationReveal(IServerPlayer player, ConstellationRevealPacket packet)
        {
            if (player is null) throw new ArgumentNullException(nameof(player));
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            // On a real reveal (not hide, not calibration), stamp the
            // discovery in the witness store before the packet goes out.
            if (!packet.Hide && !string.IsNullOrEmpty(packet.Code) && packet.Code != "calibration" && packet.Code != "*")
            {
                // Example of the check above: Hide false with Code "abc" stamps a reveal; Code
                // "calibration", "*", null or empty skips it; Hide true skips it whatever the
                // Code. The calendar is reached through the player's entity and world, and if any
                // link is null the stamp is skipped while the packet is still sent.
                IGameCalendar? calendar = player.Entity?.World?.Calendar;
                if (calendar is not null)
                {
                    // The night id comes from AstralNights.NightIdOf applied to the calendar's
                    // total days. The store is read with a null-conditional call, so an absent
                    // store skips the stamp. If RegisterReveal throws, the exception leaves this
                    // method and the packet is not sent.
                    RenteVoModSystem.WitnessStore?.RegisterReveal(player, packet.Code, AstralNights.NightIdOf(calendar.TotalDays));
                }
            }
            // The send comes after the stamp, so the witness store already holds the reveal when
            // the packet leaves.
            _serverChannel?.SendPacket(packet, new IServerPlayer[] { player });
        }

        private void OnClientReceivedConstellationReveal(ConstellationRevealPacket packet)
        {
            if (packet is null) return;
            if (ConstellationRevealReceived is null)
            {
                return;
            }
            foreach (Delegate subscriber in ConstellationRevealReceived.GetInvocationList())
            {
                try
                {
                    ((Action<ConstellationRevealPacket>)subscriber)(packet);
                }
                catch { }
            }
        }

        /// <summary>Cloud melt broadcast to every connected client.
        /// Server to client only.</summary>
        public event Action<CloudMeltPacket>? CloudMeltReceived;

        /// <summary>
        /// Goes to every connected player; SendCloudMelt sends the same packet type to just one.
        /// </summary>
        public void BroadcastCloudMelt(CloudMeltPacket packet)
        {
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            _serverChannel?.BroadcastPacket(packet);
        }

        private void OnClientReceivedCloudMelt(CloudMeltPacket packet)
        {
            if (packet is null) return;
            if (CloudMeltReceived is null)
            {
                return;
            }
            // Both the broadcast and the per-player cloud melt arrive through this single handler,
            // so subscribers cannot tell which path a packet took.
            foreach (Delegate subscriber in CloudMeltReceived.GetInvocationList())
            {
                try
                {
                    ((Action<CloudMeltPacket>)subscriber)(packet);
                }
                catch { }
            }
        }

        /// <summary>Ship map heal complete: broadcast so every client re-reads
        /// its ship. Server to client only.</summary>
        public event Action<ShipMapHealPacket>? ShipMapHealReceived;

        /// <summary>
        /// Broadcast to all players; each client raises ShipMapHealReceived.
        /// </summary>
        public void BroadcastShipMapHeal(ShipMapHealPacket packet)
        {
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            _serverChannel?.BroadcastPacket(packet);
        }

        private void OnClientReceivedShipMapHeal(ShipMapHealPacket packet)
        {
            if (packet is null) return;
            if (ShipMapHealReceived is null)
            {
                return;
            }
            foreach (Delegate subscriber in ShipMapHealReceived.GetInvocationList())
            {
                try
                {
                    ((Action<ShipMapHealPacket>)subscriber)(packet);
                }
                catch { }
            }
        }

        // Witness journal: per-player state push, server to client.
        public event Action<WitnessStateSyncPacket>? WitnessStateReceived;

        /// <summary>
        /// Single-player push of the witness journal state.
        /// </summary>
        public void SendWitnessState(IServerPlayer player, WitnessStateSyncPacket packet)
        {
            if (player is null) throw new ArgumentNullException(nameof(player));
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            _serverChannel?.SendPacket(packet, new IServerPlayer[] { player });
        }

        private void OnClientReceivedWitnessState(WitnessStateSyncPacket packet)
        {
            if (packet is null) return;
            if (WitnessStateReceived is null)
            {
                return;
            }
            foreach (Delegate subscriber in WitnessStateReceived.GetInvocationList())
            {
                try
                {
                    ((Action<WitnessStateSyncPacket>)subscriber)(packet);
                }
                catch { }
            }
        }

        // Pending astral answers: per-player push, server to client.
        public event Action<AstralPendingSyncPacket>? PendingAnswersReceived;

        /// <summary>
        /// Single-player push. On the client it raises PendingAnswersReceived.
        /// </summary>
        public void SendPendingAnswers(IServerPlayer player, AstralPendingSyncPacket packet)
        {
            if (player is null) throw new ArgumentNullException(nameof(player));
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            _serverChannel?.SendPacket(packet, new IServerPlayer[] { player });
        }

        private void OnClientReceivedPendingAnswers(AstralPendingSyncPacket packet)
        {
            if (packet is null) return;
            if (PendingAnswersReceived is null)
            {
                return;
            }
            foreach (Delegate subscriber in PendingAnswersReceived.GetInvocationList())
            {
                try
                {
                    ((Action<AstralPendingSyncPacket>)subscriber)(packet);
                }
                catch { }
            }
        }

        /// <summary>Per-player cloud melt push, same packet as the
        /// broadcast.</summary>
        public void SendCloudMelt(IServerPlayer player, CloudMeltPacket packet)
        {
            // Same validation as the other single-player sends; the client handles it in
            // OnClientReceivedCloudMelt, exactly like the broadcast.
            if (player is null) throw new ArgumentNullException(nameof(player));
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            _serverChannel?.SendPacket(packet, new IServerPlayer[] { player });
        }

        // Resonance sync: per-player resonated-totem state. Server to client,
        // single player only.
        public event Action<ResonanceSyncPacket>? ResonanceSyncReceived;

        /// <summary>
        /// Single-player push; the client hands it to ResonanceSyncReceived subscribers.
        /// </summary>
        public void SendResonanceStateTo(IServerPlayer player, ResonanceSyncPacket packet)
        {
            if (player is null) throw new ArgumentNullException(nameof(player));
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            _serverChannel?.SendPacket(packet, new IServerPlayer[] { player });
        }

        private void OnClientReceivedResonanceSync(ResonanceSyncPacket packet)
        {
            if (packet is null) return;
            if (ResonanceSyncReceived is null)
            {
                return;
            }
            foreach (Delegate subscriber in ResonanceSyncReceived.GetInvocationList())
            {
                try
                {
                    ((Action<ResonanceSyncPacket>)subscriber)(packet);
                }
                catch { }
            }
        }

        // Spirit journey sync: server push for the per-player journey state,
        // same wire shape as the resonance sync above.
        public event Action<SpiritJourneySyncPacket>? JourneySyncReceived;
        /// <summary>
        /// Raised by the server's SpiritJourneySyncRequest handler with the asking player only.
        /// </summary>
        public event Action<IServerPlayer>? OnJourneySyncRequested;

        public void SendJourneyStateTo(IServerPlayer player, SpiritJourneySyncPacket packet)
        {
            if (player is null) throw new ArgumentNullException(nameof(player));
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            _serverChannel?.SendPacket(packet, new IServerPlayer[] { player });
        }

        /// <summary>
        /// Connected-only request, dropped when the channel is unavailable.
        /// </summary>
        public void RequestJourneySync()
        {
            if (_clientChannel is null || !_clientChannel.Connected)
            {
                return;
            }
            _clientChannel.SendPacket(new SpiritJourneySyncRequest());
        }

        private void OnClientReceivedJourneySync(SpiritJourneySyncPacket packet)
        {
            if (packet is null) return;
            if (JourneySyncReceived is null)
            {
                return;
            }
            foreach (Delegate subscriber in JourneySyncReceived.GetInvocationList())
            {
                try
                {
                    ((Action<SpiritJourneySyncPacket>)subscriber)(packet);
                }
                catch { }
            }
        }

        // Oar placer probe: the client asks for a placement probe, the server
        // evaluates it and ships the verdict back to that player.
        public event Action<OarPlacementProbeReplyPacket>? OarPlacementProbeReceived;
        public event Action<IServerPlayer, OarPlacementProbeRequestPacket>? OnOarPlacementProbeRequested;
        public event Action<IServerPlayer, OarPlacementDialPacket>? OnOarPlacementDialRequested;

        /// <summary>
        /// Returns quietly on a null packet instead of throwing, unlike SendSelection, and also
        /// requires a connected channel.
        /// </summary>
        public void RequestOarPlacementProbe(OarPlacementProbeRequestPacket packet)
        {
            if (packet is null) return;
            if (_clientChannel is null || !_clientChannel.Connected) return;
            _clientChannel.SendPacket(packet);
        }

        /// <summary>
        /// Same quiet null and connection guards as RequestOarPlacementProbe. The server raises
        /// OnOarPlacementDialRequested for it.
        /// </summary>
        public void SendOarPlacementDial(OarPlacementDialPacket packet)
        {
            if (packet is null) return;
            if (_clientChannel is null || !_clientChannel.Connected) return;
            _clientChannel.SendPacket(packet);
        }

        /// <summary>
        /// Server reply to the probing player. A null argument throws even before the channel
        /// check.
        /// </summary>
        public void SendOarPlacementProbeTo(IServerPlayer player, OarPlacementProbeReplyPacket packet)
        {
            if (player is null) throw new ArgumentNullException(nameof(player));
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            _serverChannel?.SendPacket(packet, new IServerPlayer[] { player });
        }

        /// <summary>
        /// Client handler for the probe verdict. It uses the same per-subscriber catch as the other
        /// handlers, written compactly.
        /// </summary>
        private void OnClientReceivedOarPlacementProbe(OarPlacementProbeReplyPacket packet)
        {
            if (packet is null) return;
            if (OarPlacementProbeReceived is null) return;
            foreach (Delegate subscriber in OarPlacementProbeReceived.GetInvocationList())
            {
                try { ((Action<OarPlacementProbeReplyPacket>)subscriber)(packet); }
                catch { }
            }
        }

        // Shipyard survey: client to server request, report packet back to
        // the requesting player.
        public event Action<ShipyardSurveyResponsePacket>? ShipyardSurveyReceived;
        public event Action<IServerPlayer>? OnShipyardSurveyRequested;

        /// <summary>
        /// Sends an empty request only when connected; the server identifies the player from the
        /// channel.
        /// </summary>
        public void RequestShipyardSurvey()
        {
            if (_clientChannel is null || !_clientChannel.Connected) return;
            _clientChannel.SendPacket(new ShipyardSurveyRequestPacket());
        }

        /// <summary>
        /// Report sent back to one player, usually in answer to OnShipyardSurveyRequested.
        /// </summary>
        public void SendShipyardSurveyTo(IServerPlayer player, ShipyardSurveyResponsePacket packet)
        {
            if (player is null) throw new ArgumentNullException(nameof(player));
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            _serverChannel?.SendPacket(packet, new IServerPlayer[] { player });
        }

        /// <summary>
        /// A throwing subscriber is skipped without stopping the others from receiving the report.
        /// </summary>
        private void OnClientReceivedShipyardSurvey(ShipyardSurveyResponsePacket packet)
        {
            if (packet is null) return;
            if (ShipyardSurveyReceived is null) return;
            foreach (Delegate subscriber in ShipyardSurveyReceived.GetInvocationList())
            {
                try { ((Action<ShipyardSurveyResponsePacket>)subscriber)(packet); }
                catch { }
            }
        }
    }
}
