using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RenteVo.Totem.Altar
{
    /// <summary>
    /// A vertex of the consecration dias: right-clicks go to its block entity (gems, temporal
    /// gears, an active ritual's handler); breaking it tells the parent dias the vertex is gone.
    /// </summary>
    public class BlockTotemDiasVertex : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BETotemDiasVertex be && be.OnInteract(world, byPlayer, blockSel))
                return true;
            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        }

        public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
        {
            (world.BlockAccessor.GetBlockEntity(pos) as BETotemDiasVertex)?.NotifyParentOnRemoval();
            base.OnBlockRemoved(world, pos);
        }
    }
}
