using System;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace IndustrialStory;

/// <summary>
/// A brick furnace: the firepit's slots (fuel 0, input 1, output 2, cooking slots 3 to 6) and slot 7
/// for a second product, such as the copper bits a liquation leaves. Lit, it burns the fuel in slot
/// 0, heats the crucible in slot 1 with the contents of the cooking slots, and once they are at the
/// crucible's melting point for its melting duration, the crucible smelts them into slot 2. While
/// burning it heats what stands on it: a heat strength of a hundredth of its temperature.
/// </summary>
public class BlockEntityBrickFurnace : BlockEntity, ISlotProvider, IHeatSource
{
    public const int PacketIdClose = 1001;

    public InventoryGeneric Inventory { get; } = new InventoryGeneric(8, null, null);

    public ItemSlot[] Slots => new[] { Inventory[3], Inventory[4], Inventory[5], Inventory[6] };

    public float FurnaceTemperature { get; private set; } = 20f;

    public bool IsBurning => fuelBurnTime > 0f;

    private float fuelBurnTime;           // seconds left of the piece burning
    private int fuelBurnTemperature;      // the temperature the burning piece gives
    private float smeltingTime;           // seconds the contents have stood at their melting point
    private GuiDialogBrickFurnace? dialog;

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        Inventory.LateInitialize("brickfurnace/" + Pos.X + "/" + Pos.Y + "/" + Pos.Z, api);
        if (api.Side == EnumAppSide.Server)
        {
            Inventory.SlotModified += _ => MarkDirty(false);
            RegisterGameTickListener(OnBurnTick, 100);
        }
    }

    private BlockSmeltingContainer? Crucible => Inventory[1].Itemstack?.Collectible as BlockSmeltingContainer;

    private CombustibleProperties? FuelProps => Inventory[0].Itemstack?.Collectible.CombustibleProps is { BurnTemperature: > 0 } props ? props : null;

    public bool CanIgnite() => !IsBurning && FuelProps != null;

    public void TryIgnite()
    {
        if (!CanIgnite() || Api.Side != EnumAppSide.Server) return;
        TakeFuel();
        MarkDirty(true);
    }

    private void TakeFuel()
    {
        CombustibleProperties props = FuelProps!;
        fuelBurnTime = props.BurnDuration;
        fuelBurnTemperature = props.BurnTemperature;
        Inventory[0].TakeOut(1);
        Inventory[0].MarkDirty();
    }

    private void OnBurnTick(float dt)
    {
        if (IsBurning)
        {
            fuelBurnTime -= dt;
            // The next piece catches as the last burns out; without one the fire goes out.
            if (fuelBurnTime <= 0f)
            {
                fuelBurnTime = 0f;
                if (FuelProps != null) TakeFuel();
            }
        }

        // The furnace closes a tenth of the gap to the fire's temperature each second (20°C once out),
        // and the crucible and its contents a fifth of their gap to the furnace's.
        float target = IsBurning ? fuelBurnTemperature : 20f;
        float before = FurnaceTemperature;
        FurnaceTemperature += (target - FurnaceTemperature) * Math.Min(1f, dt / 10f);
        foreach (ItemSlot slot in new[] { Inventory[1], Inventory[3], Inventory[4], Inventory[5], Inventory[6] })
        {
            ItemStack? stack = slot.Itemstack;
            if (stack == null) continue;
            float temp = stack.Collectible.GetTemperature(Api.World, stack);
            stack.Collectible.SetTemperature(Api.World, stack, temp + (FurnaceTemperature - temp) * Math.Min(1f, dt / 5f));
        }

        Smelt(dt);
        if (IsBurning || Math.Abs(before - FurnaceTemperature) > 0.01f) MarkDirty(false);
    }

    private void Smelt(float dt)
    {
        BlockSmeltingContainer? crucible = Crucible;
        if (crucible == null || !Inventory[2].Empty || !crucible.CanSmelt(Api.World, this, Inventory[1].Itemstack, Inventory[2].Itemstack))
        {
            smeltingTime = 0f;
            return;
        }
        float temp = crucible.GetIngredientsTemperature(Api.World, crucible.GetIngredients(Api.World, this));
        if (temp < crucible.GetMeltingPoint(Api.World, this, Inventory[1])) return;
        smeltingTime += dt;
        if (smeltingTime < crucible.GetMeltingDuration(Api.World, this, Inventory[1])) return;
        smeltingTime = 0f;
        crucible.DoSmelt(Api.World, this, Inventory[1], Inventory[2]);
        foreach (ItemSlot slot in new[] { Inventory[1], Inventory[2], Inventory[3], Inventory[4], Inventory[5], Inventory[6], Inventory[7] }) slot.MarkDirty();
    }

    public float GetHeatStrength(IWorldAccessor world, BlockPos heatSourcePos, BlockPos heatReceiverPos) => IsBurning ? FurnaceTemperature / 100f : 0f;

    /// <summary>What the crucible in slot 1 would make of the cooking slots, if anything.</summary>
    public string? GetOutputText() => Crucible?.GetOutputText(Api.World, this, Inventory[1]);

    /// <summary>The server opens the inventory to the player; the client opens the dialog.</summary>
    public void OnInteract(IPlayer byPlayer)
    {
        if (Api.Side == EnumAppSide.Server)
        {
            byPlayer.InventoryManager.OpenInventory(Inventory);
            return;
        }
        dialog ??= new GuiDialogBrickFurnace(Lang.Get("industrialstory:block-brickfurnace"), Inventory, Pos, (ICoreClientAPI)Api);
        dialog.Update(DialogText());
        dialog.TryOpen();
    }

    private string DialogText()
    {
        string text = Lang.Get("Temperature: {0}°C", (int)FurnaceTemperature);
        string? output = GetOutputText();
        return output == null ? text : text + "\n" + output;
    }

    public override void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data)
    {
        if (packetid == PacketIdClose) fromPlayer.InventoryManager.CloseInventoryAndSync(Inventory);
    }

    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        base.GetBlockInfo(forPlayer, dsc);
        for (int i = 0; i < Inventory.Count; i++)
        {
            if (!Inventory[i].Empty) dsc.AppendLine(i + ": " + Inventory[i].Itemstack.StackSize + "x " + Inventory[i].Itemstack.GetName());
        }
        if (FurnaceTemperature > 25f) dsc.AppendLine(Lang.Get("Temperature: {0}°C", (int)FurnaceTemperature));
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        Inventory.ToTreeAttributes(tree.GetOrAddTreeAttribute("inventory"));
        tree.SetFloat("furnaceTemperature", FurnaceTemperature);
        tree.SetFloat("fuelBurnTime", fuelBurnTime);
        tree.SetInt("fuelBurnTemperature", fuelBurnTemperature);
        tree.SetFloat("smeltingTime", smeltingTime);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        Inventory.FromTreeAttributes(tree.GetTreeAttribute("inventory"));
        FurnaceTemperature = tree.GetFloat("furnaceTemperature", 20f);
        fuelBurnTime = tree.GetFloat("fuelBurnTime");
        fuelBurnTemperature = tree.GetInt("fuelBurnTemperature");
        smeltingTime = tree.GetFloat("smeltingTime");
        if (dialog?.IsOpened() == true) dialog.Update(DialogText());
    }
}
