/*
 * Counts wood items a player drops that end up in a liquid block within a settle window, and marks
 * the step met at action stage 0 once the count reaches the configured number. Dropping a wood
 * stack queues the entity id, with an expiry time, in a static per-player list. Each tick walks
 * that list: it discards expired or vanished entities and adds the stack size of any entity now in
 * liquid to the persisted count.
 */
using System;
using System.Collections.Generic;
using RenteVo.Config;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.Shipwright
{
    /// <summary>
    /// Shipwright Stage 0 (Clue "How does one even touch water?"): player throws wood into a body
    /// of water. We listen for ItemDropped events recording the spawned EntityItem and a settle
    /// timestamp; on subsequent ticks we check whether the EntityItem is in water.
    /// 
    /// WHY the settle window: a dropped item that never reaches water would otherwise stay tracked
    /// forever. The expiry timestamp guarantees no leak.
    /// </summary>
    public class ShipwrightOarsThrowWoodProbe : IClueProbe, IItemDropProbe, IAdvancementCooldownOverride
    {
        // Static: probes are shared singletons across all players; per-player tracking via UID key.
        private static readonly Dictionary<string, List<(long entityId, double decayAt)>> pendingByPlayer
            = new();

        private const int INTENDED_ACTION_STAGE = 1;
        private const string KEY_COUNT = "waterLandedCount";

        private readonly RitualConfig config;
        public ShipwrightOarsThrowWoodProbe(RitualConfig config) => this.config = config;

        public string ClueId => "shipwright-oars";
        public string RitualId => "shipwright-ritual";
        public bool IsInitialTrigger => false;
        public bool RequiresTick => true;
        public float CooldownHoursOverride => 0f;

        public void OnItemDropped(IServerPlayer player, Vintagestory.API.Common.ItemStack stack,
                                   Vintagestory.API.Common.Entities.Entity droppedEntity,
                                   ClueProbeState state)
        {
            // Drops with no stack or no spawned entity are not tracked, and neither are non-wood
            // items.
            if (stack == null || droppedEntity == null) return;
            if (!IsWoodStack(stack)) return;

            var playerUid = player.PlayerUID;
            if (!pendingByPlayer.TryGetValue(playerUid, out var list))
            {
                list = new List<(long, double)>();
                pendingByPlayer[playerUid] = list;
            }
            // Game-time seconds from the world's millisecond clock. With a 10 s window, a drop at
            // 120.0 s is watched until 130.0 s.
            var nowGameSec = player.Entity.World.ElapsedMilliseconds / 1000.0;
            list.Add((droppedEntity.EntityId, nowGameSec + config.OarsWaterWoodSettleWindowSeconds));
        }

        /// <summary>
        /// Matches only by code-path prefix, ignoring case, so "planks-oak" counts as wood but
        /// "stick" does not.
        /// </summary>
        private static bool IsWoodStack(Vintagestory.API.Common.ItemStack stack)
        {
            var path = stack.Collectible?.Code?.Path;
            if (string.IsNullOrEmpty(path)) return false;
            return path.StartsWith("log-",      StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("plank",     StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("firewood",  StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("debarkedlog", StringComparison.OrdinalIgnoreCase);
        }

        public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours)
        {
            var playerUid = player.PlayerUID;
            if (!pendingByPlayer.TryGetValue(playerUid, out var list)) return;
            if (list.Count == 0) return;

            var nowGameSec = player.Entity.World.ElapsedMilliseconds / 1000.0;
            var current = state.Get(playerUid, KEY_COUNT, 0);

            // Walking from the end lets RemoveAt delete the current entry without shifting entries
            // still to be visited.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var (entityId, decayAt) = list[i];
                // Expiry is checked first, so an item that reaches liquid after its deadline is
                // discarded uncounted.
                if (nowGameSec > decayAt)
                {
                    list.RemoveAt(i); // expired — never reached water in time
                    continue;
                }

                var entity = player.Entity.World.GetEntityById(entityId);
                if (entity == null)
                {
                    list.RemoveAt(i); // despawned — leak guard
                    continue;
                }

                if (IsEntityInWater(entity))
                {
                    // Adds the stack size, falling back to 1 for a non-item entity or a missing
                    // stack. For example, 4 logs settling onto a count of 2 gives 6.
                    var stackSize = (entity as Vintagestory.API.Common.EntityItem)?.Itemstack?.StackSize ?? 1;
                    current += stackSize;
                    list.RemoveAt(i);
                }
            }

            state.Set(playerUid, KEY_COUNT, current);
        }

        /// <summary>
        /// Checks the fluid layer of the block the entity currently occupies for a liquid.
        /// </summary>
        private static bool IsEntityInWater(Vintagestory.API.Common.Entities.Entity entity)
        {
            // Floor rather than a cast keeps negative coordinates in the right block: X = -0.3
            // maps to -1, not 0.
            var pos = entity.Pos;
            var world = entity.World;
            if (world == null) return false;
            var blockPos = new BlockPos((int)Math.Floor(pos.X), (int)Math.Floor(pos.Y), (int)Math.Floor(pos.Z), pos.Dimension);
            var block = world.BlockAccessor.GetBlock(blockPos, Vintagestory.API.Common.BlockLayersAccess.Fluid);
            // Any liquid in the fluid layer counts, not only water.
            return block != null && block.IsLiquid();
        }

        public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
        {
            return currentActionStages == INTENDED_ACTION_STAGE - 1
                && state.Get(player.PlayerUID, KEY_COUNT, 0) >= config.OarsWaterWoodCountPerStep;
        }

        public void ResetProgress(string playerUid, ClueProbeState state)
        {
            state.ResetPlayer(playerUid);
            // The pending list lives outside ClueProbeState, so it is cleared here as well.
            // Otherwise old drops could still add to the fresh count.
            pendingByPlayer.Remove(playerUid);
        }

        public string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            var n = state.Get(playerUid, KEY_COUNT, 0.0);
            var pending = pendingByPlayer.TryGetValue(playerUid, out var l) ? l.Count : 0;
            return $"{n:F0}/{config.OarsWaterWoodCountPerStep} wood in water (pending watch: {pending})";
        }
    }
}
