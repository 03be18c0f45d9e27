/*
 * Places a rider on a seat carried by a chunky ship and points them along that seat's station. A
 * seat built without a config is a stub, and each property read calls EnsureConfigResolved. That
 * method parses the anchor cell from the seat id through ShipSeatIds and asks the block entity at
 * that cell, or one of its behaviors, for a config. SeatPosition maps the anchor cell into world
 * coordinates through the ship's mini-dimension and, on the client, adds the ship's visual
 * smoothing offsets. On mount the local player's view is turned to the seat yaw, and a seat whose
 * id matches a listed prefix switches the camera to third person until unmount.
 */
using System.Reflection;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Util;
using RenteVo.Systems;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Seating
{
    public class ShipSeat : EntityRideableSeat
    {
        public const string AttrRole = "role";
        public const string AttrYawFrame = "yawFrame";
        public const string YawFrameBow = "bow";

        public const string AttrSeatGeometry = "seatGeometry";
        public const string SeatGeometryProvisional = "provisional";

        /// <summary>
        /// True while the seat has no usable config. The Config setter clears it, and a resolved
        /// config marked provisional sets it again, so lookups keep retrying.
        /// </summary>
        private bool _configIsStub;

        /// <summary>
        /// A null config marks the seat as a stub, to be resolved lazily from its anchor block
        /// entity.
        /// </summary>
        public ShipSeat(IMountable mountablesupplier, string seatId, SeatConfig config)
            : this(mountablesupplier, seatId, config, config == null) { }

        public ShipSeat(IMountable mountablesupplier, string seatId, SeatConfig config, bool configIsStub)
            : base(mountablesupplier, seatId, config)
        {
            _configIsStub = configIsStub;
        }

        /// <summary>
        /// Returns at once when a real config is set. Otherwise any failed step (an unparsable id,
        /// no world, no block entity, or no config source) leaves the stub in place, so the next
        /// property read tries again.
        /// </summary>
        private void EnsureConfigResolved()
        {
            if (!_configIsStub) return;
            if (!TryParseAnchorPosFromSeatId(SeatId, out int x, out int y, out int z)) return;

            var world = (mountedEntity as EntityBehaviorSeatable)?.entity?.World;
            if (world == null) return;

            BlockPos anchorPos = new BlockPos(x, y, z, 1);
            BlockEntity be = world.BlockAccessor.GetBlockEntity(anchorPos);
            if (be == null) return;

            // The block entity itself is asked first; its behaviors are asked in order only if it
            // yields no config, and the first non-null config wins.
            var config = (be as IShipSeatConfigSource)?.TryBuildSeatConfig(SeatId);
            if (config == null)
            {
                var behaviors = be.Behaviors;
                if (behaviors != null)
                {
                    for (int i = 0, count = behaviors.Count; i < count; i++)
                    {
                        var located = behaviors[i] as IShipSeatConfigSource;
                        if (located == null) continue;
                        config = located.TryBuildSeatConfig(SeatId);
                        if (config != null) break;
                    }
                }
            }
            if (config == null) return;

            // Assigning through the property clears the stub flag, so the provisional check below
            // must come after it to set the flag back.
            Config = config;

            if (config.Attributes?[AttrSeatGeometry]?.AsString() == SeatGeometryProvisional)
                _configIsStub = true;
        }

        public override SeatConfig Config
        {
            get => base.Config;
            set
            {
                base.Config = value;
                // A null assignment leaves the stub flag as it was.
                if (value != null) _configIsStub = false;
            }
        }

        /// <summary>
        /// One reused vector: every read returns the same instance with Y overwritten, falling back
        /// to 1.7 when no config is known.
        /// </summary>
        private readonly Vec3f _shipEyePos = new Vec3f(0f, 1.7f, 0f);
        public override Vec3f LocalEyePos
        {
            get
            {
                EnsureConfigResolved();
                _shipEyePos.Y = config?.EyeHeight ?? 1.7f;
                return _shipEyePos;
            }
        }

        public override EnumMountAngleMode AngleMode
        {
            get
            {
                EnsureConfigResolved();
                return config?.AngleMode ?? EnumMountAngleMode.FixateYaw;
            }
        }

        public override AnimationMetaData SuggestedAnimation
        {
            get
            {
                EnsureConfigResolved();
                string code = config?.Animation;
                // Null means no suggested animation. It is also null when the passenger's client
                // animation table lacks the code.
                if (string.IsNullOrEmpty(code)) return null;
                var map = Passenger?.Properties?.Client?.AnimationsByMetaCode;
                return map != null && map.TryGetValue(code, out var meta) ? meta : null;
            }
        }

        /// <summary>
        /// Reused by every SeatPosition read, so callers get the same object, rewritten each time.
        /// </summary>
        private readonly EntityPos _shipSeatPos = new EntityPos();

        public override EntityPos SeatPosition
        {
            get
            {
                // A seat that is not on a ship with a bound mini-dimension, or whose id carries no
                // anchor, keeps the base placement.
                if (mountedEntity is not EntityBehaviorSeatable seatable) return base.SeatPosition;
                if (seatable.entity is not EntityChunkyShip ship || ship.Dimension == null) return base.SeatPosition;

                if (!TryParseAnchorPosFromSeatId(SeatId, out int ax, out int ay, out int az)) return base.SeatPosition;

                EnsureConfigResolved();

                // X and Z aim at the centre of the anchor cell (+0.5) plus the config's rider
                // offset. Y gets no half-cell shift but has a fixed 32768 added before
                // OffsetToWorld maps the point with the ship's dimension and position. For
                // example, anchor (10, 5, -3) with no offset gives local (10.5, 32773, -2.5).
                double localAnchorX = ax + 0.5 + (config?.RiderOffset?.X ?? 0);
                double localAnchorZ = az + 0.5 + (config?.RiderOffset?.Z ?? 0);
                double localAnchorY = ay + 32768.0 + (config?.RiderOffset?.Y ?? 0);
                var world = MiniDimCoords.OffsetToWorld(
                    localAnchorX, localAnchorY, localAnchorZ, ship.Dimension, ship.Pos);

                float worldYaw = ship.Pos.Yaw;
                // Only the client adds the smoothing behavior's render offsets to position and
                // yaw; the server uses the raw ship position and yaw.
                if (ship.World.Side == EnumAppSide.Client
                    && ship.GetBehavior<EntityBehaviorShipVisualSmoothing>() is { } smooth)
                {
                    long now = ship.World.ElapsedMilliseconds;
                    Vec3d smoothedPos = smooth.GetRenderOffset(now);
                    float smoothedYawOffset = smooth.GetRenderYawOffset(now);
                    world.X += smoothedPos.X;
                    world.Y += smoothedPos.Y;
                    world.Z += smoothedPos.Z;
                    worldYaw += smoothedYawOffset;
                }

                // Mount rotation is stored in degrees, so a Y of 90 adds about 1.571 rad to the
                // ship yaw. Pitch and roll are always reset to zero.
                float mountYawRad = (config?.MountRotation?.Y ?? 0f) * GameMath.DEG2RAD;
                _shipSeatPos.SetPos(world.X, world.Y, world.Z);
                _shipSeatPos.Yaw = worldYaw + mountYawRad + BowFrameOffsetRad(ship);
                _shipSeatPos.Pitch = 0f;
                _shipSeatPos.Roll = 0f;
                return _shipSeatPos;
            }
        }

        private static bool TryParseAnchorPosFromSeatId(string seatId, out int x, out int y, out int z)
        {
            // One decoder for this, shared with ShipSeatReconciler.
            return ShipSeatIds.TryParseAnchorPos(seatId, out x, out y, out z);
        }

        /// <summary>
        /// Adds the ship's forward-bow direction as a yaw only for seats whose config sets yawFrame
        /// to bow; every other seat gets zero.
        /// </summary>
        private float BowFrameOffsetRad(EntityChunkyShip ship)
        {
            if (config?.Attributes?[AttrYawFrame]?.AsString() != YawFrameBow) return 0f;
            return EntityBehaviorShipController.GetForwardBow(ship).ToYawRadians();
        }

        /// <summary>
        /// Instead of searching for a free spot, the dismounting passenger is lifted 0.1 blocks
        /// from where they stand.
        /// </summary>
        protected override void tryTeleportToFreeLocation()
        {
            if (Passenger == null) return;
            Vec3d pos = Passenger.Pos.XYZ;
            pos.Y += 0.1;
            Passenger.TeleportTo(pos);
        }

        /// <summary>
        /// The base mount runs first, then the camera switch and the aim that reads this seat's
        /// position.
        /// </summary>
        public override void DidMount(EntityAgent entityAgent)
        {
            base.DidMount(entityAgent);
            ApplyMountCamera(entityAgent, mounting: true);
            AimLocalPlayerAtStation(entityAgent);
        }

        /// <summary>
        /// Acts only for the local player on the client, and only at seats whose config has a
        /// non-empty role. Mouse yaw takes the seat yaw, pitch is set to π, and the engine's stored
        /// previous mount yaw is seeded to the same value.
        /// </summary>
        private void AimLocalPlayerAtStation(EntityAgent entityAgent)
        {
            if (entityAgent?.World?.Api is not ICoreClientAPI capi) return;
            if (entityAgent != capi.World.Player?.Entity) return;

            EnsureConfigResolved();
            if (string.IsNullOrEmpty(config?.Attributes?[AttrRole]?.AsString())) return;

            capi.Input.MouseYaw = SeatPosition.Yaw;
            capi.Input.MousePitch = (float)System.Math.PI;
            SeedPushYawSmoother(capi);
        }

        /// <summary>
        /// Writes the seat yaw into the Y of the client's private prevMountAngles vector. Returns
        /// silently when the reflected field is absent or holds no vector. SeatPosition is
        /// recomputed here rather than passed in.
        /// </summary>
        private void SeedPushYawSmoother(ICoreClientAPI capi)
        {
            if (EnginePrevMountAnglesField == null) return;
            if (capi.World is not ClientMain world) return;
            if (EnginePrevMountAnglesField.GetValue(world) is not Vec3f angles) return;

            angles.Y = SeatPosition.Yaw;
        }

        /// <summary>
        /// The camera is put back before the base unmount runs, the reverse of the mount order.
        /// </summary>
        public override void DidUnmount(EntityAgent entityAgent)
        {
            ApplyMountCamera(entityAgent, mounting: false);
            base.DidUnmount(entityAgent);
        }

        /// <summary>
        /// Seat id prefixes that trigger the third-person switch in ApplyMountCamera.
        /// </summary>
        private static readonly string[] ForceThirdPersonSeatPrefixes = new string[0];

        /// <summary>
        /// Private engine fields found by reflection; each is null if the field is not found, and
        /// every user checks for that before touching it.
        /// </summary>
        private static readonly FieldInfo EngineCameraModeField =
            typeof(Vintagestory.Client.NoObf.Camera).GetField("CameraMode", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo EnginePrevMountAnglesField =
            typeof(ClientMain).GetField("prevMountAngles", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Static, so one remembered mode is shared by all ship seats. It is set only when this
        /// code moved the camera out of first person.
        /// </summary>
        private static EnumCameraMode? _cameraModeToRestore;

        /// <summary>
        /// Acts only for the local client player at a seat whose id starts with a listed prefix. On
        /// mount, first person is switched to third and remembered, while any other mode is left
        /// alone and nothing is remembered. On unmount the remembered mode is restored only if the
        /// camera is still in third person, so a mode the player picked while seated stands.
        /// </summary>
        private void ApplyMountCamera(EntityAgent entityAgent, bool mounting)
        {
            bool forceFirstPerson = false;
            foreach (var p in ForceThirdPersonSeatPrefixes)
            {
                if (SeatId != null && SeatId.StartsWith(p, System.StringComparison.Ordinal))
                {
                    forceFirstPerson = true;
                    break;
                }
            }
            if (!forceFirstPerson) return;

            if (entityAgent?.World?.Api is not ICoreClientAPI capi) return;
            if (entityAgent != capi.World.Player?.Entity) return;
            if (EngineCameraModeField == null) return;
            if (capi.World is not ClientMain world) return;
            if (world.MainCamera == null) return;

            if (mounting)
            {
                var current = (EnumCameraMode)EngineCameraModeField.GetValue(world.MainCamera);
                if (current == EnumCameraMode.FirstPerson)
                {
                    _cameraModeToRestore = current;
                    EngineCameraModeField.SetValue(world.MainCamera, EnumCameraMode.ThirdPerson);
                }
                else
                {
                    _cameraModeToRestore = null;
                }
                return;
            }

            // Only back off a change this seat made.
            if (_cameraModeToRestore is { } restore)
            {
                if ((EnumCameraMode)EngineCameraModeField.GetValue(world.MainCamera) == EnumCameraMode.ThirdPerson)
                {
                    EngineCameraModeField.SetValue(world.MainCamera, restore);
                }
                _cameraModeToRestore = null;
            }
        }
    }
}
