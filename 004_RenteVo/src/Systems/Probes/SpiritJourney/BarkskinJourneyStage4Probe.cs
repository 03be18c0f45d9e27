/*
 * Stage 4 of the Barkskin spirit journey: the player must sit with health under half for 30
 * continuous seconds while the stage conditions hold. Each tick checks conditions, seating and the
 * presence of a health behavior, in that order. Any failure tells the low-health sit timer the
 * player is not sitting. Otherwise the timer receives health, max health and the 0.5 fraction, and
 * the threshold is set once it reaches 30 s.
 */
using RenteVo.Totem;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.SpiritJourney
{
    /// <summary>
    /// Stage 4 owned probe for Barkskin.
    /// English: Dense forest + high rainfall + temporal vortex storm. Sitting with HP below 50%
    /// for 30 continuous seconds.
    /// </summary>
    public class BarkskinJourneyStage4Probe : SpiritJourneyStateProbe
    {
        /// <summary>
        /// Ten seconds longer than the 20 s used by stage 3.
        /// </summary>
        private const double REQUIRED_SIT_SECONDS = 30.0;
        private const float HP_THRESHOLD_FRACTION = 0.5f;
        /// <summary>
        /// The "s4_" prefix keeps this timer's stored values apart from the stage 3 timer, which
        /// uses the same timer type.
        /// </summary>
        private readonly LowHealthSitTimer _sitTimer = new("s4_");

        public BarkskinJourneyStage4Probe() : base("barkskin", stageIndex: 4, includeDamageConditions: true) { }

        public override void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours)
        {
            string playerUid = player.PlayerUID;

            if (!EvaluateAndSetFlag(player, state))
            {
                _sitTimer.OnTickNotSitting(playerUid, state);
                return;
            }

            if (!SpiritJourneyEvaluator.IsSeated(player.Entity))
            {
                _sitTimer.OnTickNotSitting(playerUid, state);
                return;
            }

            var health = player.Entity.GetBehavior<Vintagestory.GameContent.EntityBehaviorHealth>();
            if (health == null)
            {
                _sitTimer.OnTickNotSitting(playerUid, state);
                return;
            }

            // Health and max health are both passed, so the timer can compare against half of max.
            // For example, 20 max health puts the line at 10.
            _sitTimer.OnTickSitting(health.Health, health.MaxHealth, HP_THRESHOLD_FRACTION,
                deltaSeconds, playerUid, state);

            if (_sitTimer.HasReached(playerUid, state, REQUIRED_SIT_SECONDS))
            {
                SetThresholdMet(playerUid, state);
            }
        }

        public override string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            // A met threshold hides progress. Otherwise the output reads, for example, "conditions
            // met — sit while HP<50%: 7.5/30s".
            if (state.Get(playerUid, KEY_THRESHOLD_MET, 0.0) >= 1.0)
                return "threshold met (pending advancement)";

            bool conditionsMet = AreConditionsMet(playerUid, state);
            double sitElapsed = _sitTimer.GetElapsed(playerUid, state);

            if (!conditionsMet)
                return "conditions not met — need dense forest (>0.75), rainfall>0.5, temporal storm";
            return $"conditions met — sit while HP<50%: {sitElapsed:F1}/{REQUIRED_SIT_SECONDS:F0}s";
        }

        public override string GetTestRecipe() =>
            "Sit 30s while HP is below 50% during a temporal storm.";
    }
}
