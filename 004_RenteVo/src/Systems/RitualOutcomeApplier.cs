/*
 * Turns a ritual's selected outcomes into world changes on the server. ApplyAll walks the list in
 * order and hands each entry to Apply, which logs it and branches on its runtime type. An item
 * grant goes to the initiating player's inventory, or is dropped above the epicentre when that
 * fails. A block transform rewrites matching blocks in a cube around the epicentre, with the
 * radius capped by the caller. Debuff and lore outcomes are only logged, and skipped outcomes are
 * reported through the log delegate.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RenteVo.Systems
{
    /// <summary>
    /// Server-side dispatcher that converts resolved <see cref="OutcomeSpec"/>
    /// entries into actual world/player mutations.
    ///
    ///   grantItem       → handed to the initiating player, or dropped at the
    ///                     epicentre when that fails.
    ///   applyDebuff     → logged only (pending BehaviorRitualDebuff).
    ///   transformBlocks → Bulk-update block walker across the radius cube,
    ///                     capped by the configured maximum radius.
    ///   unlockLore      → logged only (pending lore store).
    /// </summary>
    public static class RitualOutcomeApplier
    {
        /// <summary>
        /// Receives a category tag (outcome, outcome-error, outcome-fallback, outcome-applied or
        /// outcome-clamp) and a readable message.
        /// </summary>
        public delegate void LogSink(string category, string message);

        /// <summary>
        /// Apply all <paramref name="outcomes"/> for the completing ritual.
        /// </summary>
        public static void ApplyAll(
            IWorldAccessor world,
            RitualDefinition definition,
            IReadOnlyList<OutcomeSpec> outcomes,
            BlockPos epicentre,
            IPlayer initiatingPlayer,
            int maxBlockTransformRadius,
            LogSink log)
        {
            // A null world, list or sink skips the batch silently. The definition is not checked,
            // but every branch of Apply logs its Id.
            if (world == null || outcomes == null || log == null) return;

            // Outcomes run in list order with no rollback, and an exception from one stops the
            // rest.
            foreach (var o in outcomes)
            {
                Apply(world, definition, o, epicentre, initiatingPlayer, maxBlockTransformRadius, log);
            }
        }

        public static void Apply(
            IWorldAccessor world,
            RitualDefinition definition,
            OutcomeSpec outcome,
            BlockPos epicentre,
            IPlayer initiatingPlayer,
            int maxBlockTransformRadius,
            LogSink log)
        {
            if (world == null || outcome == null || log == null) return;

            // Type patterns are tried top to bottom, so any outcome type not listed reaches the
            // default branch and is only logged.
            switch (outcome)
            {
                case GrantItemOutcome g:
                    log("outcome", definition.Id + ": grantItem " + g.Quantity + "x " + g.ItemCode);
                    ApplyGrantItem(world, g, epicentre, initiatingPlayer, log);
                    break;

                case ApplyDebuffOutcome d:
                    // Nothing is applied here; the duration is formatted to one decimal, so 2
                    // hours logs as 2.0h.
                    log("outcome", definition.Id + ": applyDebuff " + d.DebuffId + " for " + d.DurationHours.ToString("F1") + "h (pending BehaviorRitualDebuff)");
                    break;

                case TransformBlocksOutcome t:
                    log("outcome", definition.Id + ": transformBlocks " + t.FromBlockCode + " -> " + t.ToBlockCode + " r=" + t.Radius);
                    ApplyTransformBlocks(world, t, epicentre, maxBlockTransformRadius, log);
                    break;

                case UnlockLoreOutcome u:
                    log("outcome", definition.Id + ": unlockLore " + u.LoreKey + " (pending Phase 2 lore store)");
                    break;

                default:
                    log("outcome", definition.Id + ": unknown outcome " + outcome.GetType().Name);
                    break;
            }
        }

        /// <summary>
        /// Resolves the item code and builds one stack of the requested quantity. Once the item
        /// resolves, every path that does not end in the player's inventory, including a player
        /// with no inventory manager, spawns the stack in the world.
        /// </summary>
        private static void ApplyGrantItem(
            IWorldAccessor world,
            GrantItemOutcome g,
            BlockPos epicentre,
            IPlayer initiatingPlayer,
            LogSink log)
        {
            // Zero or negative quantities return without any log beyond Apply's line.
            if (g.Quantity <= 0)
            {
                return;
            }

            var itemLoc = new AssetLocation(g.ItemCode);
            var item = world.GetItem(itemLoc);
            // An unknown code logs an error and skips the grant.
            if (item == null)
            {
                log("outcome-error", "unknown item code '" + g.ItemCode + "' ? grant skipped");
                return;
            }

            var stack = new ItemStack(item, g.Quantity);

            if (initiatingPlayer?.InventoryManager != null)
            {
                bool added = initiatingPlayer.InventoryManager.TryGiveItemstack(stack, true);
                if (added)
                {
                    log("outcome-applied",
                        "grantItem " + g.Quantity + "x " + g.ItemCode + " ? handed to player '" + initiatingPlayer.PlayerName + "'");
                    return;
                }
                log("outcome-fallback",
                    "grantItem " + g.Quantity + "x " + g.ItemCode + ": TryGiveItemstack returned false (inventory full or slot rules) ? dropping at epicentre");
            }
            else
            {
                log("outcome-fallback",
                    "grantItem " + g.Quantity + "x " + g.ItemCode + ": no resolved initiatingPlayer ? dropping at epicentre");
            }

            // Centres the drop on the epicentre block and lifts it one block, so epicentre (10,
            // 64, -3) spawns at (10.5, 65.0, -2.5).
            Vec3d spawnPos = epicentre.ToVec3d().Add(0.5, 1.0, 0.5);
            world.SpawnItemEntity(stack, spawnPos, null);
            log("outcome-applied",
                "grantItem " + g.Quantity + "x " + g.ItemCode + " ? spawned at (" + spawnPos.X.ToString("F1") + ", " + spawnPos.Y.ToString("F1") + ", " + spawnPos.Z.ToString("F1") + ")");
        }

        /// <summary>
        /// Replaces each block whose code equals FromBlockCode with ToBlockCode inside a cube of
        /// clamped radius, staging the writes in a bulk accessor.
        /// </summary>
        private static void ApplyTransformBlocks(
            IWorldAccessor world,
            TransformBlocksOutcome t,
            BlockPos epicentre,
            int maxRadius,
            LogSink log)
        {
            if (world.BlockAccessor == null)
            {
                return;
            }

            // The smaller radius wins. A request of 12 with a maximum of 8 logs a clamp and walks
            // radius 8, while a zero or negative result from either side does nothing.
            int effectiveRadius = Math.Min(t.Radius, maxRadius);
            if (effectiveRadius < t.Radius)
            {
                log("outcome-clamp",
                    "transformBlocks radius " + t.Radius + " clamped to config max " + maxRadius);
            }
            if (effectiveRadius <= 0)
            {
                return;
            }

            IBulkBlockAccessor bulk = world.GetBlockAccessorBulkUpdate(true, true);
            // The target is resolved once, so each match only needs its numeric id; a missing
            // target skips the outcome after any clamp message was already logged.
            var newBlock = bulk.GetBlock(new AssetLocation(t.ToBlockCode));
            if (newBlock == null)
            {
                log("outcome-error", "transformBlocks target '" + t.ToBlockCode + "' not found ? skipped");
                return;
            }
            int toBlockId = newBlock.BlockId;

            // Epicentre (100, 70, 200) with radius 3 gives corners (97, 67, 197) and (103, 73,
            // 203).
            var min = epicentre.AddCopy(-effectiveRadius, -effectiveRadius, -effectiveRadius);
            var max = epicentre.AddCopy(+effectiveRadius, +effectiveRadius, +effectiveRadius);

            int transformed = 0;
            bulk.WalkBlocks(min, max, (block, x, y, z) =>
            {
                if (block == null || block.Code == null) return;
                // Exact string comparison against the block's full code; no wildcard matching.
                if (block.Code.ToString() != t.FromBlockCode) return;
                var pos = new BlockPos(x, y, z);
                bulk.SetBlock(toBlockId, pos);
                transformed++;
            }, true);
            // Writes the staged SetBlock calls to the world.
            bulk.Commit();

            // A walk with no matches writes no applied line, so only Apply's earlier line records
            // it.
            if (transformed > 0)
            {
                log("outcome-applied",
                    "transformBlocks " + t.FromBlockCode + " -> " + t.ToBlockCode + ": " + transformed + " block(s) converted");
            }
        }
    }
}
