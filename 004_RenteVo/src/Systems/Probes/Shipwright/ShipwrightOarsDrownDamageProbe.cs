/*
 * Marks a player once they take suffocation damage, and reports the step as met only while the
 * player is at action stage 3, the stage just below this probe's stage 4. The damage hook writes a
 * 1.0 flag into the per-player state. The threshold check and the summary read it back with a 0.0
 * default, so a player with no record counts as not done.
 */
using System;
using RenteVo.Config;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.Shipwright
{
    /// <summary>
    /// Stage 3 → Stage 4 (Clue "to feel the fish you must be still"): the player takes
    /// suffocation (drowning) damage.
    /// </summary>
    public class ShipwrightOarsDrownDamageProbe : IClueProbe, IDamageTakenProbe, IAdvancementCooldownOverride
    {
        private const int INTENDED_ACTION_STAGE = 4;
        private const string KEY_DROWNED = "drowned";

        public string ClueId => "shipwright-oars";
        public string RitualId => "shipwright-ritual";
        public bool IsInitialTrigger => false;
        public bool RequiresTick => false;
        public float CooldownHoursOverride => 0f;

        public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours) { }

        public void OnDamageTaken(IServerPlayer player, float damage, DamageSource damageSource,
                                  float healthAfter, float maxHealth, ClueProbeState state)
        {
            // Damage with no source, or of any type other than Suffocation, leaves the flag as it
            // is. The flag is never cleared here, so drowning at an earlier stage still counts
            // once stage 3 is reached.
            if (damageSource == null) return;
            if (damageSource.Type != EnumDamageType.Suffocation) return;
            state.Set(player.PlayerUID, KEY_DROWNED, 1.0);
        }

        public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
        {
            return currentActionStages == INTENDED_ACTION_STAGE - 1
                && state.Get(player.PlayerUID, KEY_DROWNED, 0.0) > 0.5;
        }

        public void ResetProgress(string playerUid, ClueProbeState state) { state.ResetPlayer(playerUid); }

        public string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            return state.Get(playerUid, KEY_DROWNED, 0.0) > 0.5
                ? "drowning damage taken"
                : "awaiting drown-damage";
        }
    }
}
