using Vintagestory.API.Common;

namespace IndustrialStory;

/// <summary>The reaction vessel block: a click with an item in hand puts the held stack in as an input.</summary>
public class ApparatusReactionVessel : Block
{
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        ItemSlot slot = byPlayer.InventoryManager.ActiveHotbarSlot;
        if (slot.Empty || world.BlockAccessor.GetBlockEntity(blockSel.Position) is not ApparatusReactionVesselEntity vessel)
            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        if (world.Side != EnumAppSide.Server) return true;
        vessel.TryAddInput(slot);
        slot.MarkDirty();
        return true;
    }
}
