/*
 * Stage 3 of the timbersaw journey runs on ticks. Each tick re-evaluates the stage conditions,
 * then advances a continuous sit timer only while the conditions hold, an axe is in the right hand
 * and the player is seated. Reaching 20 seconds marks the threshold.
 */
using RenteVo.Totem;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.SpiritJourney
{
    /// <summary>
    /// Timbersaw Journey Stage 3 - Harvest Time.
    /// Conditions: Autumn 08:00-14:00, ForestDensity > 0.85, Rain == 0.
    /// Trigger: hold axe + sit 20s.
    /// </summary>
    public class TimbersawJourneyStage3Probe : SpiritJourneyStateProbe
    {
        private const double REQUIRED_SIT_SECONDS = 20.0;
        private readonly ContinuousSitTimer _sitTimer;

        public TimbersawJourneyStage3Probe()
            : base("timbersaw", 3, isInitialTrigger: true)
        {
            _sitTimer = new ContinuousSitTimer("");
        }

        public override void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours)
        {
            var uid = player.PlayerUID;

            // The evaluated result is also stored per player. GetProgressSummary has no player
            // object and relies on that stored flag.
            bool condsMet = EvaluateAndSetFlag(player, state);

            if (!condsMet)
            {
                // Every early return still calls OnTickNotSitting, so the timer sees each tick
                // where any gate fails, not only the ticks where the player stands up.
                _sitTimer.OnTickNotSitting(uid, state);
                return;
            }

            bool holdingAxe = IsHoldingAxe(player);
            if (!holdingAxe)
            {
                _sitTimer.OnTickNotSitting(uid, state);
                return;
            }

            if (!SpiritJourneyEvaluator.IsSeated(player.Entity))
            {
                _sitTimer.OnTickNotSitting(uid, state);
                return;
            }

            _sitTimer.OnTickSitting(uid, state, deltaSeconds);
            // The check runs on the same tick that adds deltaSeconds, so the tick that crosses 20
            // seconds sets the threshold at once.
            if (_sitTimer.HasReached(uid, state, REQUIRED_SIT_SECONDS))
                SetThresholdMet(uid, state);
        }

        public override string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            if (state.Get(playerUid, KEY_THRESHOLD_MET, 0) >= 1)
                return "threshold met (pending advancement)";

            double elapsed = _sitTimer.GetElapsed(playerUid, state);
            bool condsMet = AreConditionsMet(playerUid, state);

            if (condsMet && elapsed > 0)
                return $"sitting with axe {elapsed:F1}/{REQUIRED_SIT_SECONDS:F0}s";
            if (condsMet)
                return "conditions met, hold axe and sit";
            return "conditions not met (need densest forest, spring, midday)";
        }

        public override string GetTestRecipe() => "Hold an axe and sit for 20s (do not swing).";

        private static bool IsHoldingAxe(IServerPlayer player)
        {
            // Only the right-hand slot is read. A null anywhere along the chain counts as not
            // holding an axe.
            var rightHandSlot = player.Entity.RightHandItemSlot;
            if (rightHandSlot?.Itemstack?.Collectible?.Code == null)
                return false;

            // The first code part must equal "axe" exactly, case-insensitively. A code starting
            // "axe-" passes.
            return string.Equals(
                rightHandSlot.Itemstack.Collectible.Code.FirstCodePart(),
                "axe",
                System.StringComparison.OrdinalIgnoreCase
            );
        }
    }
}
