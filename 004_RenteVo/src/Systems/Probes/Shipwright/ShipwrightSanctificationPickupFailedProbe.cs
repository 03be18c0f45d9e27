using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.Shipwright
{
    /// <summary>
    /// Sanctification step 1 — observes a player failing to pick up an item
    /// because their inventory is full. Each reported failure is recorded via
    /// OnPickupFailed; once rejected once for this player, the step counts as
    /// fulfilled.
    /// </summary>
    public class ShipwrightSanctificationPickupFailedProbe : IClueProbe, IItemPickupFailedProbe, IAdvancementCooldownOverride
    {
        /// <summary>
        /// The threshold passes only when no stages are completed yet.
        /// </summary>
        private const int INTENDED_ACTION_STAGE = 1;
        private const string KEY_REJECTED = "rejected";

        public string ClueId => "shipwright-sanctification";
        public string RitualId => "shipwright-ritual";
        public bool IsInitialTrigger => false;
        public bool RequiresTick => false;

        // No cooldown override.
        public float CooldownHoursOverride => 0f;

        public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours)
        {
            // No per-tick work; observation is event-driven via OnPickupFailed.
        }

        /// <summary>
        /// The rejected stack is not inspected. Any reported failure marks the step, and repeated
        /// failures change nothing.
        /// </summary>
        public void OnPickupFailed(IServerPlayer player, ItemStack rejectedStack, ClueProbeState state)
        {
            state.Set(player.PlayerUID, KEY_REJECTED, 1.0);
        }

        public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
        {
            if (currentActionStages != INTENDED_ACTION_STAGE - 1) return false;
            // The flag persists until ResetProgress is called, so a rejection seen before stage 0
            // is reached still counts.
            return state.Get(player.PlayerUID, KEY_REJECTED, 0.0) > 0.5;
        }

        public void ResetProgress(string playerUid, ClueProbeState state)
        {
            state.ResetPlayer(playerUid);
        }

        public string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            return state.Get(playerUid, KEY_REJECTED, 0.0) > 0.5
                ? "inventory rejection observed"
                : "awaiting full-inventory rejection";
        }
    }
}
