using System;
using RenteVo.Config;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.Shipwright
{
    /// <summary>
    /// Shipwright Stage 1 (Clue "the strands"): the player gathers fibre for sails.
    /// This probe observes two event surfaces:
    ///   - OnBlockEvent (scythe on a weavable fibre plant — flax, cattail, etc.)
    ///   - OnItemPickup (the player picks up an item whose code contains "flax")
    /// </summary>
    public class ShipwrightSailsFlaxHarvestProbe : IClueProbe, IBlockEventProbe, IItemPickupProbe, IAdvancementCooldownOverride
    {
        private const int INTENDED_ACTION_STAGE = 1;
        private const string KEY_HARVESTED = "harvested";
        // WHY case-insensitive fragment match rather than a constant asset path:
        //   fibre plants from different asset domains share these fragments in their paths; the
        //   scythe-only filter narrows the match to intentional harvesting. A 5-element whitelist
        //   (flax, coopersreed, papyrus, tule, cattail) covers the realistic repertoire.
        private static readonly string[] WeavablePlantFragments =
        {
            "flax",
            "coopersreed",
            "papyrus",
            "tule",
            "cattail"
        };

        // WHY only-flax-item filter in OnItemPickup (not "any fibre item"):
        //   "flax" specifically is what the chain's stage 1 narrative intends; a broad match
        //   would let unrelated fibre pickups trigger it.
        private const string FLAX_ITEM_FRAGMENT = "flax";

        public string ClueId => "shipwright-sails";
        public string RitualId => "shipwright-ritual";
        public bool IsInitialTrigger => false;
        public bool RequiresTick => false;
        public float CooldownHoursOverride => 0f;

        public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours) { }

        public void OnBlockEvent(IServerPlayer player, BlockPos pos, bool isMining,
                                  Block brokenBlock, ClueProbeState state)
        {
            // The held-item check is the load-bearing constraint — without it, hand-mining a
            // plant that happens to share the fragment would tag the player.
            var path = brokenBlock?.Code?.Path;
            var holdingScythe = IsHoldingScythe(player);
            // All three conditions must hold: a break (isMining), a scythe in the active slot, and
            // a fibre-plant path.
            var harvestedNow = isMining && holdingScythe && IsWeavablePlant(path);

            // Every block event overwrites the flag, so it reflects only the latest block event,
            // matching or not.
            state.Set(player.PlayerUID, KEY_HARVESTED, harvestedNow ? 1.0 : 0.0);
        }

        /// <summary>
        /// Matches the broken block against the weavable-plant fragment whitelist, case-insensitively.
        /// </summary>
        private static bool IsWeavablePlant(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            foreach (var fragment in WeavablePlantFragments)
            {
                if (path.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True when the player's active hotbar item has a code path starting with "scythe".
        /// Null-safe along the whole access chain.
        /// </summary>
        private static bool IsHoldingScythe(IServerPlayer player)
        {
            var stack = player?.InventoryManager?.ActiveHotbarSlot?.Itemstack;
            if (stack == null) return false;
            var path = stack.Collectible?.Code?.Path;
            if (string.IsNullOrEmpty(path)) return false;
            // Only the active hotbar slot is inspected. A scythe held in any other slot does not
            // count.
            return path.StartsWith("scythe", StringComparison.OrdinalIgnoreCase);
        }

        public void OnItemPickup(IServerPlayer player, ItemStack stack, ClueProbeState state)
        {
            var path = stack?.Collectible?.Code?.Path;
            // The match is anywhere in the path and ignores case.
            var holdingFlax = !string.IsNullOrEmpty(path)
                           && path.IndexOf(FLAX_ITEM_FRAGMENT, StringComparison.OrdinalIgnoreCase) >= 0;
            // Like block events, every pickup overwrites the same flag, so the latest pickup or
            // block event decides it.
            state.Set(player.PlayerUID, KEY_HARVESTED, holdingFlax ? 1.0 : 0.0);
        }

        public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
        {
            // Both event paths share one flag, and either one is enough at the first sails stage.
            return currentActionStages == INTENDED_ACTION_STAGE - 1
                && state.Get(player.PlayerUID, KEY_HARVESTED, 0.0) > 0.5;
        }

        public void ResetProgress(string playerUid, ClueProbeState state) { state.ResetPlayer(playerUid); }

        public string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            return state.Get(playerUid, KEY_HARVESTED, 0.0) > 0.5
                ? "fibre plant harvested / flax in hand"
                : "awaiting scythe-on-fibre-plant break or flax pickup";
        }
    }
}
