using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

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
        {
            AgeContents();
            Api.World.SpawnItemEntity(CanStack.Clone(), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
        }
        base.OnBlockBroken(byPlayer);
    }

    /// <summary>
    /// The meal ages while placed at the block's placed rate (GetContainingTransitionModifierPlaced),
    /// as a held can's meal ages at its contained rate.
    /// </summary>
    private void AgeContents()
    {
        if (CanStack.Collectible is not BlockContainer can) return;
        var inv = new DummyInventory(Api);
        inv.OnAcquireTransitionSpeed += (transType, stack, mul) => can.GetContainingTransitionModifierPlaced(Api.World, Pos, transType);
        foreach (var s in can.GetNonEmptyContents(Api.World, CanStack))
            s.Collectible.UpdateAndGetTransitionStates(Api.World, new DummySlot(s, inv));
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
