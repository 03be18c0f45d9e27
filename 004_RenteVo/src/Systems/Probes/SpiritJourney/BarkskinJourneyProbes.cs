// Barkskin — Spirit Journey probes
//
// Stage 0: stage conditions met + damage from a non-player attacker → threshold met.
// Stage 1: stage conditions met + damage from ≥2 distinct non-player attackers → threshold met.
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.SpiritJourney
{
    // ----------------------------------------------------------------
    // Stage 0: Arm Barkskin marking.
    // ----------------------------------------------------------------
    public class BarkskinJourneyStage0Probe : SpiritJourneyStateProbe, IDamageTakenProbe
    {
        public BarkskinJourneyStage0Probe() : base("barkskin", 0, conditionsAreDimmers: true) { }

        /// <summary>
        /// Refreshes the stored conditions flag each tick; OnDamageTaken reads that flag through
        /// AreConditionsMet.
        /// </summary>
        public override void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours)
        {
            EvaluateAndSetFlag(player, state);
        }

        public void OnDamageTaken(
            IServerPlayer player,
            float damage,
            DamageSource damageSource,
            float healthAfter,
            float maxHealth,
            ClueProbeState state)
        {
            // Damage with no source entity, and damage from players, is dropped before any
            // condition work. The damage amount and the remaining health play no part.
            var attacker = damageSource.SourceEntity;

            // Must have an attacker entity.
            if (attacker == null) return;

            // Exclude player-sourced damage
            if (attacker is EntityPlayer) return;

            // A stale unmet flag falls back to a fresh evaluation of the player's current
            // surroundings. That result decides only this hit and is not written back to state.
            if (!AreConditionsMet(player.PlayerUID, state))
            {
                // Re-evaluate inline in case OnTick hasn't fired since conditions changed
                var result = EvaluateStageConditions(player.Entity, player.Entity.World);
                if (!result.AllPassed) return;
            }

            // At stage 0 a single qualifying hit is enough.
            SetThresholdMet(player.PlayerUID, state);
        }

        public override string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            // The threshold is checked first, so a met threshold is reported even if conditions
            // have failed since.
            bool thresholdMet = state.Get(playerUid, KEY_THRESHOLD_MET, 0.0) >= 1.0;
            if (thresholdMet) return "threshold met (pending advancement)";

            bool condsMet = AreConditionsMet(playerUid, state);
            if (!condsMet) return "conditions not met — need forest density > 0.55";

            return "in qualifying forest — awaiting damage from hostile mob";
        }

        public override string GetTestRecipe()
            => "Take damage from a hostile mob and survive.";
    }

    // ----------------------------------------------------------------
    // Stage 1: Commit Barkskin. Requires damage from ≥2 distinct hostile mobs.
    // ----------------------------------------------------------------
    public class BarkskinJourneyStage1Probe : SpiritJourneyStateProbe, IDamageTakenProbe
    {
        private const int REQUIRED_DISTINCT_MOBS = 2;

        // Per-mob-entity-ID set scoped to this probe instance.
        private readonly DistinctMobDamageTracker _mobTracker = new DistinctMobDamageTracker("s1_");

        // Edge-detection: reset set when conditions transition from met → not met.
        private const string KEY_PREV_CONDITIONS_MET = "prev_conds_met";

        public BarkskinJourneyStage1Probe() : base("barkskin", 1, conditionsAreDimmers: true) { }

        public override void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours)
        {
            var uid = player.PlayerUID;
            // The previous flag must be read before EvaluateAndSetFlag replaces the stored
            // conditions; otherwise the transition could not be seen.
            double prevCondsMet = state.Get(uid, KEY_PREV_CONDITIONS_MET, 0.0);
            bool condsNow      = EvaluateAndSetFlag(player, state);

            // Reset mob set when conditions transition from met → not met
            if (prevCondsMet >= 1.0 && !condsNow)
            {
                // Hits are cleared only on a met-to-unmet edge. Example: ticks of met, met, unmet
                // clear once on the third, and later unmet ticks clear nothing more.
                _mobTracker.Reset(uid, state);
            }

            // Stored as 1.0 or 0.0 so the flag fits the same numeric state store as the other
            // values.
            state.Set(uid, KEY_PREV_CONDITIONS_MET, condsNow ? 1.0 : 0.0);
        }

        public void OnDamageTaken(
            IServerPlayer player,
            float damage,
            DamageSource damageSource,
            float healthAfter,
            float maxHealth,
            ClueProbeState state)
        {
            var uid = player.PlayerUID;
            // Unlike stage 0, there is no inline re-evaluation here. Hits that land after
            // conditions become true but before the next tick refreshes the flag are dropped.
            if (!AreConditionsMet(uid, state)) return;

            var attacker = damageSource.SourceEntity;
            if (attacker == null) return;
            if (attacker is EntityPlayer) return;

            // Hits are recorded by the attacker's EntityId.
            long attackerId = attacker.EntityId;

            int distinctCount = _mobTracker.RecordHit(attackerId, uid, state);

            // The threshold needs the count returned by RecordHit to reach REQUIRED_DISTINCT_MOBS.
            if (distinctCount >= REQUIRED_DISTINCT_MOBS)
                SetThresholdMet(uid, state);
        }

        public override string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            bool thresholdMet = state.Get(playerUid, KEY_THRESHOLD_MET, 0.0) >= 1.0;
            if (thresholdMet) return "threshold met (pending advancement)";

            bool condsMet    = AreConditionsMet(playerUid, state);
            // The count is shown even when conditions are unmet, because it is only cleared on a
            // met-to-unmet transition in OnTick.
            int distinctCount = _mobTracker.GetDistinctCount(playerUid, state);

            if (condsMet)
                return $"conditions met — {distinctCount}/{REQUIRED_DISTINCT_MOBS} distinct mob hits";
            return $"conditions not met — {distinctCount}/{REQUIRED_DISTINCT_MOBS} distinct mobs (resets if conditions break)";
        }

        public override string GetTestRecipe()
            => "Get hit by 2 distinct hostile mobs (same mob twice doesn't count).";
    }
}
