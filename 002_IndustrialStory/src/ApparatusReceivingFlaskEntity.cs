using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.GameContent;

namespace IndustrialStory;

/// <summary>The receiving flask at the end of the apparatus: one slot of the liquid the condenser brings.</summary>
public class ApparatusReceivingFlaskEntity : BlockEntityContainer
{
    private readonly InventoryGeneric inventory = new InventoryGeneric(1, null, null);

    public override InventoryBase Inventory => inventory;

    public override string InventoryClassName => "receivingflask";

    /// <summary>Takes the whole product stack in, as liquid poured into the flask; false when it doesn't fit.</summary>
    public bool Receive(ItemStack product)
    {
        if (Block is not BlockLiquidContainerBase flask) return false;
        float perLitre = BlockLiquidContainerBase.GetContainableProps(product)?.ItemsPerLitre ?? 1;
        if (!inventory[0].Empty && inventory[0].Itemstack.Collectible == product.Collectible && inventory[0].StackSize + product.StackSize > flask.CapacityLitres * perLitre) return false;
        return flask.TryPutLiquid(Pos, product, product.StackSize / perLitre) == product.StackSize;
    }

    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        base.GetBlockInfo(forPlayer, dsc);
        ItemStack stack = inventory[0].Itemstack;
        if (stack == null) return;
        float perLitre = BlockLiquidContainerBase.GetContainableProps(stack)?.ItemsPerLitre ?? 1;
        dsc.AppendLine(Lang.Get("industrialstory:apparatus-flask", stack.StackSize / perLitre, stack.GetName()));
    }
}
