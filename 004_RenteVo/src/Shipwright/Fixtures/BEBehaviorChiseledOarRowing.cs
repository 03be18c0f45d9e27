using System.Text;
using Newtonsoft.Json.Linq;
using RenteVo.Idol;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Mastery;
using RenteVo.Shipwright.Util;
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>
    /// Block entity behavior for the Chiseled Oar fixture. Two parts:
    /// <list type="number">
    /// <item><description><b>Water-depth probe.</b> Every server tick the host
    /// ship's outboard direction is resolved (via <see cref="OarOutboardResolver"/>)
    /// and <see cref="OarWaterProbe.ProbeBestReach"/> samples the water beside the
    /// oar. <see cref="BladeReachCells"/> caches the reach and
    /// <see cref="IsFunctional"/> reports whether the blade is wet.</description></item>
    /// <item><description><b>Rowing seat that pays into the ship's forward speed.</b>
    /// The base fixture manages the seat; while manned, each stroke adds a
    /// forward impulse to the host ship's controller.</description></item>
    /// </list>
    /// </summary>
    public class BEBehaviorChiseledOarRowing : BEBehaviorChiseledFixture, IOarCarveSource
    {
        /// <summary>
        /// Name under which this behavior is registered.
        /// </summary>
        public const string BehaviorName = "ChiseledOarRowing";

        // Tree-attribute keys, namespaced with the fixture's own prefix.
        private const string KEY_LAST_STROKE_MS = "ra:coar:lastStrokeMs";
        private const string KEY_BLADE_REACH = "ra:coar:bladeReach";
        private const string KEY_BLADE_DIR = "ra:coar:bladeDir";
        private const string KEY_BLADE_RAY = "ra:coar:bladeRay";
        // The resolved host ship's outboard direction, server-side. The carve
        // overlay reads it to snap the render to the axis the collision uses.
        private const string KEY_OUTBOARD_DIR = "ra:coar:outboard";

        // Last cadence epoch whose together-count was consumed.
        private long _lastCadenceEpochSeen;

        // Impulse already paid out in instalments for the stroke in flight.
        private float _paidImpulseBps;

        /// <summary>
        /// Null whenever the overlay is not wanted, on the server, or after removal or unload.
        /// </summary>
        private OarCarveRenderer _carveRenderer;

        // True while the carved axis does not point outboard and the render
        // snaps to the canonical axis instead.
        private bool _axisFallbackActive;

        // -----------------------------------------------------------
        // Public state — read by the rower and HUD logic.
        // -----------------------------------------------------------

        /// <summary>
        /// True when the probe finds the blade in water. False when it runs
        /// out of water, at which point strokes stop feeding the ship.
        /// </summary>
        public bool IsFunctional { get; private set; }

        /// <summary>
        /// The carve's anchor, for <see cref="OarCarveRenderer.TryCreate"/>.
        /// Returning <c>null</c> while the block entity is gone tells the
        /// renderer to stop.
        /// </summary>
        public BlockPos CarveAnchorPos => Blockentity?.Pos;

        /// <summary>
        /// Whether the overlay is wanted on screen.
        /// </summary>
        public bool IsCarveRenderActive => ShouldBeActive();

        /// <summary>The host assembly's placement rotation (0 when unknown).
        /// The carve's cell offsets rotate with it.</summary>
        public int CarvePlacementRotation =>
            Blockentity?.GetBehavior<BEBehaviorDormantMultiblockMember>()?.PlacementRotation ?? 0;

        /// <summary>The outboard direction index the blade axis is derived
        /// from (<c>-1</c> when the ship's orientation is unreadable, in
        /// which case the axis is the canonical fallback).</summary>
        public int CarveOutboardDirIndex => OutboardDirIndex;

        /// <summary>
        /// Time (seconds) of the most recent confirmed power stroke.
        /// </summary>
        public double CarveLastStrokeTimeSeconds => _stroke.LastStrokeTimeSeconds;

        // Whether the mini-dim was readable when the seat config was last built.
        // True until the first build, so a seat is not marked provisional before
        // anything has been examined.
        private bool _lastSeatBuildSawMiniDim = true;

        // ---------------------------------------------------------
        // Rowing seat + manned-seat lifecycle
        // ---------------------------------------------------------

        /// <summary>
        /// The stroke cycle this oar drives.
        /// </summary>
        private readonly OarStrokeCore _stroke = new OarStrokeCore();
        /// <summary>
        /// -1 means not yet probed or read back. FromTreeAttributes uses the same -1 defaults.
        /// </summary>
        public int BladeReachCells { get; private set; } = -1;
        public int BladeReachDirIndex { get; private set; } = -1;
        public int BladeReachRayIndex { get; private set; } = -1;

        // Resolved outboard direction for the host ship. Stored in tree attributes.
        public int OutboardDirIndex { get; private set; } = -1;

        // The outboard an axis sanity check has already been run for. The check runs
        // every tick, so it must de-dup on outboard change rather than spam the log.
        private int _axisCheckedForOutboard = int.MinValue;

        // The placement rotation the renderer's cells were last dirtied for. The rotation
        // can arrive after the first ticks, so a carve built before it keeps the wrong
        // cells on screen until something dirties them.
        private int _lastMarkedRotation = int.MinValue;

        /// <summary>
        /// All state starts at its defaults here. The renderer is built in Initialize, once the API
        /// is available.
        /// </summary>
        public BEBehaviorChiseledOarRowing(BlockEntity blockentity) : base(blockentity)
        {
        }

        public override void Initialize(ICoreAPI api, JsonObject properties)
        {
            base.Initialize(api, properties);
            // Builds the carve overlay on first load if it is wanted. This does nothing on the
            // server.
            RefreshCarveRenderer();
        }

        // The dispose half: a block removal or unload must tear down the
        // BE's visuals on the spot.
        public override void OnBlockRemoved()
        {
            // Clears the field after disposing so a later refresh creates a fresh renderer instead
            // of reusing a disposed one.
            _carveRenderer?.Dispose();
            _carveRenderer = null;
            base.OnBlockRemoved();
        }

        public override void OnBlockUnloaded()
        {
            _carveRenderer?.Dispose();
            _carveRenderer = null;
            base.OnBlockUnloaded();
        }

        // Carve overlay lifecycle, CLIENT only. Creates or disposes the renderer when
        // the wanted state changes, and re-dirties the carve cells.
        private void RefreshCarveRenderer()
        {
            // The renderer exists only on the client. On the server, rotation tracking and cell
            // dirtying never run.
            if (Api?.Side != EnumAppSide.Client)
                return;
            bool want = ShouldBeActive();
            // True when the wanted state and the renderer's existence disagree: a create when
            // wanted, a dispose when not. When it is false, only a rotation change can force a
            // redraw.
            bool created = want != (_carveRenderer != null);
            if (created && want)
                _carveRenderer = OarCarveRenderer.TryCreate(Api, this);
            else if (created)
            {
                _carveRenderer?.Dispose();
                _carveRenderer = null;
            }
            // Re-dirty when the carve leaves, the carve appears, OR the placement rotation
            // arrives: without the third clause the carve stays painted at its old rotation.
            int rotationNow = CarvePlacementRotation & 3;
            // A rotation "arrives" only while the carve is wanted and differs from the last
            // rotation dirtied. _lastMarkedRotation holds int.MinValue while nothing is painted,
            // so the first pass after the carve appears always counts as a change.
            bool rotationArrived = want && rotationNow != _lastMarkedRotation;
            if (!created && !rotationArrived)
                return;
            // Both the old and the new cell sets must be redrawn. Dirtying only the new rotation
            // would leave the old cells painted, for example going from rotation 1 to 3.
            int blastRotation = _lastMarkedRotation;
            // Skips the int.MinValue sentinel, which marks that no rotation has been painted yet
            // and so has no cells to clear.
            if (blastRotation >= 0 && blastRotation <= 3)
                MarkAssemblyCellsDirty(_lastMarkedRotation);
            MarkAssemblyCellsDirty(rotationNow);
            // Goes back to the sentinel when the carve leaves, so a later reappearance re-dirties
            // even at the same rotation.
            _lastMarkedRotation = want ? rotationNow : int.MinValue;
        }

        // Marks every cell the carve covers at the given rotation dirty so it is redrawn.
        private void MarkAssemblyCellsDirty(int placementRotation)
        {
            BlockPos anchor = Blockentity?.Pos;
            // Without an anchor or accessor there are no cells to mark, so nothing is dirtied.
            if (anchor == null || Api?.World?.BlockAccessor == null)
                return;

            foreach (Vec3i offset in OarCarveGeometry.CellOffsets(placementRotation))
            {
                BlockPos cell = new BlockPos(
                    anchor.X + offset.X,
                    anchor.Y + offset.Y,
                    anchor.Z + offset.Z,
                    anchor.dimension);
                // A null player means the redraw is not tied to any player.
                Api.World.BlockAccessor.MarkBlockDirty(cell, (IPlayer)null);
            }
        }

        // -----------------------------------------------------------
        // Seat lifecycle hooks (driven by the base fixture).
        // -----------------------------------------------------------

        protected override string FamilyKeyword => "oar";
        /// <summary>
        /// Also the mastery template the stroke handlers read and credit, passed there as a
        /// literal.
        /// </summary>
        protected override string MasteryTemplateId => "shipwright-oars";
        protected override string SeatIdPrefix => "ra-coar-";
        protected override string SeatIdTreeKey => "ra:coar:seatId";
        /// <summary>
        /// Oars earn through strokes, not from the distance the ship travels.
        /// </summary>
        protected override bool AccruesDistanceFromShipMotion => false;

        /// <summary>
        /// Rowing seat. Controllable so the server tick's
        /// <c>Controls.Forward</c> can drive the stroke.
        /// </summary>
        protected override SeatConfig BuildFixtureSeatConfig(string seatId)
        {
            // Must run before BuildSeatAttributes, which reads the mini-dim flag that
            // ResolveRiderOffset sets.
            Vec3f riderOffset = ResolveRiderOffset();
            return new SeatConfig
            {
                SeatId = seatId,
                APName = "oar-" + seatId,
                SelectionBox = "oar-" + seatId,
                Controllable = true,
                RiderOffset = riderOffset,
                MountRotation = new Vec3f(0f, 180f, 0f),
                EyeHeight = 1.1f,
                Animation = "sitboatidle",
                BodyYawLimit = null,
                AngleMode = EnumMountAngleMode.PushYaw,
                // Role + yaw frame, plus a provisional marker when the seat was built
                // without a readable mini-dim.
                Attributes = BuildSeatAttributes(),
            };
        }

        /// <summary>
        /// Where the rower sits, relative to the oar's cell. Resolved from the carve:
        /// <see cref="OarRowerSeatFrame"/> walks inboard from the oar to a column with
        /// open floor and headroom. Falls back to a fixed offset rotated by the
        /// placement rotation when the mini-dim is unreadable or no column was found.
        /// </summary>
        private Vec3f ResolveRiderOffset()
        {
            // This flag decides the provisional marker in the seat attributes, so it is refreshed
            // on every seat build.
            _lastSeatBuildSawMiniDim = MiniDimIsReadable();

            OarRowerSeatSpot probed;
            // The probe counts only when the mini-dim reads and the walk both completes and finds
            // a column. Otherwise the fixed offset applies.
            if (_lastSeatBuildSawMiniDim
                && OarRowerSeatFrame.TryResolve(OutboardDirIndex, SampleSeatCell, out probed)
                && probed.Probed)
            {
                return probed.AsRiderOffset();
            }

            // Canonical fallback: two cells along the placement-rotated axis, one block up.
            var (fx, fz) = DormantAssemblyData.RotatePlacementOffset(2, 0, CarvePlacementRotation);
            // At rotation 0 this gives (2, 1, 0) before rotation: two cells out, one block up.
            return new Vec3f(fx, 1f, fz);
        }

        private JsonObject BuildSeatAttributes()
        {
            var obj = new JObject
            {
                new JProperty("role", "oar"),
                new JProperty("yawFrame", "bow"),
            };
            // A seat built before the mini-dim could be read carries this marker.
            if (!_lastSeatBuildSawMiniDim)
                obj.Add(new JProperty("seatGeometry", "provisional"));
            return new JsonObject(obj);
        }

        /// <summary>
        /// Whether the block accessor reads this oar's own block at its position,
        /// i.e. the mini-dim holding the assembly is loaded.
        /// </summary>
        private bool MiniDimIsReadable()
        {
            IBlockAccessor ba = Api?.World?.BlockAccessor;
            BlockPos anchor = Blockentity?.Pos;
            if (ba == null || anchor == null)
                return false;
            Block at = ba.GetBlock(anchor);
            // A block id of 0 reads as not loaded. The cell counts as readable only when the
            // accessor returns this oar's own block.
            return at != null && at.Id != 0 && at.Id == Blockentity?.Block?.Id;
        }

        /// <summary>
        /// The rower seat probe's per-column survey, appended to the dump: for each
        /// step inboard, the cells from y=-1 to y=+4, one glyph per cell.
        /// </summary>
        private void AppendSeatProbeColumns(StringBuilder sb)
        {
            var (idx, idz) = OarRowerSeatFrame.InboardStep(OutboardDirIndex);
            // A zero step means no outboard direction resolved, the -1 case.
            if (idx == 0 && idz == 0)
            {
                sb.AppendLine("    (no outboard direction resolved, so there is no inboard axis to walk -- the offset above came from PlacementRotation)");
                return;
            }
            sb.AppendLine($"    inboard step=({idx},{idz}); columns y=-1..+4, "
                + ". open  # solid  F this oar  ? unreadable");
            // Walks four steps inboard, matching the columns the seat probe surveys.
            for (int d = 1; d <= 4; d++)
            {
                int dx = idx * d;
                int dz = idz * d;
                var row = new StringBuilder();
                row.Append($"    ({dx,3},  *,{dz,3}):");
                for (int y = -1; y <= 4; y++)
                {
                    char ch = SampleSeatCell(dx, y, dz) switch
                    {
                        OarSeatCell.Open => '.',
                        OarSeatCell.Solid => '#',
                        OarSeatCell.Fixture => 'F',
                        _ => '?',
                    };
                    row.Append($"  y{y,2}:{ch}");
                }
                sb.AppendLine(row.ToString());
            }
        }

        /// <summary>
        /// One cell relative to the oar, read through the block accessor.
        /// Cells the carve itself covers read as <see cref="OarSeatCell.Fixture"/>.
        /// </summary>
        private OarSeatCell SampleSeatCell(int dx, int dy, int dz)
        {
            IBlockAccessor ba = Api?.World?.BlockAccessor;
            BlockPos anchor = Blockentity?.Pos;
            if (ba == null || anchor == null)
                return OarSeatCell.Unreadable;
            // Carve cells are matched before any block lookup, so the oar's own cells read as
            // Fixture rather than Solid.
            foreach (Vec3i o in OarCarveGeometry.CellOffsets(CarvePlacementRotation))
            {
                if (o.X == dx && o.Y == dy && o.Z == dz)
                    return OarSeatCell.Fixture;
            }
            BlockPos p = new BlockPos(anchor.X + dx, anchor.Y + dy, anchor.Z + dz, anchor.dimension);
            Block block = ba.GetBlock(p);
            // A null block reads as Unreadable, which ends the seat walk as aborted in the dump.
            if (block == null)
                return OarSeatCell.Unreadable;
            if (block.Id == 0)
                return OarSeatCell.Open;
            // A placed block with no collision boxes still counts as open for seating.
            return block.CollisionBoxes != null && block.CollisionBoxes.Length > 0
                ? OarSeatCell.Solid
                : OarSeatCell.Open;
        }

        /// <summary>
        /// Registers this fixture in <see cref="ShipChiseledFixtureRegistry"/>
        /// so it can be found without a <c>GetBehavior</c> walk.
        /// </summary>
        protected override void OnActivatedJoinRegistry()
        {
            ShipChiseledFixtureRegistry.RegisterOar(_subDimId, this);
        }

        protected override void OnDeactivatedLeaveRegistry()
        {
            ShipChiseledFixtureRegistry.UnregisterOar(_subDimId, this);
        }

        /// <summary>
        /// Manned-exit release hook. When the rower dismounted (old non-zero →
        /// new zero), hides the rower's HUD, resets the stroke cycle and zeros
        /// the paid-impulse accumulator.
        /// </summary>
        protected override void OnMannerChanged(long oldMannerId, long newMannerId)
        {
            // Only the manned to unmanned edge resets anything. Swapping straight from one rower
            // to another keeps the stroke state.
            if (oldMannerId != 0 && newMannerId == 0)
            {
                // Rider just dismounted: clear the HUD for this player so it doesn't linger.
                if (Api is ICoreServerAPI hudServerApi)
                {
                    var oldEntity = hudServerApi.World.GetEntityById(oldMannerId) as EntityPlayer;
                    if (oldEntity?.Player is IServerPlayer oldRower)
                        RenteVoModSystem.RitualNet?.SendOarRowingHud(oldRower, OarStrokeCore.BuildHiddenPacket());
                }
                _stroke.ResetOnDismount();
                // Zeroes the paid accumulator so a remounting rower's first stroke is not settled
                // against the previous rower's instalments.
                _paidImpulseBps = 0f;
            }
        }

        protected override void OnTickAlwaysServer(float deltaTime)
        {
            // ------ outboard resolve + water-depth probe (always-tick) ------
            int outboard = OarOutboardResolver.Resolve(_hostShip, Blockentity.Pos);
            OarWaterProbeResult blade = OarWaterProbe.ProbeBestReach(
                Api, Blockentity.Pos, _hostShip, outboard, null);
            int blockReach = blade.Reach;
            int loomDirection = OarOutboardResolver.LoomDirection(outboard, blade.DirIndex);
            // The ray index is dropped to -1 whenever no loom direction resolves, so the synced
            // ray never refers to a direction that is not there.
            int rayIndex = loomDirection < 0 ? -1 : blade.RayIndex;
            // The block entity is marked dirty only when a probed value changes. The probe runs
            // every tick, and syncing unchanged values each tick would only add traffic.
            if (blade.IsWet != IsFunctional
                || blockReach != BladeReachCells
                || loomDirection != BladeReachDirIndex
                || rayIndex != BladeReachRayIndex
                || outboard != OutboardDirIndex)
            {
                IsFunctional = blade.IsWet;
                BladeReachCells = blockReach;
                BladeReachDirIndex = loomDirection;
                BladeReachRayIndex = rayIndex;
                OutboardDirIndex = outboard;
                Blockentity.MarkDirty(false);
            }

            // Runs every tick after the probe. CheckAxisSanity returns early unless the outboard
            // changed.
            CheckAxisSanity(outboard);
        }

        /// <summary>
        /// Checks whether the carved axis points outboard for the current placement
        /// rotation. If not, the render falls back to the canonical axis and a debug
        /// line is logged, once per change.
        /// </summary>
        private void CheckAxisSanity(int outboard)
        {
            // The check is keyed on the outboard alone. A rotation change under an unchanged
            // outboard is not re-checked here.
            if (outboard == _axisCheckedForOutboard)
                return;
            _axisCheckedForOutboard = outboard;

            int rotation = CarvePlacementRotation;
            bool beyond = OarCarveGeometry.ResolveAxis(rotation, outboard).Item2;
            // Logs only on entering the fallback. Leaving it just clears the flag, so each flip
            // into fallback logs once.
            if (beyond == _axisFallbackActive)
                return;
            _axisFallbackActive = beyond;
            if (!beyond || Api?.Logger == null)
                return;

            // Falls back to the raw index, including -1, when it has no entry in the offset table.
            string outName = outboard >= 0 && outboard < OarWaterProbe.OutwardOffsets.Length
                ? OarWaterProbe.OutwardOffsets[outboard].Item3
                : outboard.ToString();
            // Names the oar's local slot and the hull bounds, so the log line stands on its own.
            string levers = OarOutboardResolver.TryGetLocal(_hostShip, Blockentity.Pos,
                    out int xl, out int yl, out Cuboidi bounds)
                && bounds != null
                    ? $"oar local=({xl},{yl}), hull X {bounds.X1}..{bounds.X2 - 1} by Z {bounds.Z1}..{bounds.Z2 - 1}"
                    : "hull bounds unavailable";
            RenteVo.Util.ModLog.Debug(Api.Logger,
                $"Chiseled oar at {Blockentity.Pos}: the carved axis (placement rotation {rotation}) "
                + $"does not point outboard ({outName}) — snapping the render to the "
                + $"canonical outboard-and-down axis. [{levers}] The assembly is most likely "
                + "placed facing the wrong way round; re-placing it will restore the carved angle.");
        }

        protected override void OnTickWhileMannedServer(float deltaTime)
        {
            if (Api?.World == null || _hostShip == null) return;
            // Turns milliseconds into seconds, the unit the stroke core and LastStrokeTimeSeconds
            // use.
            double now = Api.World.ElapsedMilliseconds / 1000.0;
            var cadence = _hostShip.GetBehavior<EntityBehaviorShipRowingCadence>();
            long epoch = EntityBehaviorShipRowingCadence.ReadEpoch(_hostShip);
            double phase = cadence?.Phase ?? -1;

            IServerPlayer resolvedRower = TryResolveMannerAsServerPlayer();

            // Auto-row: when engaged, the stroke gate reads a hold-forward edge synthesised
            // from the cadence phase instead of the seat's control state.
            bool autoRowEngaged = OarAutoRow.IsEnabledFor(resolvedRower?.Entity);

            OarStrokeCore seat = _stroke;

            // Stroke input is polled only when auto-row is on or the seat exposes controls.
            // Otherwise the stroke core gets no input for the tick.
            bool polling = autoRowEngaged || _seat?.Controls != null;
            bool rowerHoldsForward = autoRowEngaged
                ? OarAutoRow.SynthesiseHold(phase)
                : _seat?.Controls?.Forward == true;

            OarStrokeTick tick = seat.TickWhileManned(polling, rowerHoldsForward, now, epoch, phase);
            if (tick.StartsCadence)
                cadence?.EnsureRunning();

            // Together count for the cadence edge, consumed once per epoch.
            int togetherCount = 0;
            // Each cadence epoch's together-count goes into the HUD packet only once. Epoch 0
            // never does, and later ticks of the same epoch send 0.
            if (epoch != 0 && epoch != _lastCadenceEpochSeen)
            {
                _lastCadenceEpochSeen = epoch;
                togetherCount = cadence?.LastTogetherCount ?? 0;
            }

            // Runs every manned tick, not only on a hit, so instalments flow between strokes and
            // the accumulator can be cleared.
            PayDriveInstalment(resolvedRower, cadence, tick.HitFired);

            if (tick.HitFired)
            {
                // Syncs the new last-stroke time to clients, which the carve reads through
                // CarveLastStrokeTimeSeconds.
                Blockentity.MarkDirty(false);
                ApplyGradedStroke(in tick, cadence, resolvedRower);
            }

            if (tick.SendPacket)
                SendHudPacketToRower(resolvedRower, phase, tick.PacketQuality, togetherCount);
        }

        /// <summary>
        /// Pays out the stroke's due credit as a forward impulse on the host ship,
        /// tracking what has been paid so the graded stroke can settle the difference.
        /// </summary>
        private void PayDriveInstalment(IServerPlayer rower, EntityBehaviorShipRowingCadence cadence, bool gradedThisTick)
        {
            // No fresh stroke, nothing banked: the paid accumulator is cleared.
            if (!gradedThisTick && _stroke.SettledCredit <= 0)
                _paidImpulseBps = 0f;
            // The reset above runs even when impulses are not spread, so a stale paid amount never
            // reaches ApplyGradedStroke.
            if (!OarImpulseDelivery.IsSpread) return;

            // Due credit is taken before the wet check, so credit that falls due while the blade
            // is dry is used up and never paid later.
            double instalment = _stroke.TakeDueCredit();
            if (instalment <= 0) return;

            if (!IsFunctional) return;
            float awayNow = OarStrokeCore.DriveImpulseIncrement(
                rower != null ? ShipwrightMasteryTracker.GetBand(rower, "shipwright-oars") : 0,
                instalment,
                cadence?.ActiveRowers ?? 1);
            // The increment scales with the rower's mastery band (0 with no resolved rower) and
            // the active rower count (1 without a cadence). A non-positive result pays nothing and
            // leaves the accumulator alone.
            if (awayNow <= 0f) return;

            _hostShip?.GetBehavior<EntityBehaviorShipController>()?.AddForwardImpulse(awayNow);
            // Tracks what was paid so the graded stroke can scale or subtract it rather than add
            // the full impulse again.
            _paidImpulseBps += awayNow;
        }

        /// <summary>
        /// Settles one landed stroke: adjusts the already-paid impulse by the release
        /// factor (or pays the crew-scaled impulse when nothing was paid yet), slows the
        /// ship on a dragged stroke, reports to the cadence and credits the rower's mastery.
        /// </summary>
        private void ApplyGradedStroke(in OarStrokeTick outcome, EntityBehaviorShipRowingCadence cadence, IServerPlayer rower)
        {
            int rowerBand = rower != null ? ShipwrightMasteryTracker.GetBand(rower, "shipwright-oars") : 0;
            EntityBehaviorShipController controller = _hostShip?.GetBehavior<EntityBehaviorShipController>();
            float delta;
            // Settles instalments already paid by scaling them with the release factor. With 10
            // paid and a factor of 0.8, delta is -2, so 2 is subtracted and the stroke totals 8. A
            // factor above 1 tops up instead.
            if (_paidImpulseBps > 0)
                delta = _paidImpulseBps * (outcome.ReleaseFactor - 1f);
            else
                delta = IsFunctional
                    ? OarStrokeCore.CrewScaledImpulse(rowerBand, in outcome, cadence?.ActiveRowers ?? 1)
                    : 0f;
            // The total is what the stroke actually delivered. The cadence is told this amount,
            // and a stroke counts as together only when it is positive.
            float total = _paidImpulseBps + delta;
            if (delta > 0f)
                controller?.AddForwardImpulse(delta);
            else if (delta < 0f)
                controller?.SubtractForwardImpulse(-delta);
            if (outcome.Dragged && IsFunctional)
                controller?.ScaleForwardSpeed(0.97f);
            cadence?.ReportGradedStroke(total, outcome.CountsTogether && total > 0);
            // Clears the accumulator so the next stroke's instalments start from zero and are not
            // settled twice.
            _paidImpulseBps = 0f;
            if (rower != null)
                ShipwrightMasteryTracker.AddCount(rower, "shipwright-oars", OarStrokeCore.MasteryCredit(outcome.Coverage));
        }

        private void SendHudPacketToRower(IServerPlayer rower, double cadencePhase, OarStrokeQuality quality, int togetherCount)
        {
            if (rower == null) return;
            var net = RenteVoModSystem.RitualNet;
            if (net == null) return;

            net.SendOarRowingHud(rower, _stroke.BuildHudPacket(cadencePhase, IsFunctional, quality, togetherCount));
        }

        /// <summary>
        /// Diag dump for /ra-diag: BE fields, host ship, manned state, the render axis,
        /// the rower seat survey and the water probe's report.
        /// </summary>
        public string DumpWaterlineProbe()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Chiseled Oar behavior @ Pos=({Blockentity.Pos.X},{Blockentity.Pos.Y},{Blockentity.Pos.Z}) " +
                $"dim={Blockentity.Pos.dimension}");
            sb.AppendLine($"  IsFunctional={IsFunctional} BladeReachCells={BladeReachCells}");
            sb.AppendLine($"  _hostShip={(_hostShip != null ? "#" + _hostShip.EntityId.ToString() : "null")}");
            sb.AppendLine($"  Manned={_mannerEntityId != 0} (mannerEntityId={_mannerEntityId})");
            // Which axis the render paints right now — the same ResolveAxis the renderer
            // calls, so this line cannot drift from the picture.
            int placementRotation = CarvePlacementRotation;
            var (axis, principalBeyond) = OarCarveGeometry.ResolveAxis(placementRotation, OutboardDirIndex);
            sb.AppendLine($"  Render: rotation={placementRotation} outboard={OutboardDirIndex} "
                + $"axis=({axis.X:F2},{axis.Y:F2},{axis.Z:F2}) "
                + $"{(principalBeyond ? "SNAPPED to canonical (carve points inboard)" : "from the carve")}");
            bool miniDim = MiniDimIsReadable();
            OarRowerSeatSpot seat = default;
            bool sampled = miniDim && OarRowerSeatFrame.TryResolve(OutboardDirIndex, SampleSeatCell, out seat);
            // Calls the same resolver the seat uses, which also refreshes the mini-dim flag the
            // seat attributes read.
            Vec3f offset = ResolveRiderOffset();
            string readback = !miniDim
                ? "mini-dim UNREADABLE (accessor is not reaching dim-1)"
                : !sampled
                    ? "ABORTED: hit an unreadable cell mid-walk"
                    : seat.Probed
                        ? "probed from the deck"
                        : "CANONICAL FALLBACK: no column inboard had solid floor + headroom";
            sb.AppendLine($"  Seat:   riderOffset=({offset.X:F2},{offset.Y:F2},{offset.Z:F2}) "
                + $"minidim={(miniDim ? "readable" : "UNREADABLE")} {readback}");
            AppendSeatProbeColumns(sb);
            // Passing -1 and the builder has the probe write its own report here; the result it
            // returns is not used.
            OarWaterProbe.ProbeBestReach(Api, Blockentity.Pos, _hostShip, -1, sb);
            return sb.ToString();
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            // Stored as whole milliseconds, so sub-millisecond precision is lost: 12.3456 s is
            // saved as 12345 and read back as 12.345.
            tree.SetLong(KEY_LAST_STROKE_MS, (long)(_stroke.LastStrokeTimeSeconds * 1000d));
            tree.SetInt(KEY_BLADE_REACH, BladeReachCells);
            tree.SetInt(KEY_BLADE_DIR, BladeReachDirIndex);
            tree.SetInt(KEY_BLADE_RAY, BladeReachRayIndex);
            tree.SetInt(KEY_OUTBOARD_DIR, OutboardDirIndex);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            _stroke.LastStrokeTimeSeconds = tree.GetLong(KEY_LAST_STROKE_MS, 0L) / 1000.0;
            BladeReachCells = tree.GetInt(KEY_BLADE_REACH, -1);
            BladeReachDirIndex = tree.GetInt(KEY_BLADE_DIR, -1);
            BladeReachRayIndex = tree.GetInt(KEY_BLADE_RAY, -1);
            OutboardDirIndex = tree.GetInt(KEY_OUTBOARD_DIR, -1);

            // Derived from the synced reach; the server recomputes it every tick.
            IsFunctional = BladeReachCells > 0;

            // The placement rotation may have just arrived, so refresh the carve.
            RefreshCarveRenderer();
        }
    }
}
