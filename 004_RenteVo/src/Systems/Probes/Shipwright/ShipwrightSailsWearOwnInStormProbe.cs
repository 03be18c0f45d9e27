using System.Collections.Generic;
using RenteVo.Config;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using RenteVo.Compat;
using RenteVo.Util;

namespace RenteVo.Systems.Probes.Shipwright
{
    /// <summary>
    /// Sails step 3 storm-dwell probe. It accumulates the seconds a player spends
    /// with the local wind speed at or above the configured storm threshold while
    /// wearing at least one clothing piece they crafted themselves.
    /// Leaving either condition resets the dwell counter.
    /// </summary>
    public class ShipwrightSailsWearOwnInStormProbe : IClueProbe, IAdvancementCooldownOverride
    {
        /// <summary>
        /// The threshold only passes while the player has completed exactly the previous stage,
        /// which is stage 2. It never passes before that stage or after it.
        /// </summary>
        private const int INTENDED_ACTION_STAGE = 3;
        private const string KEY_SECONDS = "stormDwellSeconds";
        // Attribute key that marks a crafted item with its crafter's UID. The
        // probe reads it from the slot itself instead of matching item codes,
        // so it covers any clothing the player can craft.
        public const string CRAFTER_UID_ATTR = "crafterUid";
        /// <summary>
        /// These keys hold the last observed wear flag and wind speed. They are read only by
        /// GetProgressSummary, so the summary can show why dwell is not growing.
        /// </summary>
        private const string KEY_LAST_WEAR_FLAG = "lastWearFlag";
        private const string KEY_LAST_WIND = "lastWind";

        private readonly RitualConfig config;

        public string ClueId => "shipwright-sails";
        public string RitualId => "shipwright-ritual";
        public bool IsInitialTrigger => false;
        public bool RequiresTick => true;

        // No cooldown override.
        public float CooldownHoursOverride => 0f;

        public ShipwrightSailsWearOwnInStormProbe(RitualConfig config)
        {
            this.config = config;
        }

        /// <summary>
        /// Runs on every tick. The wear flag and wind speed are always recorded, even when the
        /// dwell counter is reset, so the summary reflects the latest observation.
        /// </summary>
        public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours)
        {
            bool wearing = IsWearingOwnCrafted(player);
            float wind = GetWindSpeedAtPlayer(player);

            // Persist the last observed state for the progress summary.
            state.Set(player.PlayerUID, KEY_LAST_WEAR_FLAG, wearing ? 1.0 : 0.0);
            state.Set(player.PlayerUID, KEY_LAST_WIND, wind);

            // Verbose character-inventory dump, opt-in via VerboseLogging.
            // Fires only when the player is NOT wearing own gear, and logs only
            // when the dump differs from the last one logged for that player.
            if (!wearing && RenteVoModSystem.Config.VerboseLogging)
            {
                string dump = DumpCharacterSlots(player);
                // This logs on the first dump for a player or whenever the dump changes. An
                // unchanged inventory therefore logs once, not once per tick.
                if (!lastLoggedDumpByPlayer.TryGetValue(player.PlayerUID, out string? prior) || prior != dump)
                {
                    lastLoggedDumpByPlayer[player.PlayerUID] = dump;
                    // If the entity or its API is missing, the dump is still cached but nothing is
                    // logged.
                    var apiSrv = player.Entity?.Api as ICoreServerAPI;
                    var plogger = apiSrv?.Logger;
                    if (plogger != null)
                    {
                        ModLog.Debug(plogger, $"Sails-s3 charDump player={player.PlayerName} " +
                            $"uid={player.PlayerUID} slots=[{dump}]");
                    }
                }
            }

            // The wind comparison is inclusive, so a wind exactly at the threshold counts as
            // storm.
            bool conditionsMet = wind >= config.SailsStormWindThreshold;

            // Accumulate dwell only while BOTH conditions are met.
            if (wearing && conditionsMet)
            {
                // Dwell accumulates real seconds per tick. For example, with ten ticks of 0.5 s
                // the counter reaches 5.0.
                state.Add(player.PlayerUID, KEY_SECONDS, deltaSeconds);
            }
            else
            {
                // Reset on condition-breach — player takes off own gear or leaves the storm.
                state.Set(player.PlayerUID, KEY_SECONDS, 0.0);
            }
        }

