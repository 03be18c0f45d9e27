/*
 * Stage 4 of the timbersaw journey runs entirely on ticks. Each tick re-evaluates and stores the
 * stage conditions, then feeds the tick's seconds to a continuous sit timer only while those
 * conditions hold and the player is seated. Reaching 30 seconds marks the threshold. Unlike Stage
 * 3, there is no held-item gate.
 */
using RenteVo.Totem;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.SpiritJourney
{
    /// <summary>
    /// Timbersaw Journey Stage 4 - The Old Growth.
    /// Conditions: Rain == All, ForestDensity >= 0.90, Temperature > 2 degC.
    /// Trigger: sit 30 continuous seconds while raining.
    /// </summary>
    public class TimbersawJourneyStage4Probe : SpiritJourneyStateProbe
    {
        private const double REQUIRED_SIT_SECONDS = 30.0;
        private readonly ContinuousSitTimer _sitTimer;

        public TimbersawJourneyStage4Probe()
            : base("timbersaw", 4, isInitialTrigger: true)
        {
            _sitTimer = new ContinuousSitTimer("");
        }

        public override void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours)
        {
            var uid = player.PlayerUID;

            // Runs every tick, seated or not, so the stored conditions flag that
            // GetProgressSummary reads stays current.
            bool condsMet = EvaluateAndSetFlag(player, state);

            if (!condsMet)
            {
                // Both failure paths call OnTickNotSitting, so the timer treats losing the
                // conditions and standing up the same way.
                _sitTimer.OnTickNotSitting(uid, state);
                return;
            }

            if (!SpiritJourneyEvaluator.IsSeated(player.Entity))
            {
                _sitTimer.OnTickNotSitting(uid, state);
                return;
            }

            _sitTimer.OnTickSitting(uid, state, deltaSeconds);
            if (_sitTimer.HasReached(uid, state, REQUIRED_SIT_SECONDS))
                SetThresholdMet(uid, state);
        }

        public override string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            if (state.Get(playerUid, KEY_THRESHOLD_MET, 0) >= 1)
                return "threshold met (pending advancement)";

            double elapsed = _sitTimer.GetElapsed(playerUid, state);
            bool condsMet = AreConditionsMet(playerUid, state);

            // A nonzero elapsed time shows as sitting progress, ahead of the plain conditions-met
            // message.
            if (condsMet && elapsed > 0)
                return $"sitting in rain {elapsed:F1}/{REQUIRED_SIT_SECONDS:F0}s";
            if (condsMet)
                return "conditions met, sit down";
            return "conditions not met (need dense forest + active rain + above freezing)";
        }

        public override string GetTestRecipe() => "Sit for 30 continuous seconds while it rains.";
    }
}
