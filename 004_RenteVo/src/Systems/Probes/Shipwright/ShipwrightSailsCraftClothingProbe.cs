using RenteVo.Config;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.Shipwright
{
    /// <summary>
    /// Shipwright Stage 1 → Stage 2 (Clue "the strands"): the player crafts a piece of clothing.
    /// Any clothing craft reported by the event source counts.
    /// 
    /// WHY no specific asset match: the chain's lesson is "you are becoming equipped" — not
    /// "you must craft one specific recipe".
    /// </summary>
    public class ShipwrightSailsCraftClothingProbe : IClueProbe, IClothingCraftProbe, IAdvancementCooldownOverride
    {
        private const int INTENDED_ACTION_STAGE = 2;
        private const string KEY_CRAFTED = "crafted";

        public string ClueId => "shipwright-sails";
        public string RitualId => "shipwright-ritual";
        public bool IsInitialTrigger => false;
        public bool RequiresTick => false;
        public float CooldownHoursOverride => 0f;

        public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours) { }

        /// <summary>
        /// The crafted stack is not inspected. Whatever the event source reports as clothing sets
        /// the flag.
        /// </summary>
        public void OnClothingCrafted(IServerPlayer player, ItemStack craftedStack, ClueProbeState state)
        {
            // The flag stays set until ResetProgress, so crafting before stage 1 still counts once
            // the player arrives.
            state.Set(player.PlayerUID, KEY_CRAFTED, 1.0);
        }

        public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
        {
            // The flag only counts while the player is exactly at sails stage 1.
            return currentActionStages == INTENDED_ACTION_STAGE - 1
                && state.Get(player.PlayerUID, KEY_CRAFTED, 0.0) > 0.5;
        }

        public void ResetProgress(string playerUid, ClueProbeState state) { state.ResetPlayer(playerUid); }

        public string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            return state.Get(playerUid, KEY_CRAFTED, 0.0) > 0.5
                ? "wearable crafted"
                : "awaiting wearable craft";
        }
    }
}
