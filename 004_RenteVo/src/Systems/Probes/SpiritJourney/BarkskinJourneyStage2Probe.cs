/*
 * Stage 2 of the Barkskin spirit journey: after a hit from a non-player entity while the stage
 * conditions hold, the player must stay seated for 20 s. OnDamageTaken arms a stored damage flag
 * and restarts the sit timer. OnTick only advances the timer while conditions pass, the flag is
 * armed, the player is seated and has a health behavior. It sets the threshold once the timer
 * reports 20 s. Both methods share the per-player ClueProbeState entries under the "s2_" prefix. A
 * conditions failure on any tick also clears the damage flag, so a fresh hit is needed once
 * conditions return.
 */
using RenteVo.Totem;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.SpiritJourney
{
    /// <summary>
    /// Stage 2 owned probe for Barkskin.
    /// English: Cold forest + last quarter moon. After taking damage from a hostile mob
    /// (not self/environment), the player must sit without healing for 20 continuous seconds.
    /// </summary>
    public class BarkskinJourneyStage2Probe : SpiritJourneyStateProbe, IDamageTakenProbe
    {
        private const double REQUIRED_SIT_SECONDS = 20.0;
        private const string KEY_DAMAGE_TAKEN = "s2_damage_taken";
        /// <summary>
        /// Its keys use the same "s2_" prefix as KEY_DAMAGE_TAKEN, so every value this stage stores
        /// sits under one prefix in the player's state.
        /// </summary>
        private readonly NoHealSitTimer _sitTimer = new("s2_");

        public BarkskinJourneyStage2Probe() : base("barkskin", stageIndex: 2, includeDamageConditions: true) { }

        public override void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours)
        {
            string playerUid = player.PlayerUID;

            if (!EvaluateAndSetFlag(player, state))
            {
                // Clearing the flag here means a hit taken before conditions lapsed no longer
                // counts. The player must be struck again after conditions return before sitting
                // can count.
                state.Set(playerUid, KEY_DAMAGE_TAKEN, 0.0);
                _sitTimer.OnTickNotSitting(playerUid, state);
                return;
            }

            // The flag is stored as a double, so "armed" means at least 1.0. OnDamageTaken writes
            // exactly 1.0.
            if (state.Get(playerUid, KEY_DAMAGE_TAKEN, 0.0) < 1.0)
            {
                _sitTimer.OnTickNotSitting(playerUid, state);
                return;
            }

            if (!SpiritJourneyEvaluator.IsSeated(player.Entity))
            {
                _sitTimer.OnTickNotSitting(playerUid, state);
                return;
            }

            // Without a health behavior there is no health value to pass to the timer, so the tick
            // counts as not sitting.
            var health = player.Entity.GetBehavior<Vintagestory.GameContent.EntityBehaviorHealth>();
            if (health == null)
            {
                _sitTimer.OnTickNotSitting(playerUid, state);
                return;
            }

            float currentHealth = health.Health;
            // The current health goes to the timer each tick along with the tick length. The 20 s
            // comparison uses only the timer's stored elapsed value.
            _sitTimer.OnTickSitting(currentHealth, deltaSeconds, playerUid, state);

            if (_sitTimer.HasReached(playerUid, state, REQUIRED_SIT_SECONDS))
            {
                SetThresholdMet(playerUid, state);
            }
        }

        public void OnDamageTaken(IServerPlayer player, float damage, Vintagestory.API.Common.DamageSource damageSource,
            float healthAfter, float maxHealth, ClueProbeState state)
        {
            string playerUid = player.PlayerUID;

            // The stored flag is checked first. A fresh evaluation runs only when it is off, which
            // covers a hit landing before any tick has stored a passing result.
            if (!AreConditionsMet(playerUid, state) &&
                !EvaluateStageConditions(player.Entity, player.Entity.World).AllPassed)
            {
                return;
            }

            // Hits without a source entity are ignored, and so are hits whose source is a player.
            // Only damage from some other entity arms the flag.
            if (damageSource.SourceEntity == null)
                return;

            if (damageSource.SourceEntity is Vintagestory.API.Common.EntityPlayer)
                return;

            state.Set(playerUid, KEY_DAMAGE_TAKEN, 1.0);
            // Each qualifying hit restarts the sit timer, so a second hit at 15 s into a sit
            // starts the 20 s over.
            _sitTimer.Reset(playerUid, state);
        }

        public override string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            // A met threshold takes precedence over the other messages. Otherwise the output
            // reads, for example, "12.3/20s" when elapsed is 12.345.
            if (state.Get(playerUid, KEY_THRESHOLD_MET, 0.0) >= 1.0)
                return "threshold met (pending advancement)";

            bool conditionsMet = AreConditionsMet(playerUid, state);
            bool hasDamage = state.Get(playerUid, KEY_DAMAGE_TAKEN, 0.0) >= 1.0;
            double elapsed = _sitTimer.GetElapsed(playerUid, state);

            if (!conditionsMet)
                return "conditions not met — need cold forest (<8°C, density>0.55) + last quarter moon";
            if (!hasDamage)
                return "conditions met — awaiting damage from hostile mob";
            return $"damage taken — sitting without healing: {elapsed:F1}/{REQUIRED_SIT_SECONDS:F0}s";
        }

        public override string GetTestRecipe() =>
            "Take a hit from a mob, then sit 20s without healing (no eating/salves).";
    }
}
