// Plain stand-in for the game's rotatable-placement behaviour: the block is placed turned toward the player in intervalRad steps (stored as the block entity's mesh angle).
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent
{
    public class BlockBehaviorRotateablePlaceable : BlockBehavior
    {
        protected float intervalRad = GameMath.PIHALF;
        public BlockBehaviorRotateablePlaceable(Block block) : base(block) { }
        /// <summary>Places the block and turns its mesh to face the player, snapped to intervalRad.</summary>
    public virtual bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack, ref EnumHandling handling)
    {
        handling = EnumHandling.PreventDefault;
        world.BlockAccessor.SetBlock(block.BlockId, blockSel.Position, byItemStack);
        var rotatable = block.GetInterface<IRotatablePlaceable>(world, blockSel.Position);
        if (rotatable != null) rotatable.MeshAngleRad = (float)Math.Round((byPlayer?.Entity?.Pos.Yaw ?? 0) / intervalRad) * intervalRad;
        return true;
    }
    }
}
