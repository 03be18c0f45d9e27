using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IndustrialStory;

/// <summary>
/// The hearth heap: a click puts one of the held items on the heap, or with an empty hand takes
/// the last one back; breaking it spills what it holds.
/// </summary>
public class BlockHearthHeap : Block
{
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityHearthHeap heap)
            return base.OnBlockInteractStart(world, byPlayer, blockSel);

        ItemSlot slot = byPlayer.InventoryManager.ActiveHotbarSlot;
        // The client only answers whether the click is taken; the server moves the item.
        if (slot.Empty)
        {
            if (heap.Count == 0) return false;
            if (world.Side != EnumAppSide.Server) return true;
            ItemStack taken = heap.TakeItem();
            if (!byPlayer.InventoryManager.TryGiveItemstack(taken))
                world.SpawnItemEntity(taken, blockSel.Position.ToVec3d().Add(0.5, 1, 0.5));
            return true;
        }

        if (world.Side != EnumAppSide.Server) return heap.CanAccept(slot.Itemstack);
        if (!heap.TryAddProcessable(slot.Itemstack)) return false;
        slot.TakeOut(1);
        slot.MarkDirty();
        return true;
    }

    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        (world.BlockAccessor.GetBlockEntity(pos) as BlockEntityHearthHeap)?.DropContents();
        base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
    }
}
