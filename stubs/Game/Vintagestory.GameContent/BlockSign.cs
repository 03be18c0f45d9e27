// Plain stand-in for the game's sign block: placed like any block.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockSign : Block
    {
        public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection bs, ref string failureCode)
            => base.TryPlaceBlock(world, byPlayer, itemstack, bs, ref failureCode);
    }
}
