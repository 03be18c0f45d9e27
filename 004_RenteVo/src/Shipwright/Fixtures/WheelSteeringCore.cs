using System;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Datastructures;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>
    /// Wheel spin state and seat configuration for the steering wheel.
    ///
    /// The wheel value moves at a rate set by the mastery band and is quantised to fixed
    /// steps; only a change of the quantised value is reported.
    /// </summary>
    public sealed class WheelSteeringCore
    {
        /// <summary>Quantisation step of the wheel value.</summary>
        private const float WheelStepSize = 0.05f;

        /// <summary>Units/s at each of the four mastery bands.</summary>
        private static readonly float[] SpinRateByBand = { 0.250f, 0.273f, 0.300f, 0.333f };

        /// <summary>Unquantised running value.</summary>
        private float _wheelValueRaw;

        /// <summary>Quantised synced value, in [-1, 1].</summary>
        public float WheelValue { get; private set; }

        /// <summary>
        /// Advance the wheel from the player's two-key input and report whether the QUANTISED
        /// value changed.
        /// </summary>
        public bool AdvanceFromControls(bool steerLeft, bool steerRight, int masteryBand, float deltaTime)
        {
            int direction = 0;
            // Holding both keys, or neither, leaves the wheel still and reports no change.
            if (steerLeft && !steerRight) direction = 1;
            else if (steerRight && !steerLeft) direction = -1;

            if (direction == 0) return false;

            // Out-of-range bands are clamped to the nearest of the four rates.
            int band = Math.Clamp(masteryBand, 0, SpinRateByBand.Length - 1);
            float rate = SpinRateByBand[band];

            float delta = direction * rate * deltaTime;
            // The raw value is kept unquantised so slow rates still accumulate across frames
            // smaller than one step.
            _wheelValueRaw = Math.Clamp(_wheelValueRaw + delta, -1f, 1f);

            float quantised = (float)System.Math.Round(
                (double)(_wheelValueRaw / WheelStepSize)) * WheelStepSize;
            quantised = Math.Clamp(quantised, -1f, 1f);

            // A tolerance replaces exact float equality when comparing quantised values.
            if (Math.Abs(quantised - WheelValue) < 1e-5f) return false;

            WheelValue = quantised;
            return true;
        }

        /// <summary>Reset — wheel back to dead ahead.</summary>
        public void ResetToZero()
        {
            WheelValue = 0f;
            _wheelValueRaw = 0f;
        }

        /// <summary>Load a persisted value.</summary>
        public void SetLoadedValue(float value)
        {
            WheelValue = Math.Clamp(value, -1f, 1f);
            // Raw is aligned with the loaded value so the next advance starts from it.
            _wheelValueRaw = WheelValue;
        }

        /// <summary>
        /// Build the wheel's single controllable seat.
        /// </summary>
        public SeatConfig BuildSeatConfig(string seatId, Vec3f riderOffset,
                                          float eyeHeight = 1.7f, float mountYawDeg = 0f)
        {
            return new SeatConfig
            {
                SeatId        = seatId,
                APName        = "wheel-" + seatId,
                SelectionBox  = "wheel-" + seatId,
                Controllable  = true,
                RiderOffset   = riderOffset,
                EyeHeight     = eyeHeight,
                MountRotation = new Vec3f(0f, mountYawDeg, 0f),
                Animation     = "idle",
                BodyYawLimit  = (float)(System.Math.PI / 2),
                AngleMode     = EnumMountAngleMode.FixateYaw,
                Attributes    = new JsonObject(new JObject(
                    new JProperty("role", "wheel"))),
            };
        }
    }
}
