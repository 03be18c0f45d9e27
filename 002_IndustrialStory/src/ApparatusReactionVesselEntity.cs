using System;
using System.Linq;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace IndustrialStory;

/// <summary>
/// The reaction vessel of the apparatus. It holds the inputs put in by hand, matches them against
/// the apparatus recipes of its device, and while its initiation state meets the matched recipe
/// turns one of each input into one product every ticksPerItem milliseconds. The product goes
/// through the condenser beside the vessel into the receiving flask beside the condenser.
/// </summary>
public class ApparatusReactionVesselEntity : BlockEntityContainer
{
    private readonly InventoryGeneric inventory = new InventoryGeneric(4, null, null);
    private float temperature = 20f;
    private float reactionMs;

    public override InventoryBase Inventory => inventory;

    public override string InventoryClassName => "reactionvessel";

    public string Device => Block?.Attributes?["device"].AsString("reactionvessel") ?? "reactionvessel";

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        if (api.Side == EnumAppSide.Server) RegisterGameTickListener(OnReactionTick, 100);
    }

    /// <summary>Puts the held stack into a slot with the same item, else an empty one.</summary>
    public bool TryAddInput(ItemSlot fromSlot)
    {
        ItemSlot? target = inventory.FirstOrDefault(s => !s.Empty && s.Itemstack.Collectible == fromSlot.Itemstack.Collectible)
            ?? inventory.FirstOrDefault(s => s.Empty);
        if (target == null || fromSlot.TryPutInto(Api.World, target, fromSlot.StackSize) <= 0) return false;
        MarkDirty(true);
        return true;
    }

    /// <summary>
    /// The first recipe of this device whose every input is held, each in a slot of its own with
    /// at least the input's stack size; the bindings give the slot of each input in AllInputs order.
    /// </summary>
    public ApparatusMatch? FindMatch()
    {
        foreach (ApparatusRecipe recipe in ApparatusRecipeSystem.Recipes.Where(r => r.device == Device))
        {
            JsonItemStack[] inputs = recipe.AllInputs().ToArray();
            int[] bindings = new int[inputs.Length];
            bool matched = true;
            for (int i = 0; i < inputs.Length && matched; i++)
            {
                bindings[i] = -1;
                for (int slot = 0; slot < inventory.Count; slot++)
                {
                    ItemStack stack = inventory[slot].Itemstack;
                    if (stack == null || bindings.Take(i).Contains(slot)) continue;
                    if (stack.Collectible.Code.ToString() != inputs[i].Code.ToString() || stack.StackSize < inputs[i].StackSize) continue;
                    bindings[i] = slot;
                    break;
                }
                matched = bindings[i] >= 0;
            }
            if (matched) return new ApparatusMatch(recipe, bindings);
        }
        return null;
    }

    /// <summary>Ignited while the heat source below gives heat; its temperature follows that heat.</summary>
    public VesselInitiationState InitiationState => new VesselInitiationState(HeatBelow() > 0, temperature);

    public static bool Meets(ApparatusRecipe recipe, VesselInitiationState state) => recipe.initiationType switch
    {
        "heated" => state.Temperature >= recipe.requiredTemperature,
        "ignited" => state.Ignited,
        _ => true
    };

    private float HeatBelow()
    {
        BlockPos below = Pos.DownCopy();
        return Api.World.BlockAccessor.GetBlockEntity(below) is IHeatSource source ? source.GetHeatStrength(Api.World, below, Pos) : 0f;
    }

    /// <summary>The receiving flask beside the condenser beside this vessel, if the apparatus is set up.</summary>
    public ApparatusReceivingFlaskEntity? ReceivingFlask()
    {
        foreach (BlockFacing face in BlockFacing.HORIZONTALS)
        {
            BlockPos condenser = Pos.AddCopy(face);
            if (Api.World.BlockAccessor.GetBlock(condenser) is not ApparatusCondenser) continue;
            foreach (BlockFacing next in BlockFacing.HORIZONTALS)
            {
                if (Api.World.BlockAccessor.GetBlockEntity(condenser.AddCopy(next)) is ApparatusReceivingFlaskEntity flask) return flask;
            }
        }
        return null;
    }

    private void OnReactionTick(float dt)
    {
        // Each unit of heat strength below holds the vessel 100°C hotter; it closes a tenth of the
        // gap each second.
        float before = temperature;
        temperature += (Math.Max(20f, HeatBelow() * 100f) - temperature) * Math.Min(1f, dt / 10f);

        ApparatusMatch? match = FindMatch();
        ApparatusReceivingFlaskEntity? flask = ReceivingFlask();
        if (match == null || flask == null || !Meets(match.Recipe, InitiationState))
        {
            reactionMs = 0f;
            if (Math.Abs(before - temperature) > 0.5f) MarkDirty(false);
            return;
        }

        reactionMs += dt * 1000f;
        if (reactionMs >= match.Recipe.ticksPerItem)
        {
            reactionMs = 0f;
            ApparatusRecipe recipe = match.Recipe;
            CollectibleObject? product = recipe.product.Type == EnumItemClass.Block ? Api.World.GetBlock(recipe.product.Code) : Api.World.GetItem(recipe.product.Code);
            if (product != null && flask.Receive(new ItemStack(product, recipe.product.StackSize)))
            {
                JsonItemStack[] inputs = recipe.AllInputs().ToArray();
                for (int i = 0; i < inputs.Length; i++)
                {
                    inventory[match.SlotBindings[i]].TakeOut(inputs[i].StackSize);
                    inventory[match.SlotBindings[i]].MarkDirty();
                }
            }
        }
        MarkDirty(false);
    }

    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        base.GetBlockInfo(forPlayer, dsc);
        foreach (ItemSlot slot in inventory)
        {
            if (!slot.Empty) dsc.AppendLine(slot.Itemstack.StackSize + "x " + slot.Itemstack.GetName());
        }
        dsc.AppendLine(Lang.Get("Temperature: {0}°C", (int)temperature));
        ApparatusMatch? match = FindMatch();
        if (match != null)
        {
            dsc.AppendLine(Lang.Get(Meets(match.Recipe, InitiationState) ? "industrialstory:apparatus-reacting" : "industrialstory:apparatus-waiting", match.Recipe.code));
        }
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetFloat("temperature", temperature);
        tree.SetFloat("reactionMs", reactionMs);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
    {
        base.FromTreeAttributes(tree, worldForResolving);
        temperature = tree.GetFloat("temperature", 20f);
        reactionMs = tree.GetFloat("reactionMs");
    }
}
