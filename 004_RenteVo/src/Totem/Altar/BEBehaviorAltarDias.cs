using System;
using System.Collections.Generic;
using System.Text;
using RenteVo.Systems;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using RenteVo.Config;
using RenteVo.Idol;
using RenteVo.Totem;

// BEBehaviorAltarDias — block-entity behavior for the dias block when used as a
// totem altar floor (templateId: "altar-dias-central").
//
// The behavior observes its zone for sand fill and vertex dias presence,
// advancing the readiness tier and persisting it via MarkDirty().

namespace RenteVo.Totem.Altar
{
    /// <summary>
    /// Block-entity behavior for the central dias block operating as a totem altar floor.
    /// Tracks sand-fill progress and five-vertex completion as two-tier readiness.
    /// </summary>
    public class BEBehaviorAltarDias : BlockEntityBehavior
    {
        private TotemConsecrationHost? _activeHost;
        private TotemRechargeHost? _activeRechargeHost;
        public const string BehaviorName = "AltarDias";

        private const string KEY_READINESS_TIER = "raAltarDiasReadinessTier";
        private const string KEY_FILLED_COUNT = "raAltarDiasFilledCount";
        private const string KEY_VERTEX_DIAS_COUNT = "raAltarDiasVertexDiasCount";
        private const string KEY_HAS_VERTICES = "raAltarDiasHasVertexPositions";
        private const string KEY_ALTAR_PHASE = "raAltarDiasAltarPhase";
        private const string KEY_VERTEX_PREFIX = "raAltarDiasVertex";
        private const string KEY_GEM_PREFIX = "raAltarDiasGem";

        public BEBehaviorAltarDias(BlockEntity blockEntity) : base(blockEntity)
        {
        }

        /// <summary>True if a consecration or recharge ritual is active on this altar.</summary>
        public bool HasActiveRitual => _activeHost != null || _activeRechargeHost != null;

        /// <summary>
        /// Called when a vertex gem is charged. Forwards the charge to the active
        /// TotemConsecrationHost, or starts a new one when all gates pass.
        /// </summary>
        public void OnVertexCharged(int vertexIndex, Vintagestory.API.Server.IServerPlayer player)
        {
            // Rituals run only on the server; client calls return without doing anything.
            if (Api?.Side != Vintagestory.API.Common.EnumAppSide.Server) return;

            var sapi = (ICoreServerAPI)Api;
            sapi.Logger.Event("[RA-DEBUG] BEBehaviorAltarDias.OnVertexCharged: vertex={0}, player={1}, diasPos={2}, hasActiveHost={3}, readinessTier={4}",
                vertexIndex, player.PlayerName, Pos, _activeHost != null, _readinessTier);

            // Already have an active host — just forward this vertex charge.
            if (_activeHost != null)
            {
                sapi.Logger.Event("[RA-DEBUG]   Path A: forwarding vertex {0} charge to existing host", vertexIndex);
                _activeHost.OnVertexCharged(vertexIndex, player);
                return;
            }

            sapi.Logger.Event("[RA-DEBUG]   Path B: no active host, attempting to start new ritual");

            // Readiness must reach NoviceReady first, which needs the floor transformed and all
            // five vertex dias placed.
            if (_readinessTier < ReadinessTier.NoviceReady)
            {
                sapi.Logger.Event("[RA-DEBUG]   REJECTED: readinessTier {0} < NoviceReady", _readinessTier);
                return;
            }

            // Verify all five gems are seated on the vertices.
            if (!AllGemsPlaced(sapi))
            {
                sapi.Logger.Event("[RA-DEBUG]   REJECTED: not all 5 gems placed");
                SendPlayerMessage(player, "All five vertex gems must be placed before the consecration can begin.");
                return;
            }

            // Look up the totem block adjacent to the dias center (find totem type).
            string? totemTypeId = FindTotemTypeNearCenter(sapi);
            if (totemTypeId == null)
            {
                sapi.Logger.Event("[RA-DEBUG]   REJECTED: no totem found near center");
                SendPlayerMessage(player, "Place a battle totem adjacent to the central dias before beginning the consecration.");
                return;
            }

            // Spawn ritual host. Begin staging.
            sapi.Logger.Event("[RA-DEBUG]   All gates passed. totemType={0}. Creating host...", totemTypeId);

            // The host is disposed on every path where Begin fails or throws, so only a host that
            // started is kept and registered.
            var newHost = new TotemConsecrationHost(sapi, this, player.PlayerUID, totemTypeId);
            bool began;
            try
            {
                began = newHost.Begin();
                sapi.Logger.Event("[RA-DEBUG]   host.Begin() returned {0}", began);
            }
            catch (Exception ex)
            {
                newHost.Dispose();
                sapi.Logger.Error("[RenteVo] TotemConsecrationHost.Begin() threw: {0}", ex.Message);
                return;
            }

            if (!began)
            {
                sapi.Logger.Event("[RA-DEBUG]   host.Begin() returned false, disposing host");
                newHost.Dispose();
                return;
            }

            _activeHost = newHost;
            // The host is registered for ticking only after Begin succeeds, so a failed start
            // leaves nothing registered.
            RenteVoModSystem.ActionHosts?.Add(newHost);
            sapi.Logger.Event("[RA-DEBUG]   Host created and started successfully. Ritual is LIVE.");
            sapi.Logger.Event("[RenteVo] Totem consecration started at {0} (type={1}, player={2}, trigger vertex={3}).",
                Pos, totemTypeId, player.PlayerName, vertexIndex);

            // Deliver the triggering vertex charge to the freshly-started host so the
            // first ring + balance evaluation accounts for the player's initial gem insert.
            _activeHost.OnVertexCharged(vertexIndex, player);
        }

        /// <summary>Called by TotemConsecrationHost on giveup or abort to return the
        /// block entity to idle ready-to-try state.</summary>
        public void ClearActiveHost()
        {
            // Both host fields are cleared together, so either kind of host finishing frees the
            // altar for a new ritual.
            _activeHost = null;
            _activeRechargeHost = null;
        }

        /// <summary>
        /// Called when a player deposits phosphorite on an intersection.
        /// Forwards the deposit to the active host, if any.
        /// </summary>
        public void OnPhosphoriteDeposited(BlockPos intersectionPos, IServerPlayer player)
        {
            (Api as ICoreServerAPI)?.Logger.Event(
                "[RA-DEBUG] BEBehaviorAltarDias.OnPhosphoriteDeposited: pos={0}, player={1}, hasActiveHost={2}, isAwaitingDeposit={3}",
                intersectionPos, player.PlayerName, _activeHost != null, _activeHost?.IsAwaitingDeposit ?? false);
            _activeHost?.OnPhosphoriteDeposited(intersectionPos, player);
        }

