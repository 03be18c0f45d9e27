/*
 * Keeps a ship wheel's steering value on the anchor block entity of a wheel fixture. The seat
 * config makes the wheel a controllable mount that fixes the rider's yaw. While the wheel is
 * manned, each tick feeds the rider's left and right controls, mastery band and tick time into the
 * steering core. The value is written to and read from tree attributes, so it persists across
 * saves and loads.
 */
using Newtonsoft.Json.Linq;
using RenteVo.Shipwright.Mastery;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>
    /// Anchor of an awakened wheel fixture: while a helmsman sits at it, left/right turn the wheel
    /// (faster with wheel mastery) and the ship controller adds <see cref="WheelValue"/> to its steering.
    /// </summary>
    public class BlockEntityWheelAnchor : BlockEntityFixtureAnchor
    {
        private const string KEY_WHEEL = "ra:fix:wheelValue";
        /// <summary>
        /// The core holds the value; this class only feeds it input and persists it.
        /// </summary>
        private readonly WheelSteeringCore _core = new WheelSteeringCore();

        /// <summary>Rudder setting from −1 (hard starboard) to 1 (hard port).</summary>
        public float WheelValue => _core.WheelValue;

        protected override string FixtureMasteryTemplateId => "shipwright-wheel";

        /// <summary>
        /// APName and SelectionBox both derive from the seat id, so a seat "a" uses "wheel-a" for
        /// both.
        /// </summary>
        protected override SeatConfig BuildSeatConfig(string seatId)
        {
            return new SeatConfig
            {
                SeatId = seatId,
                APName = "wheel-" + seatId,
                SelectionBox = "wheel-" + seatId,
                Controllable = true,
                Animation = "sitboatidle",
                RiderOffset = new Vec3f(0f, 0.5f, 0f),
                EyeHeight = 1.4f,
                AngleMode = EnumMountAngleMode.FixateYaw,
                Attributes = new JsonObject(new JObject(new JProperty("role", "wheel")))
            };
        }

        protected override void OnTickWhileManned(float deltaTime)
        {
            base.OnTickWhileManned(deltaTime);
            // An empty seat or a passenger that is not an EntityAgent yields null and ends the
            // tick with no change.
            var controls = (_seat?.Passenger as EntityAgent)?.Controls;
            if (controls == null) return;
            IServerPlayer manner = TryResolveMannerAsServerPlayer();
            // With no resolvable server player the band falls back to 0.
            int band = manner != null ? ShipwrightMasteryTracker.GetBand(manner, "shipwright-wheel") : 0;
            // MarkDirty runs only when the core reports a change, so a helmsman pressing nothing
            // causes no resync.
            if (_core.AdvanceFromControls(controls.Left, controls.Right, band, deltaTime)) MarkDirty();
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetFloat(KEY_WHEEL, _core.WheelValue);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            // SetLoadedValue restores the saved value directly rather than stepping it through
            // control input.
            _core.SetLoadedValue(tree.GetFloat(KEY_WHEEL));
        }
    }
}
