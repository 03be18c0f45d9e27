using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.Shipwright
{
    /// <summary>
    /// Predicate helper for detecting a saltwater body at a probing player's body position.
    ///
    /// DESIGN CHOICE — prefix match on code path start, not substring anywhere in path:
    ///   A substring check like `Contains("saltwater")` would also match assets that merely
    ///   mention saltwater somewhere in their path. Requiring the path to START WITH "saltwater"
    ///   anchors to the block category.
    /// </summary>
    public static class SaltwaterPredicate
    {
        private const string SALT_WATER_CODE_PREFIX = "saltwater";

        /// <summary>
        /// Pure predicate — does a block's code put it in the saltwater category?
        /// Null-safe; anonymous or unregistered blocks return false.
        /// </summary>
        public static bool IsSaltWater(Block block)
        {
            // A null block is never salt water.
            if (block == null) return false;
            var path = block.Code?.Path;
            if (string.IsNullOrEmpty(path)) return false;
            // Ignoring case means "SaltWater-..." codes also match.
            return path.StartsWith(SALT_WATER_CODE_PREFIX, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true when the fluid layer of the block the probing player stands in has a code
        /// path starting with "saltwater".
        /// </summary>
        public static bool IsPlayerInSaltWater(IServerPlayer player)
        {
            // WHY full chain-null check: the player or its entity may be missing while
            // connecting or despawning.
            var entity = player?.Entity;
            var world  = entity?.World;
            if (entity == null || world == null) return false;

            // Only the fluid layer at the feet block is tested. A player whose feet sit above the
            // water line is not in salt water.
            var basePos = new BlockPos(
                (int)Math.Floor(entity.Pos.X),
                (int)Math.Floor(entity.Pos.Y),
                (int)Math.Floor(entity.Pos.Z),
                // WHY explicit dimension: the sample must be taken in the player's current dimension.
                entity.Pos.Dimension);

            // Unlike IsWaistDeep, this does not check BlockAccessor for null.
            var block = world.BlockAccessor.GetBlock(basePos, BlockLayersAccess.Fluid);
            return IsSaltWater(block);
        }
    }
}