        /// <summary>True if an active host is awaiting phosphorite deposit.</summary>
        public bool IsAwaitingPhosphoriteDeposit =>
            _activeHost != null && _activeHost.IsAwaitingDeposit;

        private bool AllGemsPlaced(ICoreServerAPI sapi)
        {
            // Exactly five positions are needed; a shorter or null array is treated as not all
            // gems placed.
            if (_vertexPositions == null || _vertexPositions.Length != 5) return false;
            for (int i = 0; i < 5; i++)
            {
                if (_vertexPositions[i] == null) return false;
                // Vertex dias stand level with the central dias, at the stored X and Z.
                var be = sapi.World.BlockAccessor.GetBlockEntity(new BlockPos(_vertexPositions[i].X, Pos.Y, _vertexPositions[i].Z)) as BETotemDiasVertex;
                if (be == null || !be.GemIdentity.HasValue) return false;
            }
            return true;
        }

        /// <summary>
        /// Scan a 3×3×3 cube centered on the dias block for a totem block and
        /// return its TotemTypeId.  Returns null when no totem is adjacent.
        /// </summary>
        private string? FindTotemTypeNearCenter(ICoreServerAPI sapi)
        {
            // All 27 cells of the 3×3×3 cube are checked, including the dias block itself, and the
            // first totem found in loop order is used.
            for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
            for (int dz = -1; dz <= 1; dz++)
            {
                var checkPos = Pos.AddCopy(dx, dy, dz);
                var be = sapi.World.BlockAccessor.GetBlockEntity(checkPos);
                if (be == null) continue;
                var totemBe = be.GetBehavior<BEBehaviorTotem>();
                if (totemBe != null && totemBe.IsTotem) return totemBe.TotemTypeId;
            }
            return null;
        }

        /// <summary>Operator/test-only force-start. Bypasses vertex/gem/totem readiness gates
        /// but respects the one-active-host rule. tierOverride targets only the Novice path.</summary>
        public bool ForceStartConsecration(ICoreServerAPI sapi, IServerPlayer player,
            MasteryTier tierOverride)
        {
            // Only the consecration host is checked here, so a consecration can be forced while a
            // recharge host is active; ForceStartRecharge checks both.
            if (_activeHost != null) return false;

            var host = new TotemConsecrationHost(sapi, this, player.PlayerUID, "totemplaceholder");
            bool began;
            try { began = host.Begin(tierOverride); }
            catch (Exception ex)
            {
                host.Dispose();
                sapi.Logger.Error("[RenteVo] ForceStartConsecration threw: {0}", ex.Message);
                return false;
            }
            if (!began) { host.Dispose(); return false; }

            _activeHost = host;
            RenteVoModSystem.ActionHosts?.Add(host);
            sapi.Logger.Event("[RenteVo] Test consecration started at {0} (tierOverride={1}, player={2}).",
                Pos, tierOverride, player.PlayerName);
            return true;
        }

        /// <summary>
        /// Operator/test-only: force-start a recharge ritual. Bypasses floor readiness gates
        /// but respects the one-active-host rule. No-op if an active host or recharge host exists.
        /// </summary>
        public bool ForceStartRecharge(ICoreServerAPI sapi, IServerPlayer player,
            MasteryTier tierOverride)
        {
            if (_activeHost != null || _activeRechargeHost != null) return false;

            var host = new TotemRechargeHost(sapi, this, player.PlayerUID, "totemplaceholder");
            bool began;
            try { began = host.Begin(tierOverride); }
            catch (Exception ex)
            {
                host.Dispose();
                sapi.Logger.Error("[RenteVo] ForceStartRecharge threw: {0}", ex.Message);
                return false;
            }
            if (!began) { host.Dispose(); return false; }

            _activeRechargeHost = host;
            RenteVoModSystem.ActionHosts?.Add(host);
            sapi.Logger.Event("[RenteVo] Test recharge started at {0} (tierOverride={1}, player={2}).",
                Pos, tierOverride, player.PlayerName);
            return true;
        }

        private void SendPlayerMessage(Vintagestory.API.Server.IServerPlayer player, string message)
        {
            player.SendMessage(GlobalConstants.GeneralChatGroup, message, EnumChatType.Notification);
        }

        // ── Altar configuration phase ──────────────────────────────────────────────────

        /// <summary>Current altar configuration phase.</summary>
        public AltarPhase Phase => _altarPhase;

        /// <summary>
        /// Transition to a new altar phase. Logs the transition. No-op if newPhase equals current.
        /// </summary>
        public void SetPhase(AltarPhase newPhase, string reason)
        {
            // Setting the same phase again does nothing, so repeated calls do not mark the block
            // dirty or log.
            if (_altarPhase == newPhase) return;
            var old = _altarPhase;
            _altarPhase = newPhase;
            // MarkDirty(true) also redraws the block so clients see the phase change.
            Blockentity.MarkDirty(true);
            ((Api as ICoreServerAPI)?.Logger)?.Event(
                "[RenteVo] AltarPhase {0} -> {1} at {2}. Reason: {3}",
                old, newPhase, Pos, reason);
        }

        // ── Zone watching state ──────────────────────────────────────────────────────────

        // Sand-fill tracking (server only).
        private AltarZoneWatcher? _zoneWatcher;
        private long _sweepTickId;
        private bool _eventsSubscribed;

        // Cached attribute values (synced or restored).
        private ReadinessTier _readinessTier;

        // Altar configuration lifecycle (Dormant → Primed → AwaitingGems → AwaitingSit → RitualActive).
        private AltarPhase _altarPhase = AltarPhase.Dormant;

        /// <summary>
        /// Pentagram vertex positions 1-5. Set when the floor completes or via SetVertexPositions.
        /// Persisted in tree attributes as five coordinates. Null until set.
        /// </summary>
        private BlockPos[]? _vertexPositions;
        // Vertex dias tracking: count of placed vertex dias blocks (0..5).
        private int _vertexDiasCount;

        // Pentagram geometry, computed when the floor completes.
        private PentagramGeometry? _geometry;

