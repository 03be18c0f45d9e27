/*
 * Stage 3 of the Barkskin spirit journey: the player must sit while holding a shield in the right
 * hand with health under half, for 20 continuous seconds. Each tick runs a chain of gates: stage
 * conditions, seated, shield held, health behavior present. Failing any gate tells the low-health
 * sit timer the player is not sitting. Only when every gate passes does the timer receive health,
 * max health and the 0.5 fraction. The threshold is set once its elapsed time reaches 20 s.
 */
using RenteVo.Totem;
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.SpiritJourney
{
    /// <summary>
    /// Stage 3 owned probe for Barkskin.
    /// English: High rainfall + dense forest + autumn + dusk. Holding shield + sitting
    /// + below 50% HP for 20 continuous seconds.
    /// </summary>
    public class BarkskinJourneyStage3Probe : SpiritJourneyStateProbe
    {
        private const double REQUIRED_SIT_SECONDS = 20.0;
        /// <summary>
        /// Handed to the timer as the health fraction. With 15 max health, the line falls at 7.5
        /// health.
        /// </summary>
        private const float HP_THRESHOLD_FRACTION = 0.5f;
        /// <summary>
        /// State keys for this timer use the "s3_" prefix, which keeps them apart from other
        /// stages' timers.
        /// </summary>
        private readonly LowHealthSitTimer _sitTimer = new("s3_");

        public BarkskinJourneyStage3Probe() : base("barkskin", stageIndex: 3, includeDamageConditions: true) { }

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

            // The shield gate sits after the seated check, so standing with a shield and sitting
            // without one both stop the timer the same way.
            if (!IsHoldingShield(player.Entity))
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

            _sitTimer.OnTickSitting(health.Health, health.MaxHealth, HP_THRESHOLD_FRACTION,
                deltaSeconds, playerUid, state);

            if (_sitTimer.HasReached(playerUid, state, REQUIRED_SIT_SECONDS))
            {
                SetThresholdMet(playerUid, state);
            }
        }

        /// <summary>
        /// Only the right-hand slot is checked. A null slot, stack or collectible gives false, and
        /// a null code yields a null string, which never equals "shield".
        /// </summary>
        private static bool IsHoldingShield(Vintagestory.API.Common.EntityPlayer entity)
        {
            var rightHand = entity.RightHandItemSlot;
            if (rightHand?.Itemstack?.Collectible == null)
                return false;

            string? code = rightHand.Itemstack.Collectible.Code?.FirstCodePart();
            // Matching is case-insensitive on the code's first part, so any item whose code starts
            // with that part counts as a shield.
            return string.Equals(code, "shield", StringComparison.OrdinalIgnoreCase);
        }

        public override string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            if (state.Get(playerUid, KEY_THRESHOLD_MET, 0.0) >= 1.0)
                return "threshold met (pending advancement)";

            // The elapsed time is read even when conditions fail, but it is shown only in the
            // conditions-met message.
            bool conditionsMet = AreConditionsMet(playerUid, state);
            double sitElapsed = _sitTimer.GetElapsed(playerUid, state);

            if (!conditionsMet)
                return "conditions not met — need dense forest (>0.75), rainfall>0.5, autumn, dusk";
            return $"conditions met — shield+sit while HP<50%: {sitElapsed:F1}/{REQUIRED_SIT_SECONDS:F0}s";
        }

        public override string GetTestRecipe() =>
            "Hold a shield, sit 20s while HP is below 50%.";
    }
}
