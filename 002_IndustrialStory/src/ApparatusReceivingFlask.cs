using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace IndustrialStory;

/// <summary>
/// The receiving flask block, a liquid container: a click with an empty liquid container in hand
/// fills it from the flask (a corrosive liquid only into an acid-proof one).
/// </summary>
public class ApparatusReceivingFlask : BlockLiquidContainerBase
{
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        ItemSlot hand = byPlayer.InventoryManager.ActiveHotbarSlot;
        if (hand.Itemstack?.Collectible is not BlockLiquidContainerBase held || held.GetContent(hand.Itemstack) != null ||
            world.BlockAccessor.GetBlockEntity(blockSel.Position) is not ApparatusReceivingFlaskEntity flask || flask.Inventory[0].Empty)
            return base.OnBlockInteractStart(world, byPlayer, blockSel);
        ItemSlot content = flask.Inventory[0];
        float perLitre = GetContainableProps(content.Itemstack)?.ItemsPerLitre ?? 1;
        // The client asks on a copy of the held stack whether the liquid goes in; the server pours.
        bool server = world.Side == EnumAppSide.Server;
        int moved = held.TryPutLiquid(server ? hand.Itemstack : hand.Itemstack.Clone(), content.Itemstack, content.StackSize / perLitre);
        if (moved <= 0 || !server) return moved > 0;
        content.TakeOut(moved);
        content.MarkDirty();
        hand.MarkDirty();
        flask.MarkDirty(true);
        return true;
    }
}
