/*
 * Stage 4 of the Fletchwind spirit journey: while the stage conditions hold, the player must stay
 * seated for 30 continuous seconds. Each tick evaluates and stores the condition flag and checks
 * seating. If both hold, the continuous sit timer adds the tick length and the threshold is set at
 * 30 s. Otherwise the timer is told the player is not sitting. ResetProgress clears the timer
 * before the base reset.
 */
using RenteVo.Totem;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.SpiritJourney
{
    /// <summary>
    /// Stage 4 owned probe for Fletchwind.
    /// English: Altitude SL+50, clear sky, sitting 30s.
    /// </summary>
    public class FletchwindJourneyStage4Probe : SpiritJourneyStateProbe
    {
        private const double REQUIRED_SIT_SECONDS = 30.0;
        /// <summary>
        /// This timer's keys use the "s4_" prefix.
        /// </summary>
        private readonly ContinuousSitTimer _sitTimer = new("s4_");

        public FletchwindJourneyStage4Probe() : base("fletchwind", stageIndex: 4, includeDamageConditions: true) { }

        public override void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours)
        {
            string playerUid = player.PlayerUID;
            // Conditions are evaluated every tick, even while standing, so the stored flag that
            // GetProgressSummary reads stays current.
            bool conditionsMet = EvaluateAndSetFlag(player, state);
            bool isSeated = SpiritJourneyEvaluator.IsSeated(player.Entity);

            if (conditionsMet && isSeated)
            {
                _sitTimer.OnTickSitting(playerUid, state, deltaSeconds);
                // The target is checked only on seated ticks, right after adding time, since
                // elapsed cannot grow otherwise.
                if (_sitTimer.HasReached(playerUid, state, REQUIRED_SIT_SECONDS))
                    SetThresholdMet(playerUid, state);
            }
            else
            {
                // Whatever the timer does with a not-sitting tick applies equally to standing up
                // and to conditions lapsing.
                _sitTimer.OnTickNotSitting(playerUid, state);
            }
        }

        public override void ResetProgress(string playerUid, ClueProbeState state)
        {
            _sitTimer.Reset(playerUid, state);
            base.ResetProgress(playerUid, state);
        }

        public override string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            if (state.Get(playerUid, KEY_THRESHOLD_MET, 0.0) >= 1.0)
                return "threshold met (pending advancement)";

            bool conditionsMet = AreConditionsMet(playerUid, state);
            double elapsed = _sitTimer.GetElapsed(playerUid, state);

            // With conditions met but nothing accumulated, the summary prompts the player to sit
            // instead of showing 0.0/30s.
            if (conditionsMet && elapsed > 0)
                return $"conditions met, sitting {elapsed:F1}/{REQUIRED_SIT_SECONDS:F0}s";
            if (conditionsMet)
                return "conditions met, sit down under clear sky";
            return "conditions not met (need altitude ≥ SL+50, clear sky)";
        }

        public override string GetTestRecipe() =>
            "Sit for 30 continuous seconds under clear sky.";
    }
}
