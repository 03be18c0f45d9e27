// Plain stand-in for the game's bed block: right-clicking it lies the player down (accepted).
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockBed : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => true;
    }
}
