using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.Shipwright
{
    /// <summary>
    /// Shared water-containment query for the shipwright chain.
    /// 
    /// WHY a utility rather than living in each probe: several probes check the same
    /// "is this player waist-deep in liquid" predicate. Duplicating one implementation across
    /// files makes a later tuning pass miss one of them.
    /// 
    /// WRONGNESS caveat: the check only asks whether the fluid layer holds a liquid. Any block
    /// that reports IsLiquid() = true counts.
    /// </summary>
    public static class WaistDeepWadeChecker
    {
        /// <summary>
        /// Returns true when the probing player's body meaningfully overlaps liquid from their
        /// feet upward past their waist — i.e. wading rather than shallow-standing.
        /// 
        /// WHY the three-block sample: the feet block and the block above must both hold liquid
        /// (not merely standing in the shallows), while the block two above must not (not fully
        /// submerged).
        /// </summary>
        public static bool IsWaistDeep(IServerPlayer player)
        {
            // WHY full chain-null check: the player or its entity may be missing while
            // connecting or despawning.
            var entity = player?.Entity;
            var world  = entity?.World;
            // A missing entity or world means no sample is possible, and the result is false.
            if (entity == null || world == null) return false;

            // WHY floor not truncate: entity Pos.X may be negative and truncation would shift
            // the sample by one block.
            var basePos = entity.Pos;
            var bx = (int)Math.Floor(basePos.X);
            var by = (int)Math.Floor(basePos.Y);
            var bz = (int)Math.Floor(basePos.Z);

            // If the body's own Y block is NOT liquid the player is standing on
            // solid ground — the higher samples are irrelevant.
            var blockAccessor = world.BlockAccessor;
            if (blockAccessor == null) return false;

            var pos = new BlockPos(bx, by, bz, entity.Pos.Dimension);
            var block = blockAccessor.GetBlock(pos, BlockLayersAccess.Fluid);
            // Example: feet at y=64. Blocks 64 and 65 must hold liquid and 66 must not. Water two
            // blocks deep then counts as wading.
            if (block == null || !block.IsLiquid()) return false;

            // WHY explicit samples, not a loop: the "waist-deep vs can stand" threshold
            // is a UX choice; explicit offsets keep a future tweak a one-character diff.
            pos.Y = by + 1;
            var aboveBlock = blockAccessor.GetBlock(pos, BlockLayersAccess.Fluid);
            if (aboveBlock == null || !aboveBlock.IsLiquid()) return false;

            pos.Y = by + 2;
            var highest = blockAccessor.GetBlock(pos, BlockLayersAccess.Fluid);
            // WHY highest sample must be non-liquid or null: a third-up liquid block means
            // full immersion — swimming or submerged, not wading.
            if (highest != null && highest.IsLiquid()) return false;

            return true;
        }
    }
}
