// Plain stand-in for the game's crucible (an unfired smelting container): while it sits in a
// furnace's input slot the furnace asks it whether and how its cooking slots' contents smelt.
// Plain rule: every ingredient must smelt (combustibleProps.smeltedStack) into the same metal;
// an item gives 100 / smeltedRatio units.
using System;
using System.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockSmeltingContainer : Block
    {
        public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode) => base.TryPlaceBlock(world, byPlayer, itemstack, blockSel, ref failureCode);
        public virtual ItemStack[] GetIngredients(IWorldAccessor world, ISlotProvider cookingSlotsProvider) =>
            cookingSlotsProvider.Slots.Select(s => s.Itemstack).ToArray();

        /// <summary>
        /// Unlike the game, which matches the stacks against its alloy recipes, this always gives
        /// null, and CanSmelt below accepts only ingredients that smelt to one metal, so no alloy
        /// ever forms.
        /// </summary>
        public virtual AlloyRecipe GetMatchingAlloy(IWorldAccessor world, ItemStack[] stacks) => null;

        static JsonItemStack Smelted(ItemStack s) => s.Collectible.CombustibleProps?.SmeltedStack;

        public virtual bool CanSmelt(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemStack inputStack, ItemStack outputStack)
        {
            var stacks = GetIngredients(world, cookingSlotsProvider).Where(s => s != null).ToArray();
            return stacks.Length > 0 && stacks.All(s => Smelted(s) != null) && stacks.Select(s => Smelted(s).Code).Distinct().Count() == 1;
        }

        public virtual void DoSmelt(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemSlot inputSlot, ItemSlot outputSlot)
        {
            if (!CanSmelt(world, cookingSlotsProvider, inputSlot.Itemstack, outputSlot.Itemstack)) return;
            var stacks = GetIngredients(world, cookingSlotsProvider).Where(s => s != null).ToArray();
            var smelted = Smelted(stacks[0]);
            smelted.Resolve(world, "crucible");
            int units = stacks.Sum(s => s.StackSize * 100 / Math.Max(1, s.Collectible.CombustibleProps.SmeltedRatio));
            var block = world.GetBlock(CodeWithVariant("type", "smelted")) as BlockSmeltedContainer;
            if (block == null || smelted.ResolvedItemstack == null) return;
            var stack = new ItemStack(block);
            block.SetContents(stack, smelted.ResolvedItemstack, units);
            stack.Collectible.SetTemperature(world, stack, GetIngredientsTemperature(world, stacks), true);
            outputSlot.Itemstack = stack;
            inputSlot.Itemstack = null;
            foreach (var slot in cookingSlotsProvider.Slots) slot.Itemstack = null;
        }

        public virtual float GetMeltingPoint(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemSlot inputSlot) =>
            GetIngredients(world, cookingSlotsProvider).Where(s => s != null).Select(s => (float)(s.Collectible.CombustibleProps?.MeltingPoint ?? 0)).DefaultIfEmpty(0).Max();

        public virtual float GetMeltingDuration(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemSlot inputSlot) =>
            GetIngredients(world, cookingSlotsProvider).Where(s => s != null).Sum(s => (s.Collectible.CombustibleProps?.MeltingDuration ?? 0) * s.StackSize);

        public virtual string GetOutputText(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemSlot inputSlot)
        {
            if (!CanSmelt(world, cookingSlotsProvider, inputSlot.Itemstack, null)) return null;
            var stacks = GetIngredients(world, cookingSlotsProvider).Where(s => s != null).ToArray();
            var smelted = Smelted(stacks[0]);
            smelted.Resolve(world, "crucible");
            int units = stacks.Sum(s => s.StackSize * 100 / Math.Max(1, s.Collectible.CombustibleProps.SmeltedRatio));
            return Vintagestory.API.Config.Lang.Get("Will create {0} units of {1}", units, GetMetal(smelted.ResolvedItemstack));
        }

        public virtual float GetIngredientsTemperature(IWorldAccessor world, ItemStack[] ingredients) =>
            ingredients.Where(s => s != null).Select(s => s.Collectible.GetTemperature(world, s)).DefaultIfEmpty(20).Min();

        public static string GetMetal(ItemStack stack) =>
            stack?.Collectible?.Variant != null && stack.Collectible.Variant.TryGetValue("metal", out var m) ? m : stack?.Collectible?.LastCodePart();
    }
}
