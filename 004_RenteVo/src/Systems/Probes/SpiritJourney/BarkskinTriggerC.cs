/*
 * Initial trigger C for the Barkskin journey. A damage event of gravity type, whose damage equals
 * at least 75% of max health, rolls a 0.1 chance through SpiritJourneyConfig.ShouldDrop. A passing
 * roll stores a triggered flag that IsThresholdMet reads back. OnTick is empty, so only damage
 * events move this trigger.
 */
using RenteVo.Config;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.SpiritJourney
{
    /// <summary>
    /// Trigger path C (Stage 0): Fall survival.
    /// English: Rare event trigger when player survives a fall (10% chance).
    /// </summary>
    public class BarkskinTriggerC : IClueProbe, IDamageTakenProbe
    {
        public string ClueId => "barkskin-journey";
        public string RitualId => "totem-journey-barkskin";
        public bool IsInitialTrigger => true;
        public bool RequiresTick => false;

        private const string KEY_TRIGGERED = "triggered";
        private const double DROP_CHANCE = 0.1;
        /// <summary>
        /// Compared against the damage of the single hit, not the health left after it.
        /// </summary>
        private const float MIN_DAMAGE_FRACTION = 0.75f;
        private readonly System.Random rng = new System.Random();

        public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours) { }

        public void OnDamageTaken(IServerPlayer player, float damage, DamageSource damageSource,
            float healthAfter, float maxHealth, ClueProbeState state)
        {
            // Only gravity damage qualifies. Any other damage type returns before the health math
            // or the roll.
            if (damageSource.Type != EnumDamageType.Gravity)
                return;

            if (maxHealth <= 0f)
                return;
            // With 15 max health, a 12-damage fall gives 0.8 and passes, while 11 damage gives
            // about 0.733 and is rejected.
            float hpFraction = damage / maxHealth;
            if (hpFraction < MIN_DAMAGE_FRACTION)
                return;

            // The chance roll comes last, so it is spent only on falls that meet the damage
            // fraction.
            if (!SpiritJourneyConfig.ShouldDrop(rng, DROP_CHANCE))
                return;

            state.Set(player.PlayerUID, KEY_TRIGGERED, 1.0);
        }

        public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
        {
            // currentActionStages plays no part here. The stored flag alone decides.
            return state.Get(player.PlayerUID, KEY_TRIGGERED, 0.0) >= 1.0;
        }

        public void ResetProgress(string playerUid, ClueProbeState state) => state.ResetPlayer(playerUid);

        public string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            if (state.Get(playerUid, KEY_TRIGGERED, 0.0) < 1.0)
                return "awaiting 75%+ HP fall survival (10% chance)";
            return "triggered (pending advancement)";
        }
    }
}