        public override void Initialize(ICoreAPI api, JsonObject properties)
        {
            base.Initialize(api, properties);
            if (api.Side != EnumAppSide.Server) return;

            var sapi = (ICoreServerAPI)api;

            // Tier 0 → Tier 1: check ley-line at first load.
            if (_readinessTier == ReadinessTier.Unseeded)
            {
                if (CheckLeyLineActive(sapi))
                {
                    _readinessTier = ReadinessTier.Watching;
                    Blockentity.MarkDirty(true);
                }
                else
                {
                    // No ley line yet — stop, no tick needed.
                    return;
                }
            }

            if (_readinessTier == ReadinessTier.Watching)
                StartZoneWatching(sapi);

            // Rebuild the pentagram geometry from the seed and centre for a transformed floor.
            if (_readinessTier >= ReadinessTier.Transformed && _geometry == null)
            {
                var floorCenter = Pos.Copy();
                floorCenter.Y -= 1;
                _geometry = PentagramGeometryComputer.Compute(
                    sapi.World.Seed, floorCenter, pentagramRadius: 7);
            }

            // A FirstReveal whose return callback was lost on unload goes back to Dormant.
            if (_readinessTier >= ReadinessTier.NoviceReady && _altarPhase == AltarPhase.FirstReveal)
                SetPhase(AltarPhase.Dormant, "reloaded during FirstReveal");

            // Restore the lifecycle tick for a NoviceReady altar in Dormant or a post-priming phase.
            if (_readinessTier >= ReadinessTier.NoviceReady
                && (_altarPhase == AltarPhase.Dormant
                    || (_altarPhase >= AltarPhase.Primed && _altarPhase <= AltarPhase.RitualActive)))
                StartLifecycleTick();
        }

        private void StartZoneWatching(ICoreServerAPI sapi)
        {
            _zoneWatcher = new AltarZoneWatcher(
                diasPos:
                    Pos,
                isValidSand: IsValidSandBlock,
                isLeyLineActive: () => CheckLeyLineActive(sapi),
                onFloorComplete: OnFloorComplete,
                isPlayerNearby: () => IsAnyPlayerInZone(sapi),
                areVerticesPresent: () => AreAllVertexDiasPresent(sapi));

            // The sweep comes before the event subscription so blocks placed while the altar was
            // unloaded are counted; events only report changes made after this point.
            _zoneWatcher.FullSweep();

            // Subscribe to block change events.
            sapi.Event.DidPlaceBlock += OnDidPlaceBlock;
            sapi.Event.DidBreakBlock += OnDidBreakBlock;
            _eventsSubscribed = true;

            // Periodic sweep: 30-second game tick.
            _sweepTickId = Blockentity.RegisterGameTickListener(OnSweepTick, 30000);
        }

        /// <summary>
        /// Testing affordance: activates zone watching without ley-line verification.
        /// Idempotent: if already watching, re-sweeps the zone to pick up any programmatically-placed
        /// sand blocks that DidPlaceBlock didn't fire for.
        /// </summary>
        public void ForceActivateWatching(ICoreServerAPI sapi)
        {
            // Altars already past Watching are left alone so a forced activation cannot move the
            // tier back.
            if (_readinessTier > ReadinessTier.Watching) return;
            if (_readinessTier == ReadinessTier.Watching && _zoneWatcher != null)
            {
                // Already watching — re-sweep to pick up blocks placed programmatically.
                _zoneWatcher.FullSweep();
                sapi.Logger.Event(
                    "[RenteVo] BEBehaviorAltarDias: ForceActivateWatching at {0}. " +
                    "Watcher already active — re-swept to pick up programmatic block placements ({1}/{2} filled).",
                    Pos, _zoneWatcher.FilledCount, 225);
                return;
            }

            _readinessTier = ReadinessTier.Watching;
            Blockentity.MarkDirty(true);

            // Recreate zone watcher without the ley-line requirement.
            _zoneWatcher = new AltarZoneWatcher(
                diasPos: Pos,
                isValidSand: IsValidSandBlock,
                isLeyLineActive: () => true, // Testing bypass: always "active"
                onFloorComplete: OnFloorComplete,
                isPlayerNearby: () => IsAnyPlayerInZone(sapi), // Check players within zone
                areVerticesPresent: () => AreAllVertexDiasPresent(sapi));

            // Full sweep immediately to catch any blocks placed before activation.
            _zoneWatcher.FullSweep();

            // Subscribe to block change events.
            sapi.Event.DidPlaceBlock += OnDidPlaceBlock;
            sapi.Event.DidBreakBlock += OnDidBreakBlock;
            _eventsSubscribed = true;

            // Periodic sweep: 30-second game tick.
            _sweepTickId = Blockentity.RegisterGameTickListener(OnSweepTick, 30000);

            sapi.Logger.Event(
                "[RenteVo] BEBehaviorAltarDias: ForceActivateWatching at {0}. " +
                "Ley line bypass enabled for testing ({1}/{2} filled).",
                Pos, _zoneWatcher.FilledCount, 225);
        }

        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            UnsubscribeEvents();
        }

        public override void OnBlockUnloaded()
        {
            base.OnBlockUnloaded();
            UnsubscribeEvents();
        }

        private void UnsubscribeEvents()
        {
            // The subscribed flag keeps repeated unload, remove or floor-complete calls from
            // detaching handlers twice, and it returns early on the client, which never
            // subscribed.
            if (!_eventsSubscribed || Api?.Side != EnumAppSide.Server) return;
            var sapi = (ICoreServerAPI)Api;
            sapi.Event.DidPlaceBlock -= OnDidPlaceBlock;
            sapi.Event.DidBreakBlock -= OnDidBreakBlock;
            _eventsSubscribed = false;

            if (_sweepTickId != 0)
            {
                Blockentity.UnregisterGameTickListener(_sweepTickId);
                _sweepTickId = 0;
            }

            // The lifecycle tick is stopped here too, so unloading or removing the block leaves no
            // tick running; after this the tick only comes back through Initialize or the
            // FirstReveal callback.
            StopLifecycleTick();
        }

        // ── Event handlers ────────────────────────────────────────────────────────

        private void OnDidPlaceBlock(IServerPlayer byPlayer, int oldBlockId,
            BlockSelection blockSel, ItemStack? withItemStack)
        {
            // The handlers are world-wide, so every block placed or broken anywhere on the server
            // reaches this check; the watcher decides whether the position is inside its zone.
            if (_zoneWatcher == null || _readinessTier != ReadinessTier.Watching) return;
            _zoneWatcher.OnBlockChanged(blockSel.Position);
        }

