// Plain stand-in for the game's finite spreading liquid behaviour: placing, neighbour changes and delayed checks let the liquid flow (flow is not simulated).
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
    public class BlockBehaviorFiniteSpreadingLiquid : BlockBehavior
    {
        public BlockBehaviorFiniteSpreadingLiquid(Block block) : base(block) { }
        public virtual bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack, ref EnumHandling handling) => false;
        public virtual void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos, ref EnumHandling handled) { }
        public virtual void OnDelayedWaterUpdateCheck(IWorldAccessor world, BlockPos pos, float dt) { }
    }
}
