/*
 * Initial trigger A for the Barkskin journey, with no tick work. Each damage event is checked
 * against four gates: remaining health under 30% of max, worldgen rainfall of at least 0.6, and
 * forest density of at least 0.5, all read from the climate at the player's block. Only after
 * those pass does it roll a chance through SpiritJourneyConfig. A passing roll stores a triggered
 * flag that IsThresholdMet reads back.
 */
using RenteVo.Config;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.SpiritJourney
{
    /// <summary>
    /// Trigger path A (Stage 0): Near-death in wet forest.
    /// English: HP drops below 30% from any source in wet, dense forest.
    /// </summary>
    public class BarkskinTriggerA : IClueProbe, IDamageTakenProbe
    {
        public string ClueId => "barkskin-journey";
        public string RitualId => "totem-journey-barkskin";
        public bool IsInitialTrigger => true;
        public bool RequiresTick => false;

        private const string KEY_TRIGGERED = "triggered";
        /// <summary>
        /// Passed to ShouldDrop together with this instance's own Random.
        /// </summary>
        private const double DROP_CHANCE = 1.0;
        private const float HP_THRESHOLD_FRACTION = 0.3f;
        private const float MIN_WORLDGEN_RAINFALL = 0.6f;
        private const float MIN_FOREST_DENSITY = 0.5f;

        private readonly System.Random rng = new System.Random();

        public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours) { }

        public void OnDamageTaken(IServerPlayer player, float damage, DamageSource damageSource,
            float healthAfter, float maxHealth, ClueProbeState state)
        {
            // A zero or negative max health would make the fraction meaningless, so such events
            // are ignored.
            if (maxHealth <= 0f)
                return;

            float hpFraction = healthAfter / maxHealth;
            // The fraction comes from health after the hit. With 15 max health, 4 remaining gives
            // 0.267 and passes, while 4.5 gives exactly 0.3 and is rejected.
            if (hpFraction >= HP_THRESHOLD_FRACTION)
                return;

            var pos = player.Entity.Pos.AsBlockPos;
            // Climate is sampled as current values at the player's block position, not at the
            // damage source.
            var climate = player.Entity.World.BlockAccessor.GetClimateAt(pos, EnumGetClimateMode.NowValues, 0.0);
            if (climate == null)
                return;

            if (climate.WorldgenRainfall < MIN_WORLDGEN_RAINFALL)
                return;

            if (climate.ForestDensity < MIN_FOREST_DENSITY)
                return;

            // The roll happens only after every environmental check passes, so it is never spent
            // on a hit that could not trigger.
            if (!SpiritJourneyConfig.ShouldDrop(rng, DROP_CHANCE))
                return;

            state.Set(player.PlayerUID, KEY_TRIGGERED, 1.0);
        }

        public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
        {
            // currentActionStages is not used. The result depends only on the stored flag.
            return state.Get(player.PlayerUID, KEY_TRIGGERED, 0.0) >= 1.0;
        }

        /// <summary>
        /// Clears every value this state holds for the player, not just the triggered flag.
        /// </summary>
        public void ResetProgress(string playerUid, ClueProbeState state) => state.ResetPlayer(playerUid);

        public string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            if (state.Get(playerUid, KEY_TRIGGERED, 0.0) < 1.0)
                return "awaiting near-death (<30% HP) in wet forest";
            return "triggered (pending advancement)";
        }
    }
}