        private void OnDidBreakBlock(IServerPlayer byPlayer, int oldBlockId, BlockSelection blockSel)
        {
            if (_zoneWatcher == null || _readinessTier != ReadinessTier.Watching) return;
            _zoneWatcher.OnBlockChanged(blockSel.Position);
        }

        private void OnSweepTick(float dt)
        {
            if (_zoneWatcher == null || _readinessTier != ReadinessTier.Watching) return;
            _zoneWatcher.TrySweepIfPlayerNearby();
        }

        // ── Tier transition: Watching → Transformed ───────────────────────────────

        private void OnFloorComplete()
        {
            // A floor-complete callback that arrives after the tier has already moved on is
            // ignored, so the geometry and animation are not started twice.
            if (_readinessTier != ReadinessTier.Watching) return;

            var sapi = (ICoreServerAPI)Api;

            // Compute pentagram geometry from the altar center (one block below dias Y).
            var floorCenter = Pos.Copy();
            floorCenter.Y -= 1;
            _geometry = PentagramGeometryComputer.Compute(
                ((ICoreServerAPI)Api).World.Seed,
                floorCenter,
                pentagramRadius: 7);
            _vertexPositions = _geometry.Vertices;
            _totalPhosphoriteSlots = _geometry.PhosphoritePositions.Length;

            // Unsubscribe from events — zone work is done.
            UnsubscribeEvents();

            // Begin cinematic transformation.
            AltarTransformAnimation.Start(sapi, _geometry, Pos, transformed =>
            {
                ModLog.Debug(sapi.Logger, $"Pentagram transformation complete: {transformed} blocks transformed, " +
                    $"5 vertex positions computed.");
                // The tier only becomes Transformed once the animation callback runs, so until
                // then vertex placements cannot advance it to NoviceReady.
                _readinessTier = ReadinessTier.Transformed;
                Blockentity.MarkDirty(true);

                sapi.Logger.Event(
                    "[RenteVo] Totem altar floor complete at {0}. " +
                    "Pentagram transformation triggered. ReadinessTier -> Transformed.",
                    Pos);

                // Vertex dias may already be in place — check if we're already complete.
                CheckVertexCompletion();
            });
        }

