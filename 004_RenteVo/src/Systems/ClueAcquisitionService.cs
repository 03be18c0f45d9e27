using System;
using System.Collections.Generic;
using System.Linq;
using RenteVo.Config;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Systems
{
    /// <summary>
    /// Grants scroll clues for the drop handlers and probes: picks a clue from a drop tag's pool
    /// (skipping rituals on acquisition cooldown and, when duplicates are off, clues the player has
    /// seen) and drops a ritual scroll carrying it. Picking the scroll up records the discovery.
    /// </summary>
    public class ClueAcquisitionService
    {
        private readonly ICoreServerAPI sapi;
        private readonly RitualConfig config;
        private readonly ScrollClueRegistry clues;
        private readonly ScrollUniquenessTracker uniqueness;
        private readonly ClueCooldownTracker cooldown;

        public ClueAcquisitionService(ICoreServerAPI sapi, RitualConfig config, ScrollClueRegistry clues,
            ScrollUniquenessTracker uniqueness, ClueCooldownTracker cooldown)
        {
            this.sapi = sapi;
            this.config = config;
            this.clues = clues;
            this.uniqueness = uniqueness;
            this.cooldown = cooldown;
        }

        bool OnCooldown(string uid, string clueId)
        {
            string ritualId = clues.Get(clueId)?.RitualId;
            return !string.IsNullOrEmpty(ritualId) && config.ClueAcquisitionCooldownHours > 0
                && cooldown.GetRemainingHours(uid, ritualId, sapi.World.Calendar.TotalHours, config.ClueAcquisitionCooldownHours) > 0;
        }

        /// <summary>Drops a scroll of a clue from the tag's pool at pos; the clue id, or null when none is grantable.</summary>
        public string TryGrantClue(IPlayer player, string dropTag, Vec3d pos)
        {
            var pool = clues.GetClueIdPoolForDropTag(dropTag).Where(id => !OnCooldown(player.PlayerUID, id)).ToList();
            string clueId = config.PreventDuplicateScrolls
                ? uniqueness.PickUnseen(sapi.World.Rand, player.PlayerUID, pool)
                : pool.Count == 0 ? null : pool[sapi.World.Rand.Next(pool.Count)];
            if (clueId == null) return null;
            return SpawnScroll(clueId, pos) ? clueId : null;
        }

        /// <summary>Drops a scroll of one named clue at pos; bypassCooldown skips the acquisition cooldown.</summary>
        public bool TryGrantSpecificClue(IPlayer player, string clueId, Vec3d pos, bool bypassCooldown)
        {
            if (clues.Get(clueId) == null) return false;
            if (!bypassCooldown && OnCooldown(player.PlayerUID, clueId)) return false;
            return SpawnScroll(clueId, pos);
        }

        bool SpawnScroll(string clueId, Vec3d pos)
        {
            var item = sapi.World.GetItem(new AssetLocation("rentevo", "ritual-scroll"));
            if (item == null)
            {
                sapi.Logger.Error("[RenteVo] Clue grant: item 'rentevo:ritual-scroll' is not loaded.");
                return false;
            }
            var stack = new ItemStack(item, 1);
            stack.Attributes.SetString("ritualClueId", clueId);
            sapi.World.SpawnItemEntity(stack, pos);
            return true;
        }
    }
}
