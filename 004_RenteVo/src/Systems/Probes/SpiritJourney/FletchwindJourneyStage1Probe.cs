/*
 * Stage 1 of the Fletchwind spirit journey: while the stage conditions hold, the player must face
 * within 30 degrees of the direction the wind comes from for 10 continuous seconds. The probe
 * evaluates conditions itself and stores the result. It then reads the wind vector at the player's
 * position and hands it to FacingWindTracker. The tracker adds the tick length to a per-player
 * elapsed value while facing is within tolerance, and zeroes it otherwise. A conditions failure, a
 * wind lookup exception or wind below 0.05 in magnitude also zeroes the count. The threshold is
 * set once elapsed reaches 10 s.
 */
using RenteVo.Totem;
using System;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.SpiritJourney
{
    /// <summary>
    /// Stage 1 owned probe for Fletchwind.
    /// English: High altitude (SL+40), moderate wind. Player must face INTO the wind
    /// (within 30 degrees) for 10 continuous seconds. Turning away resets the counter.
    /// Wind direction computed from wind vector rather than a cardinal sample.
    /// </summary>
    public class FletchwindJourneyStage1Probe : SpiritJourneyStateProbe
    {
        private const double REQUIRED_FACING_SECONDS = 10.0;
        private readonly FacingWindTracker _windTracker = new();

        public FletchwindJourneyStage1Probe() : base("fletchwind", stageIndex: 1, includeDamageConditions: true) { }

        public override void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours)
        {
            string playerUid = player.PlayerUID;
            var result = EvaluateStageConditions(player.Entity, player.Entity.World);
            // The result is stored directly under KEY_CONDITIONS_MET, which is where
            // AreConditionsMet in GetProgressSummary reads it back.
            state.Set(playerUid, KEY_CONDITIONS_MET, result.AllPassed ? 1.0 : 0.0);

            if (!result.AllPassed)
            {
                _windTracker.Reset(playerUid, state);
                return;
            }

            Vintagestory.API.MathTools.Vec3d windVector;
            try
            {
                // The wind vector is sampled at the entity's exact position, not at a block. If
                // the lookup throws, the streak is reset instead of ending the tick with an error.
                windVector = player.Entity.World.BlockAccessor.GetWindSpeedAt(
                    player.Entity.Pos.XYZ);
            }
            catch
            {
                _windTracker.Reset(playerUid, state);
                return;
            }

            _windTracker.OnTick(player.Entity, windVector, deltaSeconds, playerUid, state);

            if (_windTracker.HasReached(playerUid, state, REQUIRED_FACING_SECONDS))
            {
                SetThresholdMet(playerUid, state);
            }
        }

        /// <summary>
        /// Clears the tracker's elapsed key before the base reset runs.
        /// </summary>
        public override void ResetProgress(string playerUid, ClueProbeState state)
        {
            _windTracker.Reset(playerUid, state);
            base.ResetProgress(playerUid, state);
        }

        public override string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            if (state.Get(playerUid, KEY_THRESHOLD_MET, 0.0) >= 1.0)
                return "threshold met (pending advancement)";

            bool conditionsMet = AreConditionsMet(playerUid, state);
            double elapsed = _windTracker.GetElapsed(playerUid, state);

            if (conditionsMet && elapsed > 0)
                return $"conditions met, facing wind {elapsed:F1}/{REQUIRED_FACING_SECONDS:F0}s";
            if (conditionsMet)
                return "conditions met, turn to face into the wind";
            return "conditions not met (need altitude ≥ SL+40, moderate wind)";
        }

        public override string GetTestRecipe() =>
            "Face into the wind for 10 continuous seconds (within 30 degrees).";
    }

    /// <summary>
    /// Tracks whether the player is facing into the absolute wind direction.
    /// Uses wind vector from API, not a cardinal sample.
    /// </summary>
    internal class FacingWindTracker
    {
        /// <summary>
        /// The value is pi/6 radians.
        /// </summary>
        private const float ANGLE_TOLERANCE_RAD = 0.5235988f; // 30 degrees
        /// <summary>
        /// Below this vector length, the wind direction is treated as undefined.
        /// </summary>
        private const double MIN_WIND_FOR_DIRECTION = 0.05;

        /// <summary>
        /// This key carries no stage prefix, unlike the timers in the other stages.
        /// </summary>
        private const string KEY_ELAPSED = "fw_elapsed";

        public void OnTick(Vintagestory.API.Common.EntityPlayer entity,
            Vintagestory.API.MathTools.Vec3d windVector, float deltaSeconds,
            string playerUid, ClueProbeState state)
        {
            // Near-calm air breaks the streak rather than just pausing it.
            if (windVector.Length() < MIN_WIND_FOR_DIRECTION)
            {
                state.Set(playerUid, KEY_ELAPSED, 0.0);
                return;
            }

            // Wind direction: atan2 of where wind comes FROM
            float windAngle = MathF.Atan2(
                (float)(-windVector.X),
                (float)(-windVector.Z));

            // Atan2 returns values in (-pi, pi]. Adding 2 pi shifts them into [0, 2 pi).
            if (windAngle < 0)
                windAngle += MathF.PI * 2.0f;

            float playerYaw = entity.Pos.Yaw;
            float angleDiff = MathF.Abs(playerYaw - windAngle);
            // This yields the smaller angle between the yaw and the wind direction, in the range 0
            // to pi. For example, yaw 0.1 and wind 6.2 give a raw difference of 6.1. That becomes
            // pi minus |6.1 - pi|, or about 0.183 rad, which is within tolerance.
            angleDiff = MathF.PI - MathF.Abs(angleDiff % (MathF.PI * 2.0f) - MathF.PI);

            if (angleDiff <= ANGLE_TOLERANCE_RAD)
            {
                // Time accumulates only across consecutive in-tolerance ticks. A single tick
                // outside tolerance zeroes it.
                state.Add(playerUid, KEY_ELAPSED, deltaSeconds);
            }
            else
            {
                state.Set(playerUid, KEY_ELAPSED, 0.0);
            }
        }

        public double GetElapsed(string playerUid, ClueProbeState state) =>
            state.Get(playerUid, KEY_ELAPSED, 0.0);

        /// <summary>
        /// Inclusive comparison, so reaching exactly 10.0 s qualifies.
        /// </summary>
        public bool HasReached(string playerUid, ClueProbeState state, double targetSeconds) =>
            state.Get(playerUid, KEY_ELAPSED, 0.0) >= targetSeconds;

        public void Reset(string playerUid, ClueProbeState state) =>
            state.Set(playerUid, KEY_ELAPSED, 0.0);
    }
}
