using System;
using System.Collections.Concurrent;
using Vintagestory.API.Common;
using Vintagestory.GameContent;
using GardaRio.Config;

namespace GardaRio.Inventory;

/// <summary>
/// Slot for cooking ingredients on the canning bench; rejects cans, and accepts whatever matches
/// any ingredient of any registered cooking recipe.
/// </summary>
public class ItemSlotCanningBenchIngredient : ItemSlotWatertight
{
    // Cache cooking ingredient lookups globally
    private static readonly ConcurrentDictionary<string, bool> CookingIngredientCache = new ConcurrentDictionary<string, bool>();

    /// <summary>
    /// Sized to the larger of the two serving counts so a single slot can fill either a can or a
    /// jar.
    /// </summary>
    public override int MaxSlotStackSize =>
        Math.Max(ModSystemCannedGoodsConfig.ServingsPerCan, ModSystemCannedGoodsConfig.ServingsPerJar);

    public ItemSlotCanningBenchIngredient(InventoryBase inventory, float capacityLitres = 4f)
        : base(inventory, capacityLitres) { }

    public override bool CanHold(ItemSlot sourceSlot)
    {
        if (sourceSlot?.Itemstack == null) return false;

        var item = sourceSlot.Itemstack.Collectible;
        if (item?.Code == null) return false;

        // Exclude cans, empty and filled
        if (item.Code.Domain == "gardario" && item.Code.Path.StartsWith("can")) return false;

        var api = this.Inventory?.Api;
        if (api == null) return false;

        // Check cache first
        var codeStr = item.Code.ToString();
        // The cache is keyed by item code only and is never cleared, so a verdict computed once
        // holds for the rest of the process, including after recipes change.
        if (CookingIngredientCache.TryGetValue(codeStr, out var cached))
        {
            return cached;
        }

        // Compute if not cached
        bool result = IsValidCookingIngredient(sourceSlot.Itemstack, api);
        // Concurrent dictionary because slot checks may run on more than one thread; a duplicate
        // compute just overwrites with the same answer.
        CookingIngredientCache[codeStr] = result;

        return result;
    }

    /// <summary>
    /// Both the base merge rules and the ingredient filter must pass before items are pulled in.
    /// </summary>
    public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge)
        => base.CanTakeFrom(sourceSlot, priority) && CanHold(sourceSlot);

    /// <summary>
    /// Non-liquids stack up to MaxSlotStackSize; liquids use the base behaviour
    /// </summary>
    public override int GetRemainingSlotSpace(ItemStack forItemstack)
    {
        if (forItemstack?.Collectible?.IsLiquid() == true)
        {
            return base.GetRemainingSlotSpace(forItemstack);
        }

        // If the slot already holds more than the maximum, the remaining space is zero, never
        // negative.
        var remaining = MaxSlotStackSize - StackSize;
        return remaining >= 0 ? remaining : 0;
    }

    /// <summary>
    /// Linear scan over every recipe and ingredient, which is why CanHold caches the result per
    /// code.
    /// </summary>
    private static bool IsValidCookingIngredient(ItemStack stack, ICoreAPI api)
    {
        var recipeSystem = api.ModLoader.GetModSystem<RecipeRegistrySystem>(true);
        if (recipeSystem?.CookingRecipes == null) return false;

        var itemCode = stack.Collectible?.Code;
        if (itemCode == null) return false;

        // Iterate all cooking recipes and check if this item matches any ingredient
        foreach (var recipe in recipeSystem.CookingRecipes)
        {
            if (recipe?.Ingredients == null) continue;

            foreach (var ing in recipe.Ingredients)
            {
                if (ing == null) continue;

                // Use the recipe's own matching logic
                if (ing.Matches(stack)) return true;

                // Also check each acceptable stack variant
                if (ing.ValidStacks != null)
                {
                    foreach (var validStack in ing.ValidStacks)
                    {
                        // Check if the ingredient item itself matches (e.g., wildcard item)
                        if (validStack?.Code != null && stack.Collectible.WildCardMatch(validStack.Code))
                            return true;

                        // Check cooked output
                        var cookedCode = validStack?.CookedStack?.Code;
                        // Cooked forms of an ingredient are also accepted, so already cooked items
                        // qualify.
                        if (cookedCode != null && stack.Collectible.WildCardMatch(cookedCode))
                            return true;
                    }
                }
            }
        }

        return false;
    }
}
