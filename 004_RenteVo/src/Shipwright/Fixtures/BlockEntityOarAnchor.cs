using Newtonsoft.Json.Linq;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Seating;
using RenteVo.Shipwright.Util;
using RenteVo.Systems;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>
    /// Oar-fixture specifics layered on top of <see cref="BlockEntityFixtureAnchor"/>.
    ///
    /// <para>Responsibilities beyond the base (seat register, manner detection):</para>
    /// <list type="number">
    /// <item>Each server tick, probe the outboard side of the oar for water and cache the
    /// result into <see cref="IsFunctional"/> / <see cref="BladeReachCells"/>.</item>
    /// <item>While the player is on the seat (manned), drive the graded stroke state and
    /// apply each fired stroke to the host ship's controller, with client-bound HUD packets
    /// for feedback.</item>
    /// <item>Mastery counter "shipwright-oars" is credited per stroke, gated to manning.</item>
    /// </list>
    ///
    /// <para>The last stroke time is persisted so reload resumes the cooldown.</para>
    /// </summary>
    public class BlockEntityOarAnchor : BlockEntityFixtureAnchor, IOarLoomSource
    {
        private const string KEY_LAST_STROKE_MS = "ra:fix:oar:lastStrokeMs";
        private const string KEY_BLADE_REACH = "ra:fix:oar:bladeReach";
        private const string KEY_BLADE_DIR = "ra:fix:oar:bladeDir";
        private const string KEY_BLADE_RAY = "ra:fix:oar:bladeRay";

        // -------------------------------------------------------------------
        // Graded stroke state (see OarStrokeCore)
        // -------------------------------------------------------------------

        private readonly OarStrokeCore _stroke = new OarStrokeCore();

        // -------------------------------------------------------------------
        // Waterline-gated propulsion. The fields below feed the quality gate at
        // fire time and the debug dump.
        // -------------------------------------------------------------------

        /// <summary>
        /// True iff the most-recent waterline probe found the blade in water.
        /// </summary>
        public bool IsFunctional { get; private set; }

        /// <summary>
        /// Reach reported by the most-recent waterline probe; -1 until the first probe runs.
        /// </summary>
        public int BladeReachCells { get; private set; } = -1;

        /// <summary>
        /// Loom direction index resolved from the outboard side and the best probe ray.
        /// -1 until the first probe runs or when no direction resolves.
        /// </summary>
        public int BladeReachDirIndex { get; private set; } = -1;

        /// <summary>
        /// Sample-ray index that produced the best probe result. -1 until the first probe
        /// runs or when no loom direction resolves.
        /// </summary>
        public int BladeReachRayIndex { get; private set; } = -1;

        private long _lastSeenMannerId;
        // Loom renderer reference captured at client init. Null server-side.
        private OarLoomRenderer _loomRenderer;
        private long _lastCadenceEpochSeen;

        protected override string FixtureMasteryTemplateId => "shipwright-oars";

        /// <summary>
        /// The oar earns mastery per stroke, not from passive ship motion.
        /// </summary>
        protected override bool AccruesDistanceFromShipMotion => false;

        // -------------------------------------------------------------------
        // Loom surfaces for the shared loom pipeline.
        // -------------------------------------------------------------------

        public BlockPos LoomAnchorPos => Pos;

        public Block LoomTextureDonor =>
            OarLoomMesh.ResolveDeclaredDonor(Api?.World, Block);

        /// <inheritdoc />
        protected override SeatConfig BuildSeatConfig(string seatId)
        {
            return new SeatConfig
            {
                SeatId        = seatId,
                APName        = "oar-" + seatId,
                SelectionBox  = "oar-" + seatId,
                Controllable  = true,
                Animation     = "sitboatidle",
                RiderOffset   = new Vec3f(0f, 0.5f, 0f),
                EyeHeight     = 1.4f,
                // 45° either side.
                BodyYawLimit  = GameMath.PI / 4f,
                AngleMode     = EnumMountAngleMode.FixateYaw,
                // Role discriminator on the seat.
                Attributes = new JsonObject(new JObject(
                    new JProperty("role", "oar")))
            };
        }

        // -------------------------------------------------------------------
        // BlockEntity lifecycle
        // -------------------------------------------------------------------

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);

            // Client renderer init — the server-side BE has no renderer.
            if (api.Side == EnumAppSide.Client)
            {
                _loomRenderer = OarLoomRenderer.TryCreate(api, this);
            }

            // Replace the base's 4 Hz cadence with 20 Hz so a keypress is picked up
            // promptly; the per-tick work is cheap until a stroke fires.
            if (Api != null && Api.Side == EnumAppSide.Server)
            {
                // The base listener is removed first, otherwise both the 4 Hz and 20 Hz listeners
                // would call OnGameTick and double every per-tick effect.
                UnregisterGameTickListener(_tickListenerId);
                _tickListenerId = RegisterGameTickListener(OnGameTick, 50);
            }
        }

        public override void OnBlockRemoved()
        {
            // Idempotent disposal of the loom renderer's GPU resources.
            _loomRenderer?.Dispose();
            _loomRenderer = null;
            base.OnBlockRemoved();
        }

        public override void OnBlockUnloaded()
        {
            _loomRenderer?.Dispose();
            _loomRenderer = null;
            base.OnBlockUnloaded();
        }

        protected override void OnTickAlways(float deltaTime)
        {
            base.OnTickAlways(deltaTime);
            // Refresh the waterline check every tick regardless of manning state.
            UpdateWaterlineCheck();
            // Must run from OnTickAlways: once the seat empties, OnTickWhileManned is skipped and
            // could never observe the departure.
            CheckForDismountTransition();
        }

        /// <summary>
        /// Detects a manner-leaving-the-seat transition, since <see cref="OnTickWhileManned"/>
        /// no longer runs once the seat is empty. On the tick the manner disappears
        /// (<c>MannerEntityId</c> goes from non-zero to zero), a hidden-stage packet is sent
        /// so the HUD self-closes, and the stroke state is reset for the next rider.
        /// </summary>
        private void CheckForDismountTransition()
        {
            long raw = MannerEntityId;
            // Only a transition to zero sends the hidden packet; switching directly between two
            // riders just updates the last seen id.
            if (raw == _lastSeenMannerId) return;
            if (_lastSeenMannerId != 0L && raw == 0L)
            {
                ICoreServerAPI sapi = Api as ICoreServerAPI;
                if (sapi != null)
                {
                    // The departed rider is looked up by the remembered id; if they have already
                    // left the world, no packet is sent but the stroke state is still reset.
                    EntityPlayer agent = sapi.World.GetEntityById(_lastSeenMannerId) as EntityPlayer;
                    IServerPlayer sp = (agent?.Player as IServerPlayer);
                    if (sp != null)
                    {
                        RenteVoModSystem.RitualNet?.SendOarRowingHud(
                            sp,
                            OarStrokeCore.BuildHiddenPacket());
                    }
                    // Clean state for whoever takes the seat next.
                    _stroke.ResetOnDismount();
                }
            }
            _lastSeenMannerId = raw;
        }

        protected override void OnTickWhileManned(float deltaTime)
        {
            base.OnTickWhileManned(deltaTime);

            if (Api?.World == null || _hostShip == null) return;

            // One rowing cadence per ship, shared by every oar on it.
            double nowSeconds = Api.World.ElapsedMilliseconds / 1000.0;
            EntityBehaviorShipRowingCadence cadence = _hostShip.GetBehavior<EntityBehaviorShipRowingCadence>();
            long cadenceEpoch = EntityBehaviorShipRowingCadence.ReadEpoch(_hostShip);
            // -1 marks that the ship has no cadence behavior.
            double cadencePhase = cadence?.Phase ?? -1.0;
            // Auto-row needs a resolvable server player; with no player the seat's own controls
            // decide.
            bool autoRow = OarAutoRow.IsEnabledFor(TryResolveMannerAsServerPlayer()?.Entity);

            // With auto-row on, the stroke is driven from the ship's cadence phase; otherwise
            // the seat's Forward control is used.
            OarStrokeTick outcome = _stroke.TickWhileManned(
                autoRow || _seat?.Controls != null,
                autoRow ? OarAutoRow.SynthesiseHold(cadencePhase) : (_seat?.Controls?.Forward == true),
                nowSeconds,
                cadenceEpoch,
                cadencePhase);

            if (outcome.StartsCadence) cadence?.EnsureRunning();

            // Rowers counted together on the latest cadence beat, read once per new epoch.
            int activeRowers = 0;
            // The crew count is reported once per new epoch and is 0 on every other tick,
            // including the first tick of an unchanged epoch; epoch 0 means no cadence has
            // started.
            if (cadenceEpoch != 0L && cadenceEpoch != _lastCadenceEpochSeen)
            {
                _lastCadenceEpochSeen = cadenceEpoch;
                activeRowers = cadence?.LastTogetherCount ?? 0;
            }

            if (outcome.HitFired)
            {
                // Persist the new last stroke time.
                MarkDirty();

                ApplyGradedStroke(in outcome, cadence);
            }

            if (outcome.SendPacket) BroadcastHudPacket(cadencePhase, outcome.PacketQuality, activeRowers);
        }

        // -------------------------------------------------------------------
        // Graded stroke application
        // -------------------------------------------------------------------

        /// <summary>
        /// Applies a graded stroke's physics and reporting. <paramref name="outcome"/>
        /// carries the graded stroke result; <paramref name="cadence"/> is the ship's
        /// rowing-cadence behavior (may be null).
        ///
        /// Thrust is applied only while the blade is in water (<see cref="IsFunctional"/>);
        /// otherwise a zero stroke is reported. Mastery is credited to the manner either way.
        /// </summary>
        private void ApplyGradedStroke(in OarStrokeTick outcome, EntityBehaviorShipRowingCadence cadence)
        {
            if (_hostShip == null) return;

            EntityBehaviorShipController controller = _hostShip.GetBehavior<EntityBehaviorShipController>();

            IServerPlayer mannerPlayer = TryResolveMannerAsServerPlayer();
            // Band 0 is used when the manner cannot be resolved, giving the lowest-mastery
            // impulse.
            int masteryBand = mannerPlayer != null
                ? Mastery.ShipwrightMasteryTracker.GetBand(mannerPlayer, FixtureMasteryTemplateId)
                : 0;

            float scaledImpulse = OarStrokeCore.CrewScaledImpulse(
                masteryBand, in outcome, cadence?.ActiveRowers ?? 1);

            if (IsFunctional)
            {
                if (scaledImpulse > 0f)
                    controller?.AddForwardImpulse(scaledImpulse);

                // A dragged stroke bleeds off forward speed.
                if (outcome.Dragged)
                    controller?.ScaleForwardSpeed(0.97f);

                cadence?.ReportGradedStroke(scaledImpulse, outcome.CountsTogether);
            }
            else
            {
                // A dry stroke is still reported to the cadence, as zero thrust and not counted as
                // together.
                cadence?.ReportGradedStroke(0f, false);
            }

            if (mannerPlayer != null)
            {
                // Mastery is credited from stroke coverage whether or not the blade was wet.
                Mastery.ShipwrightMasteryTracker.AddCount(mannerPlayer, FixtureMasteryTemplateId, OarStrokeCore.MasteryCredit(outcome.Coverage));
            }
        }

        private void BroadcastHudPacket(double cadencePhase, OarStrokeQuality strokeQuality, int togetherCount)
        {
            IServerPlayer mannerPlayer = TryResolveMannerAsServerPlayer();
            if (mannerPlayer == null) return;
            RitualNetwork net = RenteVoModSystem.RitualNet;
            if (net == null) return;

            // Packet construction lives on the shared core.
            net.SendOarRowingHud(mannerPlayer,
                _stroke.BuildHudPacket(cadencePhase, IsFunctional, strokeQuality, togetherCount));
        }

        /// <summary>
        /// On-demand diagnostic. Returns a multi-line snapshot of the oar's world position,
        /// probe state and host, plus the probe's own trace, suitable for a chat reply.
        /// </summary>
        public string DumpWaterlineProbe()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Oar BE @ Pos=({Pos.X},{Pos.Y},{Pos.Z}) dim={Pos.dimension}");
            sb.AppendLine($"  IsFunctional={IsFunctional} BladeReachCells={BladeReachCells}");
            sb.AppendLine($"  _hostShip={(_hostShip != null ? "#" + _hostShip.EntityId : "null")}");
            sb.AppendLine($"  Manned={MannerEntityId != 0L} (mannerEntityId={MannerEntityId})");

            if (Api?.World?.BlockAccessor == null)
            {
                sb.AppendLine("  ABORT: Api/World/BlockAccessor is null.");
                return sb.ToString();
            }

            // Passing -1 as the outboard index and a StringBuilder makes the probe append its own
            // trace instead of using the resolved outboard side.
            OarWaterProbe.ProbeBestReach(Api, Pos, _hostShip, -1, sb);
            return sb.ToString();
        }

        /// <summary>
        /// Re-probes the water on the oar's outboard side and refreshes <see cref="IsFunctional"/>,
        /// <see cref="BladeReachCells"/> and the loom direction / ray indices.
        /// </summary>
        private void UpdateWaterlineCheck()
        {
            if (Api?.World?.BlockAccessor == null || Pos == null) return;

            int outboardIdx = OarOutboardResolver.Resolve(_hostShip, Pos);
            OarWaterProbeResult probe = OarWaterProbe.ProbeBestReach(
                Api, Pos, _hostShip, outboardIdx, null);
            int bestReach = probe.Reach;
            int bestDirIdx = OarOutboardResolver.LoomDirection(outboardIdx, probe.DirIndex);
            // A ray index without a resolved loom direction is meaningless, so it is forced to -1
            // alongside it.
            int bestRayIdx = bestDirIdx < 0 ? -1 : probe.RayIndex;

            bool nextFunctional = probe.IsWet;
            // MarkDirty only on change, so a steady probe result at 20 Hz does not resync the
            // block every tick.
            if (nextFunctional != IsFunctional ||
                bestReach != BladeReachCells ||
                bestDirIdx != BladeReachDirIndex ||
                bestRayIdx != BladeReachRayIndex)
            {
                IsFunctional = nextFunctional;
                BladeReachCells = bestReach;
                BladeReachDirIndex = bestDirIdx;
                BladeReachRayIndex = bestRayIdx;
                MarkDirty();
            }
        }

        // -------------------------------------------------------------------
        // Tree attributes — anchor-local stroke bookkeeping. The anchor base already persists
        // manner / seat id / multiblock template; this layer stores the last stroke time and
        // the probe result.
        // -------------------------------------------------------------------

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            // Stored as whole milliseconds; sub-millisecond precision of the stroke time is lost
            // across save and load.
            tree.SetLong(KEY_LAST_STROKE_MS, (long)(_stroke.LastStrokeTimeSeconds * 1000.0));
            tree.SetInt(KEY_BLADE_REACH, BladeReachCells);
            tree.SetInt(KEY_BLADE_DIR, BladeReachDirIndex);
            tree.SetInt(KEY_BLADE_RAY, BladeReachRayIndex);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            _stroke.LastStrokeTimeSeconds = tree.GetLong(KEY_LAST_STROKE_MS, 0L) / 1000.0;
            BladeReachCells = tree.GetInt(KEY_BLADE_REACH, -1);
            BladeReachDirIndex = tree.GetInt(KEY_BLADE_DIR, -1);
            BladeReachRayIndex = tree.GetInt(KEY_BLADE_RAY, -1);
            // Derive IsFunctional from the persisted reach so it is correct from the first
            // frame after reload, without waiting for the next probe.
            IsFunctional = BladeReachCells >= 1;
        }
    }
}
