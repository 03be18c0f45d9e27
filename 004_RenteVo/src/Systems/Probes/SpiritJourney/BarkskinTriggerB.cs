/*
 * Initial trigger B for the Barkskin journey: each damage event, with no filter on source, amount
 * or remaining health, rolls a 0.001 chance through SpiritJourneyConfig.ShouldDrop. A passing roll
 * stores a triggered flag that IsThresholdMet later reads. OnTick is empty, so the flag can only
 * be set from OnDamageTaken.
 */
using RenteVo.Config;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.SpiritJourney
{
    /// <summary>
    /// Trigger path B (Stage 0): Natural survival.
    /// English: Rare spirit awakens during any damage survival (0.1% chance per hit).
    /// </summary>
    public class BarkskinTriggerB : IClueProbe, IDamageTakenProbe
    {
        public string ClueId => "barkskin-journey";
        public string RitualId => "totem-journey-barkskin";
        public bool IsInitialTrigger => true;
        public bool RequiresTick => false;

        private const string KEY_TRIGGERED = "triggered";
        private const double DROP_CHANCE = 0.001;
        /// <summary>
        /// Each instance seeds its own Random, and it is used only for the drop roll.
        /// </summary>
        private readonly System.Random rng = new System.Random();

        public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours) { }

        public void OnDamageTaken(IServerPlayer player, float damage, DamageSource damageSource,
            float healthAfter, float maxHealth, ClueProbeState state)
        {
            // Every damage event gets an independent roll. Once the flag is set, further passing
            // rolls simply write 1.0 again.
            if (!SpiritJourneyConfig.ShouldDrop(rng, DROP_CHANCE))
                return;
            state.Set(player.PlayerUID, KEY_TRIGGERED, 1.0);
        }

        public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
        {
            // currentActionStages is ignored. Any stored value of 1.0 or more counts as triggered.
            return state.Get(player.PlayerUID, KEY_TRIGGERED, 0.0) >= 1.0;
        }

        /// <summary>
        /// Wipes all of this player's entries in the given state, which returns the trigger to
        /// awaiting.
        /// </summary>
        public void ResetProgress(string playerUid, ClueProbeState state) => state.ResetPlayer(playerUid);

        public string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            if (state.Get(playerUid, KEY_TRIGGERED, 0.0) < 1.0)
                return "awaiting any damage survival (0.1% chance)";
            return "triggered (pending advancement)";
        }
    }
}
