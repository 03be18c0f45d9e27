using RenteVo.Shipwright.BlockEntities;
using Vintagestory.API.Common;

namespace RenteVo.Shipwright.Blocks
{
    /// <summary>Sail block: right-click sets the sail further (furled, half, full, furled ...).</summary>
    public class BlockShipSail : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityShipSail sail) return false;
            sail.Cycle();
            return true;
        }
    }
}
