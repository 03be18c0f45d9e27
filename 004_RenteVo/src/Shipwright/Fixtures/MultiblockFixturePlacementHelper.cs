using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>
    /// Server-authoritative body placement for multi-cell fixture anchors.
    /// Require air/replaceable at anchor + every sibling offset so we never
    /// stomp hull or geometry.
    /// </summary>
    public static class MultiblockFixturePlacementHelper
    {
        public static bool TryPlace(
            IWorldAccessor world,
            BlockPos anchorPos,
            IReadOnlyList<Vec3i> siblingOffsets,
            Block anchorBlock,
            Block siblingBlock,
            IPlayer placingPlayer)
        {
            if (world == null || anchorPos == null || siblingOffsets == null ||
                anchorBlock == null || siblingBlock == null) return false;

            // The anchor is checked before siblings so it gets its own failure message.
            var anchorCell = world.BlockAccessor.GetBlock(anchorPos);
            if (anchorCell == null || !IsReplaceable(anchorCell))
            {
                ReportFailure(placingPlayer, anchorPos, "anchor cell");
                return false;
            }

            // Resolve + validate all sibling positions before any write so a
            // failure leaves the world untouched.
            var siblings = new List<BlockPos>(siblingOffsets.Count);
            foreach (var o in siblingOffsets)
            {
                var sp = anchorPos.AddCopy(o.X, o.Y, o.Z);
                var cell = world.BlockAccessor.GetBlock(sp);
                if (cell == null || !IsReplaceable(cell))
                {
                    ReportFailure(placingPlayer, sp, "sibling cell");
                    return false;
                }
                siblings.Add(sp);
            }

            // Writes start only after every cell has passed. The anchor goes first so its block
            // entity can record the sibling positions.
            world.BlockAccessor.SetBlock(anchorBlock.BlockId, anchorPos);
            var anchorBe = world.BlockAccessor.GetBlockEntity(anchorPos) as BlockEntityFixtureAnchor;
            if (anchorBe == null)
            {
                // Without the anchor block entity, unwind the anchor write.
                world.BlockAccessor.SetBlock(0, anchorPos);
                return false;
            }
            anchorBe.SetSiblingPositions(siblings);

            foreach (var sp in siblings)
            {
                world.BlockAccessor.SetBlock(siblingBlock.BlockId, sp);
                // Siblings without the expected block entity are still placed, just without a link
                // back to the anchor.
                if (world.BlockAccessor.GetBlockEntity(sp) is BlockEntityFixtureSibling sbe)
                    sbe.SetAnchorPos(anchorPos);
            }
            return true;
        }

        /// <summary>
        /// Clears anchor + every registered sibling. Idempotent; safe on rollback or break.
        /// skipCell: pass a cell that has already been cleared so it isn't re-cleared.
        /// </summary>
        public static void TearDown(IWorldAccessor world, BlockPos anchorPos, BlockPos skipCell = null)
        {
            if (world == null || anchorPos == null) return;
            // If the anchor has no block entity, only the anchor cell itself is cleared.
            var be = world.BlockAccessor.GetBlockEntity(anchorPos) as BlockEntityFixtureAnchor;
            foreach (var sp in be?.GetSiblingPositions() ?? Array.Empty<BlockPos>())
            {
                if (skipCell != null && sp.Equals(skipCell)) continue;
                world.BlockAccessor.SetBlock(0, sp);
            }
            // The anchor is cleared last, after its block entity has supplied the sibling list.
            if (skipCell == null || !anchorPos.Equals(skipCell))
                world.BlockAccessor.SetBlock(0, anchorPos);
        }

        private static bool IsReplaceable(Block block)
        {
            // Replaceable > 0 marks a cell that may be overwritten.
            return block.Replaceable > 0;
        }

        private static void ReportFailure(IPlayer player, BlockPos pos, string label)
        {
            if (player is IServerPlayer sp)
                sp.SendMessage(GlobalConstants.GeneralChatGroup,
                    $"Can't place fixture — {label} at {pos} is not empty.",
                    EnumChatType.Notification);
        }
    }
}
