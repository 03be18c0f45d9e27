using Vintagestory.API.Common;

namespace IndustrialStory;

/// <summary>Casting sand: a click on a full mold whose metal has set takes the cast out.</summary>
public class BlockCastingSand : Block
{
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityCastingSand sand || !sand.IsHardened)
            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        if (world.Side != EnumAppSide.Server) return true;
        ItemStack? cast = sand.TakeCast();
        if (cast == null) return false;
        if (!byPlayer.InventoryManager.TryGiveItemstack(cast))
            world.SpawnItemEntity(cast, blockSel.Position.ToVec3d().Add(0.5, 1, 0.5));
        return true;
    }
}
