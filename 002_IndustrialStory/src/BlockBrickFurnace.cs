using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace IndustrialStory;

/// <summary>
/// The brick furnace block: a click opens its slots; a torch held on it lights the fuel in slot 0.
/// </summary>
public class BlockBrickFurnace : Block, IIgnitable
{
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityBrickFurnace furnace)
            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        // A held igniter goes to the ignition instead, while the furnace can be lit.
        Block? held = byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack?.Block;
        if (held != null && held.HasBehavior<BlockBehaviorCanIgnite>(false) && furnace.CanIgnite()) return false;
        furnace.OnInteract(byPlayer);
        return true;
    }

    public EnumIgniteState OnTryIgniteBlock(EntityAgent byEntity, BlockPos pos, float secondsIgniting)
    {
        if (byEntity.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityBrickFurnace furnace) return EnumIgniteState.NotIgnitable;
        if (!furnace.CanIgnite()) return EnumIgniteState.NotIgnitablePreventDefault;
        return secondsIgniting > 3 ? EnumIgniteState.IgniteNow : EnumIgniteState.Ignitable;
    }

    public void OnTryIgniteBlockOver(EntityAgent byEntity, BlockPos pos, float secondsIgniting, ref EnumHandling handling)
    {
        handling = EnumHandling.PreventDefault;
        (byEntity.World.BlockAccessor.GetBlockEntity(pos) as BlockEntityBrickFurnace)?.TryIgnite();
    }

    public EnumIgniteState OnTryIgniteStack(EntityAgent byEntity, BlockPos pos, ItemSlot slot, float secondsIgniting) => EnumIgniteState.NotIgnitable;
}
