using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace GardaRio.BlockEntities;

/// <summary>
/// Placed preserved can: keeps the stack it was placed from (its "contents" and the meal
/// attributes BlockPreservedCan writes: recipeCode, quantityServings, mealName, sealed,
/// preservedTotalDays), saves it with the block and gives it back when the block is broken.
/// </summary>
public class BlockEntityPreservedCan : BlockEntity
{
    public ItemStack CanStack;

    public override void OnBlockPlaced(ItemStack byItemStack = null)
    {
        base.OnBlockPlaced(byItemStack);
        CanStack = byItemStack?.Clone();
        if (CanStack != null) CanStack.StackSize = 1;
    }

    public override void OnBlockBroken(IPlayer byPlayer = null)
    {
        if (Api.Side == EnumAppSide.Server && CanStack != null)
            Api.World.SpawnItemEntity(CanStack.Clone(), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
        base.OnBlockBroken(byPlayer);
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        if (CanStack != null) tree.SetItemstack("canStack", CanStack.Clone());
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        CanStack = tree.GetItemstack("canStack")?.Clone();
        CanStack?.ResolveBlockOrItem(worldAccessForResolve);
    }
}
