/*
 * Stage 2 of the Fletchwind spirit journey: while the stage conditions hold and the player holds a
 * bow in the right hand, a stillness timer must reach 15 s. Each tick runs the base-class
 * condition check, then the bow check. Either failure resets the timer to zero. Otherwise the
 * timer gets the entity and tick length, and the threshold is set at 15 s. ResetProgress clears
 * the timer before the base reset.
 */
using RenteVo.Totem;
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.SpiritJourney
{
    /// <summary>
    /// Stage 2 owned probe for Fletchwind.
    /// English: Altitude SL+45, 17:00-18:00, facing north, holding bow, stillness 15s.
    /// </summary>
    public class FletchwindJourneyStage2Probe : SpiritJourneyStateProbe
    {
        private const double REQUIRED_STILLNESS_SECONDS = 15.0;
        /// <summary>
        /// Compared case-insensitively against the first part of the held item's code.
        /// </summary>
        private const string BOW_FIRST_CODE = "bow";
        /// <summary>
        /// This stage's timer keys use the "s2_" prefix.
        /// </summary>
        private readonly StillnessTimer _stillness = new("s2_");

        public FletchwindJourneyStage2Probe() : base("fletchwind", stageIndex: 2, includeDamageConditions: true) { }

        public override void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours)
        {
            string playerUid = player.PlayerUID;

            if (!EvaluateAndSetFlag(player, state))
            {
                _stillness.Reset(playerUid, state);
                return;
            }

            // Only the right hand is checked, so a bow in the other hand resets the timer like an
            // empty hand.
            if (!IsHoldingBow(player.Entity))
            {
                _stillness.Reset(playerUid, state);
                return;
            }

            _stillness.OnTick(player.Entity, deltaSeconds, playerUid, state);

            if (_stillness.HasReached(playerUid, state, REQUIRED_STILLNESS_SECONDS))
            {
                SetThresholdMet(playerUid, state);
            }
        }

        /// <summary>
        /// A null slot, stack, collectible or code gives false. So does any exception while reading
        /// them.
        /// </summary>
        private static bool IsHoldingBow(EntityPlayer entity)
        {
            try
            {
                var rightHand = entity.RightHandItemSlot;
                if (rightHand?.Itemstack?.Collectible?.Code == null)
                    return false;

                string? code = rightHand.Itemstack.Collectible.Code.FirstCodePart();
                return string.Equals(code, BOW_FIRST_CODE, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The timer's keys are cleared first, then the base reset runs.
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

            // Zero elapsed gives the instruction message instead of a count, for example after the
            // bow was just picked up.
            if (conditionsMet && elapsed > 0)
                return $"conditions met + bow held, still {elapsed:F1}/{REQUIRED_STILLNESS_SECONDS:F0}s";
            if (conditionsMet)
                return "conditions met, hold a bow and stand still facing north";
            return "conditions not met (need altitude ≥ SL+45, 17:00–18:00, facing north)";
        }

        public override string GetTestRecipe() =>
            "Hold a bow, face north, stand still 15s.";
    }
}
