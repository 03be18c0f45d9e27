// Plain stand-in for the game's ground storage: right-click puts one held item into its first slot;
// once filled, right-clicks go to the stored item if it is used in containers (IContainedInteractable),
// else an empty hand takes it back.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockGroundStorage : Block
    {
        /// <summary>Starts a pile on the face the player clicked, holding one of the held items.</summary>
        public bool CreateStorage(IWorldAccessor world, BlockSelection blockSel, IPlayer player)
        {
            var pos = blockSel.Position.AddCopy(blockSel.Face);
            world.BlockAccessor.SetBlock(BlockId, pos);
            return (world.BlockAccessor.GetBlockEntity(pos) as BlockEntityGroundStorage)?.OnPlayerInteractStart(player, blockSel) ?? false;
        }
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
            => world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityGroundStorage be && be.OnPlayerInteractStart(byPlayer, blockSel);
    }
}
