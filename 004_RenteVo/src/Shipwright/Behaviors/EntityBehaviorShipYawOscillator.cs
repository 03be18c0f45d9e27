using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Behaviors
{
    /// <summary>
    /// Yaw oscillator for hull-rocking animation. Reads/writes three float
    /// attributes (amplitude in radians, frequency in Hz, phase in radians) on the parent
    /// entity's WatchedAttributes, then advances the phase and sets entity.Pos.Yaw each tick.
    ///
    /// Attribute keys:
    ///   ra:ship:yaw:amp  - amplitude in radians (peak deviation)
    ///   ra:ship:yaw:hz   - frequency in Hz (full cycles per second)
    ///   ra:ship:yaw:phase - current phase in radians (advances over time)
    /// </summary>
    public class EntityBehaviorShipYawOscillator : EntityBehavior
    {
        public const string PropertyNameStr = "shipyawoscillator";

        private const string KEY_AMPLITUDE = "ra:ship:yaw:amp";
        private const string KEY_FREQUENCY = "ra:ship:yaw:hz";
        private const string KEY_PHASE = "ra:ship:yaw:phase";

        public float Amplitude
        {
            get => entity.WatchedAttributes.GetFloat(KEY_AMPLITUDE, 0f);
            set => entity.WatchedAttributes.SetFloat(KEY_AMPLITUDE, value);
        }

        public float Frequency
        {
            get => entity.WatchedAttributes.GetFloat(KEY_FREQUENCY, 0f);
            set => entity.WatchedAttributes.SetFloat(KEY_FREQUENCY, value);
        }

        public float Phase
        {
            get => entity.WatchedAttributes.GetFloat(KEY_PHASE, 0f);
            set => entity.WatchedAttributes.SetFloat(KEY_PHASE, value);
        }

        /// <summary>
        /// Both values must exceed a small threshold, so a zero or negative amplitude or frequency
        /// stops the rocking and leaves yaw at its last written value.
        /// </summary>
        public bool IsRunning => Amplitude > 0.0001f && Frequency > 0.0001f;

        public EntityBehaviorShipYawOscillator(Entity entity) : base(entity)
        {
        }

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
        }

        public override void OnGameTick(float deltaTime)
        {
            base.OnGameTick(deltaTime);

            if (!IsRunning) return;

            // Angular speed in radians per second. Example: 0.5 Hz gives about 3.14 rad/s, so a 50
            // ms tick advances the phase by about 0.157.
            float omega = 2f * MathF.PI * Frequency;
            float newPhase = Phase + omega * deltaTime;
            const float TwoPi = 2f * MathF.PI;
            // A single subtraction assumes one tick advances less than a full turn, and a negative
            // phase is never wrapped upward.
            if (newPhase > TwoPi) newPhase -= TwoPi;
            // Phase lives in WatchedAttributes, so every tick writes a watched value.
            Phase = newPhase;

            // Yaw is overwritten every tick, so any other yaw written to this entity is lost while
            // the oscillator runs.
            entity.Pos.Yaw = GameMath.Sin(Phase) * Amplitude;
        }

        public override string PropertyName() => PropertyNameStr;
    }
}
