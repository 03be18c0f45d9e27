using RenteVo.Shipwright.BlockEntities;
using Vintagestory.API.Common;

namespace RenteVo.Shipwright.Blocks
{
    /// <summary>Ship's wheel block: right-click turns it to port, sneak + right-click to starboard.</summary>
    public class BlockShipWheel : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityShipWheel wheel) return false;
            wheel.Turn(byPlayer?.Entity?.Controls.Sneak == true ? -1 : 1);
            return true;
        }
    }
}