        /// <summary>Returns true iff all five vertex positions hold a vertex dias block.</summary>
        private bool AreAllVertexDiasPresent(ICoreServerAPI sapi)
        {
            if (_vertexPositions == null || _vertexPositions.Length < 5) return false;
            var ba = sapi.World.BlockAccessor;
            for (int i = 0; i < 5; i++)
            {
                // The check uses the vertex's X and Z at the dias's own Y, not the stored vertex
                // Y, so vertex dias blocks are expected level with the central dias.
                var checkPos = new BlockPos(_vertexPositions[i].X, Pos.Y, _vertexPositions[i].Z);
                var block = ba.GetBlock(checkPos);
                if (block?.Code == null) return false;
                if (!(block.Code.Domain == "rentevo" && block.Code.Path == "totemdiasvertex"))
                {
                    sapi.Logger.Debug(
                        "[RenteVo] Vertex {0} at ({1},{2},{3}): " +
                        "found {4} instead of totemdiasvertex.",
                        i, checkPos.X, checkPos.Y, checkPos.Z, block.Code);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true iff the block at pos is sand — used as the isValidBlockAt
        /// predicate for AltarZoneWatcher. Checks the block code prefix.
        /// </summary>
        private bool IsValidSandBlock(BlockPos pos)
        {
            var block = Api.World.BlockAccessor.GetBlock(pos);
            if (block == null) return false;
            string code = block.Code?.Path ?? "";
            // Any block whose code path starts with "sand-" counts, whatever its variant; blocks
            // with no code give an empty path and fail.
            return code.StartsWith("sand-");
        }

        private bool CheckLeyLineActive(ICoreServerAPI sapi) =>
            LeyLineSystem.IsLeyLineSite(
                sapi.World.Seed,
                Pos.X, Pos.Z,
                RenteVoModSystem.Config.LeyLineMinIntensity,
                RenteVoModSystem.Config.LeyLineTileSize,
                RenteVoModSystem.Config.LeyLineCoreRadius,
                RenteVoModSystem.Config.LeyLineFalloffRadius,
                RenteVoModSystem.Config.LeyLineJitter);

        /// <summary>
        /// Returns true if any online player has their position within the 15×15 zone
        /// (with a 2-block forgiveness margin to allow players standing at the rim).
        /// </summary>
        private bool IsAnyPlayerInZone(ICoreServerAPI sapi)
        {
            if (_zoneWatcher == null) return false;
            var zMin = _zoneWatcher.MinCorner;
            var zMax = _zoneWatcher.MaxCorner;

            foreach (var player in sapi.World.AllOnlinePlayers)
            {
                if (player.Entity == null) continue;
                var ep = player.Entity.Pos;
                // 2-block forgiveness at the rim to account for players standing at edges.
                if (ep.X >= zMin.X - 2 && ep.X <= zMax.X + 2
                    && ep.Z >= zMin.Z - 2 && ep.Z <= zMax.Z + 2)
                    return true;
            }
            return false;
        }

        // ── Public accessors (for debug trigger and HUD) ──────────────────────────

        public ReadinessTier GetReadinessTier() => _readinessTier;
        public int FilledCount => _zoneWatcher?.FilledCount ?? 0;

        public BlockPos[]? GetVertexPositions() => _vertexPositions;

        public BlockPos? GetZoneMin() => _zoneWatcher?.MinCorner;

        public BlockPos? GetZoneMax() => _zoneWatcher?.MaxCorner;

        /// <summary>Sets the five vertex positions. Ignored unless exactly five are given.</summary>
        public void SetVertexPositions(BlockPos[] positions)
        {
            if (positions == null || positions.Length != 5) return;
            _vertexPositions = positions;
            Blockentity.MarkDirty(true);
        }

        /// <summary>Marks the floor complete with the given geometry, moving the tier to Transformed.</summary>
        public void ForceCompleteFloor(PentagramGeometry geometry)
        {
            // This bypasses the zone watcher and animation but does not unsubscribe events; with
            // the tier past Watching the handlers ignore further block changes.
            _geometry = geometry;
            _vertexPositions = geometry.Vertices;
            _totalPhosphoriteSlots = geometry.PhosphoritePositions.Length;
            _readinessTier = ReadinessTier.Transformed;
            Blockentity.MarkDirty(true);

            if (Api?.Side == EnumAppSide.Server)
                ((ICoreServerAPI)Api).Logger.Event(
                    "[RenteVo] ForceCompleteFloor at {0}: tier -> Transformed, {1} phosphorite slots.",
                    Pos, _totalPhosphoriteSlots);
        }

        public BlockPos[]? GetInnerVertexPositions() => _geometry?.InnerVertices;

        // ── Vertex / Tier 3 ──────────────────────────────────────────────────────

        private readonly Dictionary<int, string> _placedGemTypes = new();
        private string _sittingPlayerUid = "";

        /// <summary>Count of placed vertex dias (0..5).</summary>
        public int VertexDiasCount => _vertexDiasCount;

        /// <summary>Called by BlockTotemDiasVertex when a vertex dias is placed at a valid position.</summary>
        public void OnVertexDiasPlaced(int vertexIndex)
        {
            // The count is clamped instead of tracking which indices are present, so placing the
            // same vertex twice still adds one, up to 5.
            _vertexDiasCount = System.Math.Min(5, _vertexDiasCount + 1);
            CheckVertexCompletion();
            Blockentity.MarkDirty(true);
        }

        /// <summary>Called by BlockTotemDiasVertex when a vertex dias is removed (gem extraction, block break).</summary>
        public void OnVertexDiasRemoved(int vertexIndex)
        {
            _vertexDiasCount = System.Math.Max(0, _vertexDiasCount - 1);
            // Removing a vertex dias also forgets its gem, but the readiness tier does not drop
            // back when the count falls under 5.
            _placedGemTypes.Remove(vertexIndex);
            Blockentity.MarkDirty(true);
        }

        /// <summary>Called by BlockDiasVertexGemInsert when a gem is seated in a vertex dias.</summary>
        public void OnGemPlaced(int vertexIndex, string gemType)
        {
            _placedGemTypes[vertexIndex] = gemType;
            // The lifecycle step runs before MarkDirty so any phase change it makes is saved along
            // with the gem.
            OnGemPlacedLifecycle();
            Blockentity.MarkDirty(true);
        }

        /// <summary>Called by BlockDiasVertexGemInsert when a gem is extracted from a vertex dias.</summary>
        public void OnGemRemoved(int vertexIndex)
        {
            _placedGemTypes.Remove(vertexIndex);
            Blockentity.MarkDirty(true);
        }

        /// <summary>Returns gem-type map of placed vertex gems (server-side only).</summary>
        public Dictionary<int, string> GetPlacedGemTypes() => _placedGemTypes;

        /// <summary>Evaluate vertex completion and advance tier if all five are placed.</summary>
        private void CheckVertexCompletion()
        {
            if (_readinessTier != ReadinessTier.Transformed) return;
            if (_vertexDiasCount < 5) return;

            // This change is persisted by the MarkDirty in OnVertexDiasPlaced or in the
            // floor-complete callback, since this method does not mark dirty itself.
            _readinessTier = ReadinessTier.NoviceReady;

            if (Api?.Side == EnumAppSide.Server)
                ((ICoreServerAPI)Api).Logger.Event(
                    "[RenteVo] Totem altar at {0} is now NoviceReady. " +
                    "Ready for novice-tier consecration.", Pos);

            // First vertex completion transitions Dormant → FirstReveal, fires the vertex
            // lightning sequence, then after 3s reverses the animation and returns to Dormant.
            if (_altarPhase == AltarPhase.Dormant && Api is ICoreServerAPI sapi)
            {
                SetPhase(AltarPhase.FirstReveal, "first vertex completion — cinematic starting");
                FireVertexLightning(sapi);
                sapi.Event.RegisterCallback(_ =>
                {
                    // Compute inner vertex geometry on-the-fly and reverse the animation.
                    var innerCenter = Pos.Copy();
                    innerCenter.Y -= 1;
                    // The geometry is recomputed from the seed and centre instead of using
                    // _geometry, so the reverse still works if the cached geometry is null after a
                    // reload.
                    var innerGeometry = PentagramGeometryComputer.Compute(
                        sapi.World.Seed, innerCenter, pentagramRadius: 7);
                    AltarTransformAnimation.StartReverse(sapi, innerGeometry, () =>
                    {
                        SetPhase(AltarPhase.Dormant, "FirstReveal reverse animation complete");
                        StartLifecycleTick();
                    });
                }, 3000);
            }
        }

        // ── Phosphorite / Lifecycle ───────────────────────────

        private const int LifecycleTickMs = 1000;
        private const string PlaceholderTotemCode = "rentevo:totemplaceholder";
        private const int SitDurationMs = 20000;
        private const int BarrierGraceMs = 5000;
        private const int SitProximityXZ = 1;
        private const string KEY_PHOSPHORITE_FILLED = "raAltarDiasPhosphoriteFilled";
        private const string KEY_PHOSPHORITE_TOTAL = "raAltarDiasPhosphoriteTotal";
        private const int LightningStaggerMs = 200;

        private int _phosphoriteFilled;
        private int _totalPhosphoriteSlots;
        private long _lifecycleTickId;
        private float _sitAccumulatedMs;
        private bool _barrierActivated;

        /// <summary>Current number of phosphorite blocks placed in pentagram line positions.</summary>
        public int PhosphoriteFilled => _phosphoriteFilled;
        /// <summary>Total phosphorite slots needed (computed from geometry on floor completion).</summary>
        public int TotalPhosphoriteSlots => _totalPhosphoriteSlots;

        /// <summary>Start the lifecycle tick that drives the altar phase state machine.</summary>
        private void StartLifecycleTick()
        {
            if (Api?.Side != EnumAppSide.Server) return;
            // Guard: don't double-register.
            if (_lifecycleTickId != 0) return;
            // Tick ids of 0 mean not registered; the guard stops two ticks from driving the phase
            // machine at once.
            _lifecycleTickId = Blockentity.RegisterGameTickListener(OnLifecycleTick, LifecycleTickMs);
        }

        /// <summary>Stop the lifecycle tick (called on UnsubscribeEvents or revert).</summary>
        private void StopLifecycleTick()
        {
            if (_lifecycleTickId != 0)
            {
                Blockentity.UnregisterGameTickListener(_lifecycleTickId);
                _lifecycleTickId = 0;
            }
        }

        /// <summary>
        /// Lifecycle state machine tick: handles Dormant→Primed→AwaitingGems→AwaitingSit→RitualActive
        /// and revert conditions. Runs at LifecycleTickMs cadence.
        /// </summary>
        private void OnLifecycleTick(float dt)
        {
            if (Api?.Side != EnumAppSide.Server) return;
            var sapi = (ICoreServerAPI)Api;

            switch (_altarPhase)
            {
                case AltarPhase.Dormant:
                    // Check priming conditions: phosphorite filled + totem on dias top.
                    CheckPrimingConditions(sapi);
                    break;

                case AltarPhase.Primed:
                    // Revert if totem removed.
                    if (!IsTotemOnDias(sapi))
                    {
                        RevertToDormant(sapi, "totem removed from dias");
                        break;
                    }
                    break;

                case AltarPhase.AwaitingGems:
                    // Revert if totem removed.
                    if (!IsTotemOnDias(sapi))
                    {
                        RevertToDormant(sapi, "totem removed from dias");
                        break;
                    }
                    break;

                case AltarPhase.AwaitingSit:
                    // RitualActive and FirstReveal have no case, so the tick does nothing in those
                    // phases.
                    CheckSitTrigger(sapi, dt);
                    break;
            }
        }

        /// <summary>
        /// Check if priming conditions are met: all phosphorite filled in pentagram lines,
        /// and totem placed on dias top. If so, transition to Primed.
        /// </summary>
        private void CheckPrimingConditions(ICoreServerAPI sapi)
        {
            // With no known slot count the altar cannot prime; without this guard 0 >= 0 would
            // count as full and prime on the totem alone.
            if (_totalPhosphoriteSlots <= 0) return;
            // >= rather than == tolerates a count above the total, since OnPhosphoritePlaced has
            // no upper bound.
            bool phosphoriteFull = _phosphoriteFilled >= _totalPhosphoriteSlots;
            bool totemOnDias = IsTotemOnDias(sapi);

            if (phosphoriteFull && totemOnDias)
            {
                PrimeAltar(sapi);
            }
        }

        /// <summary>
        /// Transition from Dormant to Primed: fire lightning, start animation.
        /// Gems are added later (AwaitingGems).
        /// </summary>
        private void PrimeAltar(ICoreServerAPI sapi)
        {
            SetPhase(AltarPhase.Primed, "phosphorite + totem conditions met");

            // Fire vertex lightning sequence.
            FireVertexLightning(sapi);

            var geometry = GetGeometry();
            if (geometry != null)
            {
                AltarTransformAnimation.Start(sapi, geometry, Pos, totalBlocks =>
                {
                    sapi.Logger.Event(
                        "[RenteVo] Altar priming animation complete at {0}. {1} blocks transformed. " +
                        "Ready for gems.", Pos, totalBlocks);
                });
            }
        }

        /// <summary>
        /// Revert to Dormant: clear gems and reverse the pentagram transform.
        /// </summary>
        private void RevertToDormant(ICoreServerAPI sapi, string reason)
        {
            // Only the gem map is cleared; the phosphorite count and vertex dias count remain, so
            // once the totem returns the altar can prime again straight away.
            if (_placedGemTypes.Count > 0)
            {
                _placedGemTypes.Clear();
                sapi.Logger.Event(
                    "[RenteVo] Gems cleared from altar at {0} during revert to Dormant.", Pos);
            }

            SetPhase(AltarPhase.Dormant, reason);

            // Reverse animation to restore sand.
            var geometry = GetGeometry();
            if (geometry != null)
            {
                AltarTransformAnimation.StartReverse(sapi, geometry, () =>
                {
                    sapi.Logger.Event(
                        "[RenteVo] Reverse animation complete at {0}. Altar is now Dormant.", Pos);
                });
            }
        }

        /// <summary>Returns the cached pentagram geometry (server-side only, may be null).</summary>
        public PentagramGeometry? GetGeometry() => _geometry;

        /// <summary>
        /// Check if the block above the dias top (Y+1) is the placeholder totem block.
        /// </summary>
        private bool IsTotemOnDias(ICoreServerAPI sapi)
        {
            var idolPos = Pos.UpCopy(1);
            var block = sapi.World.BlockAccessor.GetBlock(idolPos);
            // Block id 0 is air; an air block or one with no code does not count as a totem.
            if (block == null || block.BlockId == 0) return false;
            string code = block.Code?.ToString() ?? "";
            return code == PlaceholderTotemCode;
        }

        /// <summary>
        /// Check if a position is one of the pentagram line positions (phosphorite slots).
        /// </summary>
        public bool IsPhosphoritePosition(BlockPos pos)
        {
            if (_geometry?.PhosphoritePositions == null) return false;
            foreach (var pp in _geometry.PhosphoritePositions)
            {
                // Coordinates are compared one by one, so any BlockPos at the same X, Y and Z
                // matches.
                if (pp.X == pos.X && pp.Y == pos.Y && pp.Z == pos.Z) return true;
            }
            return false;
        }

        /// <summary>Called by the phosphorite block when a block is deposited on a line position.</summary>
        public void OnPhosphoritePlaced()
        {
            // The count has no upper limit and no duplicate check; callers must call this once per
            // new block on a line position.
            _phosphoriteFilled++;
            Blockentity.MarkDirty(true);
            var sapi = Api as ICoreServerAPI;
            if (sapi != null)
            {
                sapi.Logger.Event(
                    "[RenteVo] Phosphorite placed at altar {0}. Progress: {1}/{2}.",
                    Pos, _phosphoriteFilled, _totalPhosphoriteSlots);
            }
        }

        /// <summary>Called by the phosphorite block when a block is removed from a line position.</summary>
        public void OnPhosphoriteRemoved()
        {
            // Clamped at 0 so a removal without a matching placement cannot make the count
            // negative.
            _phosphoriteFilled = Math.Max(0, _phosphoriteFilled - 1);
            Blockentity.MarkDirty(true);
        }

        // ── Sit trigger state machine ──────────────────────────

        /// <summary>Check if any player is sitting near the altar dias. If so, start/advance sit timer.
        /// If the sitting player stands or moves, interrupt and reset timer.</summary>
        private void CheckSitTrigger(ICoreServerAPI sapi, float dt)
        {
            // The tick passes dt in seconds; for example one 1000 ms tick gives dt of about 1.0
            // and adds about 1000 ms.
            float dtMs = dt * 1000f;

            // If we already have a sitting player, check if they're still there.
            if (!string.IsNullOrEmpty(_sittingPlayerUid))
            {
                var sittingPlayer = FindPlayerByUid(sapi, _sittingPlayerUid);
                // A player who logs off, stands up or moves away resets the whole 20 s sit; time
                // already sat is not kept.
                if (sittingPlayer == null || !IsPlayerSittingNearDias(sittingPlayer))
                {
                    InterruptSit(sapi, "player no longer sitting near dias");
                    return;
                }

                // Player still sitting — accumulate timer.
                _sitAccumulatedMs += dtMs;

                // Barrier activates after grace period (5s before the end of the 20s sit).
                if (!_barrierActivated && _sitAccumulatedMs >= SitDurationMs - BarrierGraceMs)
                {
                    _barrierActivated = true;
                    sapi.Logger.Event(
                        "[RenteVo] Barrier grace period started at altar {0}. " +
                        "{1:F0}ms of {2}ms sit time.",
                        Pos, _sitAccumulatedMs, SitDurationMs);
                }

                // Sit timer complete — transition to RitualActive.
                if (_sitAccumulatedMs >= SitDurationMs)
                {
                    sapi.Logger.Event(
                        "[RenteVo] Sit timer complete at altar {0}. " +
                        "Player {1} sat for {2:F0}ms. Transitioning to RitualActive.",
                        Pos, _sittingPlayerUid, _sitAccumulatedMs);

                    // The tick is stopped before the phase change so no further tick runs while
                    // RitualActive; this method itself only restarts it through the paths in
                    // Initialize or FirstReveal.
                    StopLifecycleTick();
                    FireVertexLightning(sapi);
                    SetPhase(AltarPhase.RitualActive, "sit timer complete (20s)");
                    _sitAccumulatedMs = 0;
                    _sittingPlayerUid = "";
                    _barrierActivated = false;
                }
            }
            else
            {
                // No sitting player yet — scan for someone.
                foreach (var p in sapi.World.AllOnlinePlayers)
                {
                    // The first sitting player found wins; other players sitting at the same time
                    // are ignored until this one is interrupted.
                    if (p is IServerPlayer serverPlayer && IsPlayerSittingNearDias(serverPlayer))
                    {
                        _sittingPlayerUid = serverPlayer.PlayerUID;
                        // The first tick is counted right away, so the sit finishes on the 20th
                        // one-second tick after it starts.
                        _sitAccumulatedMs = dtMs;
                        _barrierActivated = false;
                        sapi.Logger.Event(
                            "[RenteVo] Player {0} started sitting near altar dias at {1}. " +
                            "Sit timer started.",
                            serverPlayer.PlayerName, Pos);
                        return;
                    }
                }
            }
        }

        /// <summary>Check if a player is within 1 block of dias in XZ, 2 in Y, and sitting (EntityControls.FloorSitting).</summary>
        internal bool IsPlayerSittingNearDias(IPlayer player)
        {
            if (player.Entity == null) return false;

            // Check sitting state via EntityControls.
            var controls = player.Entity.Controls;
            if (!controls.FloorSitting) return false;

            // XZ proximity: within 1 block.
            var ePos = player.Entity.Pos;
            int dx = Math.Abs((int)Math.Floor(ePos.X) - Pos.X);
            int dz = Math.Abs((int)Math.Floor(ePos.Z) - Pos.Z);
            int dy = Math.Abs((int)Math.Floor(ePos.Y) - Pos.Y);

            // dx and dz up to 1 give a 3×3 column around the dias, and dy up to 2 reaches two
            // blocks above or below its floored Y.
            return dx <= 1 && dz <= 1 && dy <= 2;
        }

        /// <summary>Reset sit state, clear barrier flag.</summary>
        private void InterruptSit(ICoreServerAPI sapi, string reason)
        {
            if (_barrierActivated)
            {
                sapi.Logger.Event(
                    "[RenteVo] Barrier fading at altar {0}. " +
                    "Sit interrupted: {1}.",
                    Pos, reason);
            }
            sapi.Logger.Event(
                "[RenteVo] Sit timer reset at altar {0} after {1:F0}ms. Reason: {2}.",
                Pos, _sitAccumulatedMs, reason);
            _sitAccumulatedMs = 0;
            _sittingPlayerUid = "";
            _barrierActivated = false;
        }

        private static IServerPlayer? FindPlayerByUid(ICoreServerAPI sapi, string uid)
        {
            foreach (var p in sapi.World.AllOnlinePlayers)
            {
                if (p is IServerPlayer sp && sp.PlayerUID == uid) return sp;
            }
            return null;
        }

        /// <summary>
        /// Called after a gem is placed at a vertex. Moves Primed to AwaitingGems and,
        /// once all 5 gems are present, transitions to AwaitingSit.
        /// </summary>
        public void OnGemPlacedLifecycle()
        {
            // Both checks run in order, so if a fifth gem arrives while Primed the altar goes
            // Primed, then AwaitingGems, then AwaitingSit in one call.
            if (_altarPhase == AltarPhase.Primed)
            {
                SetPhase(AltarPhase.AwaitingGems, "first gem placed");
            }

            // Gems placed before priming stay in the map, so the count can already be 5 when the
            // first gem after priming is placed.
            if (_altarPhase == AltarPhase.AwaitingGems && _placedGemTypes.Count >= 5)
            {
                SetPhase(AltarPhase.AwaitingSit, "all 5 gems placed");
            }
        }

        // ── Vertex lightning sequence ───────────────────────────

        /// <summary>
        /// Staggered vertex lightning: single bolt per pentagram vertex, LightningStaggerMs ms apart,
        /// via WeatherSystemServer.SpawnLightningFlash.
        /// </summary>
        private void FireVertexLightning(ICoreServerAPI sapi)
        {
            var weather = sapi.ModLoader.GetModSystem<WeatherSystemServer>();
            if (weather == null)
            {
                sapi.Logger.Warning(
                    "[RenteVo] WeatherSystemServer unavailable — skipping vertex lightning at {0}.", Pos);
                return;
            }

            // Stored vertex positions come first and computed geometry is the fallback; stored
            // positions may come from SetVertexPositions and differ from the geometry.
            var vertices = _vertexPositions ?? _geometry?.Vertices;
            if (vertices == null || vertices.Length == 0)
            {
                sapi.Logger.Warning(
                    "[RenteVo] No vertex positions for lightning at {0}.", Pos);
                return;
            }

            // Strike from 120 blocks above sea level.
            double skyY = sapi.World.SeaLevel + 120;

            for (int i = 0; i < vertices.Length; i++)
            {
                var vertex = vertices[i];
                // With the 200 ms stagger, five vertices strike at 0, 200, 400, 600 and 800 ms,
                // which is the 800 ms total in the log line.
                int delayMs = i * LightningStaggerMs;
                // The 0.5 offsets aim the bolt at the centre of the vertex block.
                double locX = vertex.X + 0.5;
                double locZ = vertex.Z + 0.5;

                sapi.Event.RegisterCallback(_ =>
                {
                    weather.SpawnLightningFlash(new Vec3d(locX, skyY, locZ));
                }, delayMs);
            }

            sapi.Logger.Event(
                "[RenteVo] Vertex lightning sequence fired at {0}: {1} bolts over {2}ms.",
                Pos, vertices.Length, (vertices.Length - 1) * LightningStaggerMs);
        }

        // ── TreeAttributes serialization ─────────────────────────────────────────

        private void LifecycleToTree(ITreeAttribute tree)
        {
            tree.SetInt(KEY_PHOSPHORITE_FILLED, _phosphoriteFilled);
            tree.SetInt(KEY_PHOSPHORITE_TOTAL, _totalPhosphoriteSlots);
        }

        private void LifecycleFromTree(ITreeAttribute tree)
        {
            // A missing key reads as 0, so an older save without phosphorite data restores 0 slots
            // and CheckPrimingConditions then never primes the altar.
            _phosphoriteFilled = tree.GetInt(KEY_PHOSPHORITE_FILLED);
            _totalPhosphoriteSlots = tree.GetInt(KEY_PHOSPHORITE_TOTAL);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetInt(BEBehaviorAltarDias.KEY_READINESS_TIER, (int)_readinessTier);

            // Altar lifecycle phase.
            tree.SetInt(KEY_ALTAR_PHASE, (int)_altarPhase);

            // When no watcher exists (before watching or after the floor completes), 0 is written,
            // so the saved fill count is only meaningful while watching.
            tree.SetInt(KEY_FILLED_COUNT, _zoneWatcher?.FilledCount ?? 0);
            tree.SetInt(KEY_VERTEX_DIAS_COUNT, _vertexDiasCount);

            if (_vertexPositions != null)
            {
                // The loop assumes exactly five positions; the array is only ever assigned from
                // geometry, from a five-element restore, or through SetVertexPositions, which
                // rejects any other length.
                for (int i = 0; i < 5; i++)
                {
                    tree.SetInt(KEY_VERTEX_PREFIX + i + "X", _vertexPositions[i].X);
                    tree.SetInt(KEY_VERTEX_PREFIX + i + "Y", _vertexPositions[i].Y);
                    tree.SetInt(KEY_VERTEX_PREFIX + i + "Z", _vertexPositions[i].Z);
                }
                tree.SetBool(KEY_HAS_VERTICES, true);
            }

            // Persist which gem types are in which vertices (keys are 0-based vertex indices).
            foreach (var kvp in _placedGemTypes)
            {
                tree.SetString(KEY_GEM_PREFIX + kvp.Key, kvp.Value);
            }

            LifecycleToTree(tree);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            // A missing tier key falls back to Unseeded, so Initialize runs the ley-line check
            // again for blocks that have never been saved.
            _readinessTier = (ReadinessTier)tree.GetInt(KEY_READINESS_TIER, (int)ReadinessTier.Unseeded);

            // Restore altar lifecycle phase.
            _altarPhase = (AltarPhase)tree.GetInt(KEY_ALTAR_PHASE, (int)AltarPhase.Dormant);

            _vertexDiasCount = tree.GetInt(KEY_VERTEX_DIAS_COUNT);
            int filled = tree.GetInt(KEY_FILLED_COUNT);
            // The zone watcher is only created in Initialize, which runs after this load, so on a
            // normal load it is still null here and this restore is skipped; the saved filled
            // count is only applied when a watcher already exists.
            bool transformed = _readinessTier >= ReadinessTier.Transformed;
            _zoneWatcher?.RestoreState(filled, transformed);

            // Vertex positions are read back only when the flag was written, so an altar saved
            // before its floor completed keeps a null array instead of five positions at the
            // origin.
            if (tree.GetBool(KEY_HAS_VERTICES))
            {
                _vertexPositions = new BlockPos[5];
                for (int i = 0; i < 5; i++)
                {
                    _vertexPositions[i] = new BlockPos(
                        tree.GetInt(KEY_VERTEX_PREFIX + i + "X"),
                        tree.GetInt(KEY_VERTEX_PREFIX + i + "Y"),
                        tree.GetInt(KEY_VERTEX_PREFIX + i + "Z"));
                }
            }

            // Restore gem-type map.
            _placedGemTypes.Clear();
            // Gem keys are probed for indices 0 to 4 only, matching the 0-based vertex indices
            // written by ToTreeAttributes; an empty string is treated the same as a missing key.
            for (int i = 0; i < 5; i++)
            {
                string? gemType = tree.GetString(KEY_GEM_PREFIX + i);
                if (!string.IsNullOrEmpty(gemType))
                    _placedGemTypes[i] = gemType!;
            }

            // Restore lifecycle attributes.
            LifecycleFromTree(tree);
        }

        // Configuration readout — shows altar tier and progress.
        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);

            // Only show for central dias block.
            var idolTier = Blockentity.GetBehavior<BEBehaviorIdolTier>();
            if (idolTier == null ||
                !string.Equals(idolTier.TemplateId, "altar-dias-central", StringComparison.OrdinalIgnoreCase))
                return;

            dsc.AppendLine($"Altar Tier: {_readinessTier}");
            // Phase and gem details show only from NoviceReady on, since the lifecycle does not
            // start before then.
            if (_readinessTier >= ReadinessTier.NoviceReady)
                dsc.AppendLine($"Altar Phase: {_altarPhase}");
            if (_readinessTier == ReadinessTier.Watching)
            {
                int filled = _zoneWatcher?.FilledCount ?? 0;
                dsc.AppendLine($"Floor: {filled}/{225}");
            }
            if (_readinessTier >= ReadinessTier.Transformed)
                dsc.AppendLine($"Vertex Dias: {_vertexDiasCount}/5");
            if (_readinessTier >= ReadinessTier.NoviceReady)
            {
                dsc.AppendLine($"Gems: {_placedGemTypes.Count}/5");
                dsc.AppendLine($"Phosphorite: {_phosphoriteFilled}/{_totalPhosphoriteSlots}");
            }
        }
    }
}
