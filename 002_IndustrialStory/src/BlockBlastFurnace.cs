using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace IndustrialStory;

/// <summary>
/// The blast furnace's controller block. Until the structure is formed a click forms it (the
/// multiblock behaviour); once formed, a click goes to the controller (sneak + hammer on its front
/// taps the molten metal) and a torch held on it lights the fuel it holds.
/// </summary>
public class BlockBlastFurnace : Block, IIgnitable
{
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityBlastFurnace { IsFormed: true } furnace)
        {
            return furnace.OnInteract(byPlayer, blockSel);
        }
        return base.OnBlockInteractStart(world, byPlayer, blockSel);
    }

    public EnumIgniteState OnTryIgniteBlock(EntityAgent byEntity, BlockPos pos, float secondsIgniting)
    {
        if (byEntity.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityBlastFurnace furnace) return EnumIgniteState.NotIgnitable;
        if (!furnace.CanIgnite()) return EnumIgniteState.NotIgnitablePreventDefault;
        return secondsIgniting > 3 ? EnumIgniteState.IgniteNow : EnumIgniteState.Ignitable;
    }

    public void OnTryIgniteBlockOver(EntityAgent byEntity, BlockPos pos, float secondsIgniting, ref EnumHandling handling)
    {
        handling = EnumHandling.PreventDefault;
        (byEntity.World.BlockAccessor.GetBlockEntity(pos) as BlockEntityBlastFurnace)?.TryIgnite();
    }

    public EnumIgniteState OnTryIgniteStack(EntityAgent byEntity, BlockPos pos, ItemSlot slot, float secondsIgniting) => EnumIgniteState.NotIgnitable;
}
