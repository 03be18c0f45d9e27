using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace IndustrialStory;

/// <summary>
/// A brick furnace: the firepit's slots (fuel 0, input 1, output 2, cooking slots 3 to 6) and slot 7
/// for a second product, such as the copper bits a liquation leaves.
/// </summary>
public class BlockEntityBrickFurnace : BlockEntity, ISlotProvider
{
    public InventoryGeneric Inventory { get; } = new InventoryGeneric(8, null, null);

    public ItemSlot[] Slots => new[] { Inventory[3], Inventory[4], Inventory[5], Inventory[6] };

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        Inventory.LateInitialize("brickfurnace/" + Pos.X + "/" + Pos.Y + "/" + Pos.Z, api);
    }

    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        base.GetBlockInfo(forPlayer, dsc);
        for (int i = 0; i < Inventory.Count; i++)
        {
            if (!Inventory[i].Empty) dsc.AppendLine(i + ": " + Inventory[i].Itemstack.StackSize + "x " + Inventory[i].Itemstack.GetName());
        }
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        Inventory.ToTreeAttributes(tree.GetOrAddTreeAttribute("inventory"));
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        Inventory.FromTreeAttributes(tree.GetTreeAttribute("inventory"));
    }
}
