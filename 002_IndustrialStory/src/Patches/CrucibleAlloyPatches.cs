/*
 * Takes over crucible smelting in BlockSmeltingContainer through Harmony patches: the vanilla
 * alloy matcher always returns null, and the smelt check, smelting, melting point, melting
 * duration and output text consult the mod's CrucibleAlloyRecipeRegistry instead. Each patch first
 * fetches the registry from the mod system and leaves the vanilla behaviour unchanged when it is
 * absent. A batch made only of liquation mixture is handled ahead of any recipe and split into
 * molten lead and copper bits. A matched recipe either fills the crucible with molten metal or,
 * for loose outputs, puts item stacks back into the cooking slots. Both recipe paths finish with
 * ConsumeReagents, which takes the catalyst quantities and clears the remaining ingredients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace IndustrialStory.Patches
{
    // Crucible Alloy Recipes
    // ----------------------
    // Routes crucible smelting through the mod's multi-input alloy recipes, replaces the vanilla alloy matcher,
    // and splits liquation mixture batches into lead and copper bits.

    internal static class CrucibleAlloyPatches
    {
        [HarmonyPatch(typeof(BlockSmeltingContainer), nameof(BlockSmeltingContainer.GetMatchingAlloy))]
        public static class PatchGetMatchingAlloy
        {
            /// <summary>
            /// Returning false means the vanilla matcher body never runs and every caller receives
            /// null, so mod alloys are matched through the registry in the patches below instead.
            /// </summary>
            public static bool Prefix(ref AlloyRecipe __result)
            {
                __result = null;
                return false;
            }
        }

        [HarmonyPatch(typeof(BlockSmeltingContainer), nameof(BlockSmeltingContainer.CanSmelt))]
        public static class PatchCanSmelt
        {
            /// <summary>
            /// Returning false with __result set to true skips vanilla and reports the batch as
            /// smeltable. Returning true lets vanilla CanSmelt decide, which covers a missing
            /// registry and ingredients that are neither a liquation batch nor a registry recipe.
            /// </summary>
            public static bool Prefix(BlockSmeltingContainer __instance, IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemStack inputStack, ItemStack outputStack, ref bool __result)
            {
                CrucibleAlloyRecipeRegistry reg = GetRegistry(world);
                if (reg == null) return true;

                ItemStack[] ingredients = __instance.GetIngredients(world, cookingSlotsProvider);
                // Liquation is checked before the registry, so a pure mixture batch smelts even
                // when no recipe lists it.
                if (IsLiquationBatch(ingredients))
                {
                    __result = true;
                    return false;
                }

                if (reg.GetMatchingRecipe(ingredients) != null)
                {
                    __result = true;
                    return false;
                }

                return true;
            }
        }

        [HarmonyPatch(typeof(BlockSmeltingContainer), nameof(BlockSmeltingContainer.DoSmelt))]
        public static class PatchDoSmelt
        {
            /// <summary>
            /// Follows the same order as CanSmelt: liquation, then a registry recipe, then vanilla
            /// when nothing matches. The ingredients are read once here, before ConsumeReagents
            /// clears the slots, so every later step works from this snapshot.
            /// </summary>
            public static bool Prefix(BlockSmeltingContainer __instance, IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemSlot inputSlot, ItemSlot outputSlot)
            {
                CrucibleAlloyRecipeRegistry reg = GetRegistry(world);
                if (reg == null) return true;

                ItemStack[] ingredients = __instance.GetIngredients(world, cookingSlotsProvider);

                if (IsLiquationBatch(ingredients))
                {
                    DoLiquation(__instance, world, ingredients, inputSlot, outputSlot, cookingSlotsProvider);
                    return false;
                }

                CrucibleAlloyRecipe recipe = reg.GetMatchingRecipe(ingredients);
                if (recipe == null) return true;

                // Loose outputs never use the smelted block variant.
                if (recipe.LooseOutput)
                {
                    DoLooseSmelt(__instance, world, recipe, ingredients, inputSlot, outputSlot, cookingSlotsProvider);
                    return false;
                }

                Block smeltedBlock = world.GetBlock(__instance.CodeWithVariant("type", "smelted"));
                var contents = smeltedBlock as BlockSmeltedContainer;
                // Returning false here also skips vanilla, so with no smelted variant nothing is
                // consumed and the input slot keeps its stack.
                if (contents == null)
                {
                    world.Logger.Error($"[CrucibleAlloy] Could not find smelted block variant for {__instance.Code}");
                    return false;
                }

                ItemStack stack = new ItemStack(smeltedBlock, 1);
                ItemStack outputMetal = recipe.Output.ResolvedItemstack.Clone();
                int outputUnits = recipe.GetOutputUnits(ingredients);

                // What was the total silver grade of the melt ingredients?
                double silverGrade = recipe.GetOutputSilver(ingredients);
                // The total is divided by the output units to store a per-unit grade. For example,
                // a total of 2.0 over 200 units is stored as 0.01. Zero units are skipped so there
                // is no division by zero.
                if (silverGrade > 0 && outputUnits > 0) outputMetal.Attributes.SetDouble("silverGrade", silverGrade / outputUnits);

                contents.SetContents(stack, outputMetal, outputUnits);
                // The temperature is taken from the ingredients, so the smelted stack starts as
                // hot as the melt.
                stack.Collectible.SetTemperature(world, stack, __instance.GetIngredientsTemperature(world, ingredients), true);

                outputSlot.Itemstack = stack;
                inputSlot.Itemstack = null;

                // This runs after the output is placed. It takes the catalyst quantity needed for
                // outputUnits and clears every non-catalyst cooking slot, so any surplus catalyst
                // stays behind.
                ConsumeReagents(recipe, cookingSlotsProvider, outputUnits);
                return false;
            }
        }

        [HarmonyPatch(typeof(BlockSmeltingContainer), nameof(BlockSmeltingContainer.GetMeltingPoint))]
        public static class PatchGetMeltingPoint
        {
            /// <summary>
            /// The postfix can only raise the result. A recipe MinTemperature of 1100 over a
            /// vanilla 1000 gives 1100, while a lower MinTemperature keeps the vanilla value.
            /// </summary>
            public static void Postfix(BlockSmeltingContainer __instance, IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemSlot inputSlot, ref float __result)
            {
                CrucibleAlloyRecipeRegistry reg = GetRegistry(world);
                if (reg == null) return;

                ItemStack[] ingredients = __instance.GetIngredients(world, cookingSlotsProvider);
                CrucibleAlloyRecipe recipe = reg.GetMatchingRecipe(ingredients);
                if (recipe != null && recipe.MinTemperature > __result) __result = recipe.MinTemperature;
            }
        }

        [HarmonyPatch(typeof(BlockSmeltingContainer), nameof(BlockSmeltingContainer.GetMeltingDuration))]
        public static class PatchGetMeltingDuration
        {
            public static void Postfix(BlockSmeltingContainer __instance, IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemSlot inputSlot, ref float __result)
            {
                CrucibleAlloyRecipeRegistry reg = GetRegistry(world);
                if (reg == null) return;

                ItemStack[] ingredients = __instance.GetIngredients(world, cookingSlotsProvider);
                CrucibleAlloyRecipe recipe = reg.GetMatchingRecipe(ingredients);
                if (recipe == null || recipe.MeltingDuration <= 0) return;

                // The duration scales with the melt size. A MeltingDuration of 30 with 200 output
                // units gives 30 * 200 / 100 = 60. A zero or negative MeltingDuration keeps the
                // vanilla duration.
                __result = recipe.MeltingDuration * recipe.GetOutputUnits(ingredients) / 100f;
            }
        }

        [HarmonyPatch(typeof(BlockSmeltingContainer), nameof(BlockSmeltingContainer.GetOutputText))]
        public static class PatchGetOutputText
        {
            public static bool Prefix(BlockSmeltingContainer __instance, IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemSlot inputSlot, ref string __result)
            {
                // Only an input stack whose collectible is a smelting container is handled here;
                // anything else gets the vanilla text.
                if (inputSlot.Itemstack == null) return true;
                if (!(inputSlot.Itemstack.Collectible is BlockSmeltingContainer container)) return true;

                CrucibleAlloyRecipeRegistry reg = GetRegistry(world);
                if (reg == null) return true;

                ItemStack[] ingredients = container.GetIngredients(world, cookingSlotsProvider);

                // Liquation mixture batch -> describe the split, same idea as the crucible alloy match line below.
                if (IsLiquationBatch(ingredients))
                {
                    // This mirrors the arithmetic in DoLiquation. For example, 4 mixture bits give
                    // 20 units; lead is Math.Round(14) = 14, leaving 6 copper units, and 6 / 5 = 1
                    // bit by integer division.
                    int totalUnits = 0;
                    foreach (ItemStack s in ingredients)
                    {
                        if (IsLiquationMixture(s)) totalUnits += LiquationUnitsPerBit * s.StackSize;
                    }
                    int leadUnits = (int)Math.Round(totalUnits * LeadFraction);
                    __result = Lang.Get("Will liquate into {0} units of lead and {1} copper bits", leadUnits, (totalUnits - leadUnits) / LiquationUnitsPerBit);
                    return false;
                }

                CrucibleAlloyRecipe recipe = reg.GetMatchingRecipe(ingredients);
                if (recipe != null)
                {
                    int units = recipe.GetOutputUnits(ingredients);
                    if (recipe.LooseOutput)
                    {
                        int stackSize = recipe.GetOutputStackSize(units);
                        __result = Lang.Get("industrialstory:crucible-willproduce-loose", stackSize, recipe.Output.ResolvedItemstack.GetName());
                    }
                    else
                    {
                        string metalName = BlockSmeltingContainer.GetMetal(recipe.Output.ResolvedItemstack);
                        __result = Lang.Get("Will create {0} units of {1}", units, metalName);
                    }
                    return false;
                }

                // This is reached only when no recipe matches fully. The first recipe that would
                // match apart from a catalyst names that catalyst and its missing quantity. If no
                // recipe does, the vanilla text is shown.
                foreach (CrucibleAlloyRecipe r in reg.Recipes)
                {
                    if (r.MatchesExceptCatalyst(ingredients, out CrucibleCatalyst missingCat, out int missingQty))
                    {
                        string catalystName = new ItemStack(missingCat.ResolvedCollectible, 1).GetName();
                        __result = Lang.Get("industrialstory:crucible-needs-catalyst", missingQty, catalystName);
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Each liquation mixture bit counts as this many units; this share of the units comes out as lead,
        /// the rest as copper bits.
        /// </summary>
        private const int LiquationUnitsPerBit = 5;
        private const double LeadFraction = 0.7;

        /// <summary>
        /// The check is null-safe: a null stack, collectible or variant map counts as not being
        /// mixture.
        /// </summary>
        private static bool IsLiquationMixture(ItemStack s) => s?.Collectible?.Variant != null
            && s.Collectible.Variant.TryGetValue("metal", out string metal)
            && metal == "liquationmixture";

        /// <summary>True if every non-empty stack is liquation mixture and there is at least one.</summary>
        private static bool IsLiquationBatch(ItemStack[] stacks)
        {
            // found stays false when every slot is empty, so an empty crucible is not treated as a
            // liquation batch.
            bool found = false;
            foreach (ItemStack s in stacks)
            {
                if (s?.Collectible == null) continue;
                if (!IsLiquationMixture(s)) return false;
                found = true;
            }
            return found;
        }

        private static void DoLiquation(BlockSmeltingContainer crucible, IWorldAccessor world, ItemStack[] stacks, ItemSlot inputSlot, ItemSlot outputSlot, ISlotProvider cookingSlotsProvider)
        {
            int totalUnits = 0;
            double silverGrade = 0;
            foreach (ItemStack s in stacks)
            {
                if (!IsLiquationMixture(s)) continue;
                int units = LiquationUnitsPerBit * s.StackSize;
                totalUnits += units;
                // The sum weights each grade by its units. Null Attributes make the whole term
                // null, and ?? 0 then adds nothing.
                silverGrade += s.Attributes?.GetDouble("silverGrade", 0) * units ?? 0;
            }

            int leadUnits = (int)Math.Round(totalUnits * LeadFraction);
            int copperUnits = totalUnits - leadUnits;

            var smeltedBlock = world.GetBlock(crucible.CodeWithVariant("type", "smelted"));
            // When there is no smelted variant or the lead share rounds to zero, the output slot
            // is emptied and no lead is produced.
            if (smeltedBlock is BlockSmeltedContainer contents && leadUnits > 0)
            {
                ItemStack lead = new ItemStack(world.GetItem(new AssetLocation("game:ingot-lead")), 1);
                // All the silver is carried into the lead, so the per-unit grade rises. For
                // example, 10 bits at 0.01 give 50 units and a total of 0.5; spread over 35 lead
                // units, that is about 0.0143.
                if (silverGrade > 0) lead.Attributes.SetDouble("silverGrade", silverGrade / leadUnits);

                ItemStack stack = new ItemStack(smeltedBlock, 1);
                contents.SetContents(stack, lead, leadUnits);
                stack.Collectible.SetTemperature(world, stack, crucible.GetIngredientsTemperature(world, stacks), true);
                outputSlot.Itemstack = stack;
            }
            else
            {
                outputSlot.Itemstack = null;
            }

            // Copper units beyond a multiple of 5 are dropped: 15 units make 3 bits, and 16 units
            // still make 3.
            int bits = copperUnits / LiquationUnitsPerBit;
            Item bit = world.GetItem(new AssetLocation("game:metalbit-copper"));
            // copperBits stays null when the copper bit item is missing or the bit count is zero.
            ItemStack copperBits = bit != null && bits > 0 ? new ItemStack(bit, bits) : null;

            // Copper bits go to the furnace's extra slot when it has one, otherwise they take the input slot.
            if (cookingSlotsProvider is BlockEntityBrickFurnace bf && bf.Inventory.Count > 7)
            {
                // The slot at index 7 is used only when the inventory has more than 7 slots.
                // Either way, the previous stack in the input slot is discarded: it is cleared
                // here, and overwritten in the else branch.
                bf.Inventory[7].Itemstack = copperBits;
                bf.Inventory[7].MarkDirty();
                inputSlot.Itemstack = null;
            }
            else
            {
                inputSlot.Itemstack = copperBits;
            }

            // Clearing every cooking slot consumes the mixture stacks that were read into stacks
            // above.
            foreach (ItemSlot slot in cookingSlotsProvider.Slots)
            {
                slot.Itemstack = null;
            }
            inputSlot.MarkDirty();
            outputSlot.MarkDirty();
        }

        /// <summary>
        /// Put a loose recipe output into the crucible's cooking slots, topping up existing stacks first,
        /// instead of filling the crucible with molten metal.
        /// </summary>
        private static void DoLooseSmelt(BlockSmeltingContainer crucible, IWorldAccessor world, CrucibleAlloyRecipe recipe, ItemStack[] stacks, ItemSlot inputSlot, ItemSlot outputSlot, ISlotProvider cookingSlotsProvider)
        {
            int units = recipe.GetOutputUnits(stacks);
            int stackSize = recipe.GetOutputStackSize(units);
            // A zero stack size returns before anything is consumed or written, and DoSmelt has
            // already skipped vanilla, so the ingredients stay where they are.
            if (stackSize <= 0) return;

            ItemStack output = recipe.Output.ResolvedItemstack.Clone();
            output.StackSize = stackSize;

            // Reagents are consumed before depositing, so the cleared ingredient slots are free to
            // take the output.
            ConsumeReagents(recipe, cookingSlotsProvider, units);

            DepositLooseOutput(world, output, cookingSlotsProvider, outputSlot);
            inputSlot.MarkDirty();
            outputSlot.MarkDirty();
        }

        private static void DepositLooseOutput(IWorldAccessor world, ItemStack output, ISlotProvider cookingSlotsProvider, ItemSlot outputSlot)
        {
            int remaining = output.StackSize;
            int maxStack = output.Collectible.MaxStackSize;

            foreach (ItemSlot slot in cookingSlotsProvider.Slots)
            {
                if (remaining <= 0) break;
                ItemStack existing = slot.Itemstack;
                // The match ignores GlobalConstants.IgnoredStackAttributes, so stacks that differ
                // only in those attributes are topped up.
                if (existing != null && existing.Equals(world, output, GlobalConstants.IgnoredStackAttributes))
                {
                    int room = maxStack - existing.StackSize;
                    int move = Math.Min(remaining, room);
                    if (move > 0)
                    {
                        existing.StackSize += move;
                        remaining -= move;
                        slot.MarkDirty();
                    }
                }
            }

            // Empty slots are filled only after matching stacks are topped up. For example, 70
            // items with MaxStackSize 64 and one slot holding 60 add 4 there, then put 64 and then
            // 2 into empty slots.
            foreach (ItemSlot slot in cookingSlotsProvider.Slots)
            {
                if (remaining <= 0) break;
                if (slot.Itemstack == null)
                {
                    ItemStack chunk = output.Clone();
                    chunk.StackSize = Math.Min(remaining, maxStack);
                    remaining -= chunk.StackSize;
                    slot.Itemstack = chunk;
                    slot.MarkDirty();
                }
            }

            if (remaining <= 0) return;

            ItemStack overflow = output.Clone();
            overflow.StackSize = remaining;
            // The overflow goes first into an empty output slot. If the output slot is taken and
            // the provider is a block entity, the items spawn at the block centre. Otherwise they
            // merge into a matching output stack, or are logged as lost.
            if (outputSlot.Itemstack == null)
            {
                outputSlot.Itemstack = overflow;
            }
            else if (cookingSlotsProvider is BlockEntity be)
            {
                world.SpawnItemEntity(overflow, be.Pos.ToVec3d().Add(0.5, 0.5, 0.5));
            }
            else if (outputSlot.Itemstack.Equals(world, output, GlobalConstants.IgnoredStackAttributes))
            {
                outputSlot.Itemstack.StackSize += remaining;
            }
            else
            {
                world.Logger.Error("[CrucibleAlloy] No room for {0}x{1} loose smelt output, items lost", remaining, output.Collectible.Code);
            }
            outputSlot.MarkDirty();
        }

        private static void ConsumeReagents(CrucibleAlloyRecipe recipe, ISlotProvider cookingSlotsProvider, int totalUnits)
        {
            foreach (CrucibleCatalyst cat in recipe.Catalysts)
            {
                // The required amount is drawn from the slots in order until it is met; the slot
                // loop stops once nothing is needed.
                int need = cat.GetRequiredQuantity(totalUnits);
                foreach (ItemSlot slot in cookingSlotsProvider.Slots)
                {
                    if (need <= 0) break;
                    var st = slot.Itemstack;
                    // Collectibles are compared by reference to the catalyst's resolved
                    // collectible.
                    if (st?.Collectible == cat.ResolvedCollectible)
                    {
                        int take = Math.Min(need, st.StackSize);
                        st.StackSize -= take;
                        need -= take;
                        if (st.StackSize <= 0) slot.Itemstack = null;
                        slot.MarkDirty();
                    }
                }
            }

            // Catalysts whose collectible did not resolve are left out, so their stacks are
            // cleared like any other ingredient.
            var keep = new HashSet<CollectibleObject>(recipe.Catalysts.Select(c => c.ResolvedCollectible).Where(c => c != null));
            foreach (ItemSlot slot in cookingSlotsProvider.Slots)
            {
                // Everything left that is not a catalyst gets cleared out.
                if (slot.Itemstack?.Collectible != null && !keep.Contains(slot.Itemstack.Collectible))
                {
                    slot.Itemstack = null;
                    slot.MarkDirty();
                }
            }
        }

        private static CrucibleAlloyRecipeRegistry GetRegistry(IWorldAccessor world)
        {
            // A missing mod system or an unset registry returns null, and each patch treats that
            // as leaving the vanilla behaviour unchanged.
            IndustrialStoryModSystem mod = world.Api.ModLoader.GetModSystem<IndustrialStoryModSystem>();
            return mod?.CrucibleAlloyRegistry;
        }
    }
}
