/*
 * Seats one helmsman at an offset that turns with the multiblock placement, and steers the host
 * ship from that seat's left and right controls. Each server tick while manned, the controls and
 * the helmsman's wheel mastery band go into a WheelSteeringCore, which holds the wheel value. When
 * the core reports a change, the block entity is marked dirty and the rudder HUD is resent to the
 * current manner. Joining and leaving ShipChiseledWheelRegistry follows the fixture's activation
 * hooks, keyed by sub-dimension id, and loading from tree attributes resets the wheel to zero.
 */
using Vintagestory.API.MathTools;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using RenteVo.Idol;
using RenteVo.Shipwright.Mastery;
using RenteVo.Shipwright.Util;
using RenteVo.Systems;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>
    /// Chiseled steering-wheel fixture. Seats a helmsman and drives the
    /// host ship's heading from the seat's left/right controls.
    /// </summary>
    public class BEBehaviorChiseledWheelSteering : BEBehaviorChiseledFixture
    {
        // ============================================================
        // Constants
        // ============================================================

        public const string BehaviorName = "ChiseledWheelSteering";

        // Seat offset across the helm row and distance from the wheel.
        private const float RiderSeamAcross = 0.5f;
        private const float RiderHelmDistance = 1f;

        // Seat eye height above the deck plane.
        private const float HelmEyeHeight = 2.4f;

        /// <summary>
        /// Computes the rider seat offset and yaw for a placement rotation:
        /// the canonical helm offset rotated by the placement, and the yaw
        /// matching the rotated front facing.
        /// </summary>
        internal static (float dxRight, float dzRight, float yawRider) ComputeHelmSeatFrame(int placementRotation)
        {
            // Masking with 3 folds any rotation, negatives included, into 0..3: for example -1 & 3
            // = 3 and 5 & 3 = 1.
            int q = placementRotation & 3;
            BlockFacing canonicalHelmFace = RenteVo.Idol.MultiblockFacing.CanonicalHelmFacing;
            // The canonical offset is 0.5 across and the helm facing's Z normal times 1 block
            // deep, turned by q quarter turns to follow the placement.
            var right = RenteVo.Idol.DormantAssemblyData.RotatePlacementOffsetF(RiderSeamAcross, canonicalHelmFace.Normali.Z * RiderHelmDistance, q);
            float dxRight = right.Item1;
            float dzRight = right.Item2;
            BlockFacing newHelmFace = RenteVo.Idol.MultiblockFacing.FrontFacingForPlacementRotation(q);
            // Yaw comes from the rotated front facing: north 0, west 90, south 180, and any other
            // facing -90.
            float yawRider =
                  newHelmFace == BlockFacing.NORTH ? 0f
                : newHelmFace == BlockFacing.WEST  ? 90f
                : newHelmFace == BlockFacing.SOUTH ? 180f
                :  -90f;
            return (dxRight, dzRight, yawRider);
        }

        /// <summary>
        /// Builds the seat config from the stored placement rotation
        /// (0 when none is known).
        /// </summary>
        protected override SeatConfig BuildFixtureSeatConfig(string seatId)
        {
            // This is null when the block entity or its multiblock member behavior is absent, and
            // then rotation 0 is used.
            int? placementRotation = Blockentity?
                .GetBehavior<BEBehaviorDormantMultiblockMember>()?.PlacementRotation;
            var frame = ComputeHelmSeatFrame(placementRotation ?? 0);
            float dxRight = frame.dxRight;
            float dzRight = frame.dzRight;
            float yawRider = frame.yawRider;
            // The seat offset stays level (Y is 0); the eye height is passed separately.
            return _core.BuildSeatConfig(seatId, new Vec3f(dxRight, 0f, dzRight), HelmEyeHeight, yawRider);
        }

        /// <summary>
        /// Each fixture owns its own core, so the wheel value is per wheel and is not shared
        /// between wheels.
        /// </summary>
        private readonly WheelSteeringCore _core = new WheelSteeringCore();

        public BEBehaviorChiseledWheelSteering(BlockEntity blockentity) : base(blockentity)
        {
        }

        // ============================================================
        // Abstract member overrides
        // ============================================================

        protected override string FamilyKeyword => "wheel";
        protected override string MasteryTemplateId => "shipwright-wheel";
        protected override string SeatIdPrefix => "ra-cwheel-";
        protected override string SeatIdTreeKey => "ra:cwheel:seatId";

        protected override void OnActivatedJoinRegistry()
        {
            ShipChiseledWheelRegistry.Register(_subDimId, this);
        }

        protected override void OnDeactivatedLeaveRegistry()
        {
            ShipChiseledWheelRegistry.Unregister(_subDimId, this);
        }

        protected override void OnMannerChanged(long oldMannerId, long newMannerId)
        {
            if (Api is not ICoreServerAPI sapi) return;
            // A manner id of 0 means nobody, so a change of helmsman hides the HUD for the leaving
            // player and shows it for the arriving one.
            if (oldMannerId != 0)
            {
                EntityPlayer oldPlayer = sapi.World.GetEntityById(oldMannerId) as EntityPlayer;
                if (oldPlayer?.Player is IServerPlayer oldSp) TrySendRudderHudTo(oldSp, false);
            }
            if (newMannerId != 0)
            {
                EntityPlayer newPlayer = sapi.World.GetEntityById(newMannerId) as EntityPlayer;
                if (newPlayer?.Player is IServerPlayer newSp) TrySendRudderHudTo(newSp, true);
            }
        }

        // ============================================================
        // Per-tick advance while manned: applies the seat's left/right
        // controls, scaled by the helmsman's wheel mastery band.
        // ============================================================
        protected override void OnTickWhileMannedServer(float deltaTime)
        {
            if (_seat?.Controls == null) return;
            IServerPlayer manner = TryResolveMannerAsServerPlayer();
            // If the manner cannot be resolved as a server player, steering still runs, at band 0.
            int band = manner != null
                ? ShipwrightMasteryTracker.GetBand(manner, "shipwright-wheel")
                : 0;
            // The block is dirtied and the HUD resent only when the core reports a change, so idle
            // ticks send nothing; no client redraw is requested.
            if (_core.AdvanceFromControls(_seat.Controls.Left, _seat.Controls.Right, band, deltaTime))
            {
                Blockentity.MarkDirty(redrawOnClient: false);
                TrySendRudderHud(true);
            }
        }

        /// <summary>
        /// After a load from tree attributes, the wheel always starts centred at zero, whatever
        /// value was held before.
        /// </summary>
        protected override void OnAfterFromTree() => _core.ResetToZero();

        private void TrySendRudderHud(bool visible)
        {
            IServerPlayer sp = TryResolveMannerAsServerPlayer();
            if (sp != null) TrySendRudderHudTo(sp, visible);
        }

        private void TrySendRudderHudTo(IServerPlayer player, bool visible)
        {
            RitualNetwork net = RenteVoModSystem.RitualNet;
            // Without the ritual network the HUD update is skipped and nothing else happens.
            if (net == null) return;
            // A hidden HUD always carries a wheel value of 0, whatever the core currently holds.
            net.SendWheelRudderHud(player, new WheelRudderHudPacket
            {
                Visible = visible,
                WheelValue = visible ? _core.WheelValue : 0f,
            });
        }

        /// <summary>
        /// Read-only view of the core's current wheel value.
        /// </summary>
        public float WheelValue => _core.WheelValue;
        public bool IsActiveWheel => IsActiveFixture;
    }
}
