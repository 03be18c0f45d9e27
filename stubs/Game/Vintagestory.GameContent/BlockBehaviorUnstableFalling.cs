// Plain stand-in for the game's unstable-falling behaviour: the block can only be placed on an attachable face below it.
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
    public class BlockBehaviorUnstableFalling : BlockBehavior
    {
        protected Cuboidi[] attachmentAreas;
        protected AssetLocation[] exceptions = new AssetLocation[0];
        public BlockBehaviorUnstableFalling(Block block) : base(block) { }
        public virtual bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling, ref string failureCode)
        {
            if (IsAttached(world.BlockAccessor, blockSel.Position)) return true;
            handling = EnumHandling.PreventSubsequent;
            failureCode = "requiresolidground";
            return false;
        }
        /// <summary>
        /// Any non-air block below counts as support here; the game instead asks that block for an
        /// attachable upper face.
        /// </summary>
        protected virtual bool IsAttached(IBlockAccessor blockAccessor, BlockPos pos) => blockAccessor.GetBlock(pos.DownCopy()).Id != 0;
    }
}