        private bool IsConditionsCurrentlyMet(IServerPlayer player)
        {
            if (!IsWearingOwnCrafted(player)) return false;
            float wind = GetWindSpeedAtPlayer(player);
            return wind >= config.SailsStormWindThreshold;
        }

        /// <summary>
        /// True if the character inventory contains at least one item this player
        /// crafted: either its code is in ClothingCraftStampPatch's tracking set for
        /// the player, or the item carries the crafter-UID attribute for this player.
        /// </summary>
        private static bool IsWearingOwnCrafted(IServerPlayer player)
        {
            // A missing character inventory counts as not wearing own gear.
            IInventory charInv = player.InventoryManager.GetOwnInventory("character");
            if (charInv == null) return false;

            string playerUid = player.PlayerUID;
            foreach (ItemSlot slot in charInv)
            {
                ItemStack? stack = slot?.Itemstack;
                if (stack?.Collectible == null) continue;

                // Path 1: code in tracking set.
                string? code = stack.Collectible.Code?.ToShortString();
                // The first matching slot wins. Slots are checked by tracked code first, and only
                // then by the stamp on the item.
                if (!string.IsNullOrEmpty(code) && ClothingCraftStampPatch.HasCraftedCode(playerUid, code!))
                    return true;

                // Path 2: attribute-stamp on the item itself.
                if (stack.Attributes != null)
                {
                    // The stamp must equal this player's UID exactly. An item stamped by another
                    // player does not count.
                    string stampedUid = stack.Attributes.GetString(CRAFTER_UID_ATTR, null!);
                    if (!string.IsNullOrEmpty(stampedUid) && stampedUid == playerUid)
                        return true;
                }
            }
            return false;
        }

        // Last character-slot dump logged per player, so unchanged dumps are not re-logged.
        private static readonly Dictionary<string, string> lastLoggedDumpByPlayer = new();

        /// <summary>
        /// Diagnostic dump of the item codes and crafter stamps currently in the
        /// character slots.
        /// </summary>
        private static string DumpCharacterSlots(IServerPlayer player)
        {
            IInventory charInv = player.InventoryManager.GetOwnInventory("character");
            // These sentinel strings keep the dump non-empty, so "no inventory" and "empty
            // inventory" log as different dumps.
            if (charInv == null) return "no charInv";
            var parts = new System.Collections.Generic.List<string>();
            foreach (ItemSlot slot in charInv)
            {
                ItemStack? stack = slot?.Itemstack;
                if (stack == null) continue;
                string code = stack.Collectible?.Code?.ToShortString() ?? "<null>";
                string stamp = stack.Attributes?.GetString(CRAFTER_UID_ATTR, null!) ?? "";
                parts.Add(string.IsNullOrEmpty(stamp) ? $"{code}[no-uid]" : $"{code}[uid={stamp}]");
            }
            return parts.Count == 0 ? "(empty)" : string.Join(", ", parts);
        }

        /// <summary>
        /// Read the local wind vector at the player's position and return its length.
        /// </summary>
        private static float GetWindSpeedAtPlayer(IServerPlayer player)
        {
            var entity = player.Entity;
            if (entity?.World == null) return 0f;
            var blockPos = entity.Pos.AsBlockPos;
            var windVec = entity.World.BlockAccessor.GetWindSpeedAt(blockPos);
            // The speed is the length of the wind vector at the player's block. A missing entity
            // or world reads as 0, which is below any positive threshold.
            return (float)windVec.Length();
        }

        public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
        {
            if (currentActionStages != INTENDED_ACTION_STAGE - 1) return false;
            double seconds = state.Get(player.PlayerUID, KEY_SECONDS, 0.0);
            // This is inclusive. With a 30 s requirement, a dwell of exactly 30.0 s passes.
            return seconds >= config.SailsStormDwellSeconds;
        }

        public void ResetProgress(string playerUid, ClueProbeState state)
        {
            // This clears every key for the player, not only the dwell counter.
            state.ResetPlayer(playerUid);
        }

        public string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            double s = state.Get(playerUid, KEY_SECONDS, 0.0);
            bool wearing = state.Get(playerUid, KEY_LAST_WEAR_FLAG, 0.0) > 0.5;
            double wind = state.Get(playerUid, KEY_LAST_WIND, 0.0);
            return $"{s:F1}/{config.SailsStormDwellSeconds:F0}s in storm (own gear)" +
                   $" [wearing_own={wearing}, wind={wind:F2}/{config.SailsStormWindThreshold:F2}]";
        }
    }
}
