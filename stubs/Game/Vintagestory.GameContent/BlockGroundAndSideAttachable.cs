// Plain stand-in for the game's blocks that attach to the ground or a wall (torches and the like): placing one attaches it to the face clicked, oriented by that face.
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
namespace Vintagestory.GameContent
{
    public class BlockGroundAndSideAttachable : Block
    {
        private Dictionary<string, Cuboidi> attachmentAreas;
        public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
            => TryAttachTo(world, blockSel.Position, blockSel.Face, itemstack);
        public bool TryAttachTo(IWorldAccessor world, BlockPos blockpos, BlockFacing onBlockFace, ItemStack byItemstack)
        {
            var attachPos = blockpos.AddCopy(onBlockFace.Opposite);
            Cuboidi area = null;
            attachmentAreas?.TryGetValue(onBlockFace.Opposite.Code, out area);
            if (!world.BlockAccessor.GetBlock(attachPos).CanAttachBlockAt(world.BlockAccessor, this, attachPos, onBlockFace, area)) return false;
            world.BlockAccessor.SetBlock(world.BlockAccessor.GetBlock(CodeWithVariant("orientation", onBlockFace.Code)).BlockId, blockpos, byItemstack);
            return true;
        }
    }
}
