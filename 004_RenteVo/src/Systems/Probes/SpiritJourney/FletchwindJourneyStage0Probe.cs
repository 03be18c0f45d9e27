/*
 * Stage 0 of the Fletchwind spirit journey: once the stage conditions hold and the player has open
 * sky above, a stillness timer must reach 10 s. Each tick first runs the base-class condition
 * check, then the open-sky test. A failure at either gate resets the timer to zero, so any lapse
 * restarts the count. Otherwise the timer is handed the entity and tick length, and the threshold
 * is set when it reports 10 s. ResetProgress clears the timer before delegating to the base reset.
 */
using RenteVo.Totem;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.SpiritJourney
{
    /// <summary>
    /// Stage 0 owned probe for Fletchwind.
    /// English: High altitude (SL+30), open sky. Player must remain still
    /// for 10 continuous seconds. Movement resets the counter.
    /// </summary>
    public class FletchwindJourneyStage0Probe : SpiritJourneyStateProbe
    {
        private const double REQUIRED_STILLNESS_SECONDS = 10.0;
        private const string KEY_COMBINED_ELAPSED = "s0_combined_elapsed";
        /// <summary>
        /// This stage's timer keys use the "s0_" prefix.
        /// </summary>
        private readonly StillnessTimer _stillness = new("s0_");

        public FletchwindJourneyStage0Probe() : base("fletchwind", stageIndex: 0, includeDamageConditions: true) { }

        public override void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours)
        {
            string playerUid = player.PlayerUID;

            if (!EvaluateAndSetFlag(player, state))
            {
                _stillness.Reset(playerUid, state);
                return;
            }

            // Check open sky
            if (!HasOpenSky(player.Entity))
            {
                _stillness.Reset(playerUid, state);
                return;
            }

            // The timer receives the entity itself, so the timer decides what counts as still for
            // this tick.
            _stillness.OnTick(player.Entity, deltaSeconds, playerUid, state);

            if (_stillness.HasReached(playerUid, state, REQUIRED_STILLNESS_SECONDS))
            {
                SetThresholdMet(playerUid, state);
            }
        }

        /// <summary>
        /// Compares the player's block Y with the rain map height at the player's column. Standing
        /// at Y 120.7 over a rain map height of 120 truncates to 120 and passes. Any exception from
        /// the world lookup counts as no open sky.
        /// </summary>
        private static bool HasOpenSky(Vintagestory.API.Common.EntityPlayer entity)
        {
            try
            {
                var playerPos = entity.Pos;
                int rainMapHeight = entity.World.BlockAccessor.GetRainMapHeightAt(
                    (int)playerPos.X, (int)playerPos.Z);
                return (int)playerPos.Y >= rainMapHeight;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The timer is cleared here as well as by the base reset, so its prefixed keys are reset
        /// explicitly.
        /// </summary>
        public override void ResetProgress(string playerUid, ClueProbeState state)
        {
            _stillness.Reset(playerUid, state);
            base.ResetProgress(playerUid, state);
        }

        public override string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            if (state.Get(playerUid, KEY_THRESHOLD_MET, 0.0) >= 1.0)
                return "threshold met (pending advancement)";

            bool conditionsMet = AreConditionsMet(playerUid, state);
            double elapsed = _stillness.GetElapsed(playerUid, state);

            // An elapsed value of zero, which is what the gates leave after a reset, produces the
            // "awaiting" message instead of a count.
            if (conditionsMet && elapsed > 0)
                return $"conditions met, standing still {elapsed:F1}/{REQUIRED_STILLNESS_SECONDS:F0}s";
            if (conditionsMet)
                return "conditions met, awaiting stillness (move to peak with open sky)";
            return "conditions not met (need altitude ≥ SL+30, open sky)";
        }

        public override string GetTestRecipe() =>
            "Stand still 10s with open sky above. No cave ceilings.";
    }
}
