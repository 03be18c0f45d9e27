using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;

namespace IndustrialStory
{
    /// <summary>
    /// A crucible alloy: metal ingredients within their share of the melt, catalysts that must be
    /// present (and are consumed), and the output metal, either molten or as loose items.
    /// </summary>
    public class CrucibleAlloyRecipe
    {
        public string Code;
        public bool Enabled = true;
        public JsonItemStack Output;
        public CrucibleMetalIngredient[] MetalIngredients = new CrucibleMetalIngredient[0];
        public CrucibleCatalyst[] Catalysts = new CrucibleCatalyst[0];
        /// <summary>The output is loose items in the crucible's slots instead of molten metal.</summary>
        public bool LooseOutput;
        /// <summary>Metal units per loose output item.</summary>
        public int UnitsPerOutputItem = 5;
        public float MinTemperature;
        /// <summary>Seconds per 100 output units; zero keeps the vanilla duration.</summary>
        public float MeltingDuration;

        public bool Resolve(IWorldAccessor world)
        {
            bool ok = Output != null && Output.Resolve(world, "crucible alloy " + Code);
            foreach (var i in MetalIngredients) ok &= i.Resolve(world, Code);
            foreach (var c in Catalysts) ok &= c.Resolve(world, Code);
            return ok;
        }

        private CrucibleMetalIngredient IngredientFor(ItemStack stack) =>
            MetalIngredients.FirstOrDefault(i => i.ResolvedCollectible == stack.Collectible);

        private bool IsCatalyst(ItemStack stack) => Catalysts.Any(c => c.ResolvedCollectible == stack.Collectible);

        /// <summary>All units of the metal ingredients; catalysts add none.</summary>
        public int GetOutputUnits(ItemStack[] stacks)
        {
            int units = 0;
            foreach (var s in stacks)
            {
                if (s?.Collectible == null) continue;
                var ingredient = IngredientFor(s);
                if (ingredient != null) units += ingredient.GetUnitsPerItem(s) * s.StackSize;
            }
            return units;
        }

        /// <summary>Silver grade summed over the ingredients, each weighted by its units.</summary>
        public double GetOutputSilver(ItemStack[] stacks)
        {
            double silver = 0;
            foreach (var s in stacks)
            {
                if (s?.Collectible == null) continue;
                var ingredient = IngredientFor(s);
                if (ingredient != null) silver += s.Attributes.GetDouble("silverGrade", 0) * ingredient.GetUnitsPerItem(s) * s.StackSize;
            }
            return silver;
        }

        public int GetOutputStackSize(int units) => units / Math.Max(1, UnitsPerOutputItem);

        /// <summary>Only ingredients and catalysts, and each ingredient within its share of the metal.</summary>
        private bool MetalsMatch(ItemStack[] stacks)
        {
            int total = GetOutputUnits(stacks);
            if (total <= 0) return false;
            foreach (var s in stacks)
            {
                if (s?.Collectible == null) continue;
                if (IngredientFor(s) == null && !IsCatalyst(s)) return false;
            }
            foreach (var ingredient in MetalIngredients)
            {
                int units = 0;
                foreach (var s in stacks)
                {
                    if (s?.Collectible != null && s.Collectible == ingredient.ResolvedCollectible) units += ingredient.GetUnitsPerItem(s) * s.StackSize;
                }
                float ratio = units / (float)total;
                if (ratio < ingredient.MinRatio - 0.0001f || ratio > ingredient.MaxRatio + 0.0001f) return false;
            }
            return true;
        }

        private int CatalystHeld(ItemStack[] stacks, CrucibleCatalyst catalyst) =>
            stacks.Where(s => s?.Collectible != null && s.Collectible == catalyst.ResolvedCollectible).Sum(s => s.StackSize);

        public bool Matches(ItemStack[] stacks)
        {
            if (!MetalsMatch(stacks)) return false;
            int total = GetOutputUnits(stacks);
            return Catalysts.All(c => CatalystHeld(stacks, c) >= c.GetRequiredQuantity(total));
        }

        /// <summary>True when the metals match but a catalyst is short; names it and how many more are needed.</summary>
        public bool MatchesExceptCatalyst(ItemStack[] stacks, out CrucibleCatalyst missingCatalyst, out int missingQuantity)
        {
            missingCatalyst = null;
            missingQuantity = 0;
            if (!MetalsMatch(stacks)) return false;
            int total = GetOutputUnits(stacks);
            foreach (var c in Catalysts)
            {
                int short_ = c.GetRequiredQuantity(total) - CatalystHeld(stacks, c);
                if (short_ > 0)
                {
                    missingCatalyst = c;
                    missingQuantity = short_;
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// The crucible alloy recipes. The server reads them from recipes/crucible/ and keeps each file's
    /// text, which clients get in a CrucibleAlloySyncPacket.
    /// </summary>
    public class CrucibleAlloyRecipeRegistry
    {
        private readonly ICoreAPI api;

        public List<CrucibleAlloyRecipe> Recipes { get; } = new();
        public List<string> SyncJsons { get; } = new();

        public CrucibleAlloyRecipeRegistry(ICoreAPI api)
        {
            this.api = api;
        }

        public void LoadRecipes()
        {
            foreach (var asset in RecipeAssets.Files(api, "recipes/crucible/"))
            {
                SyncJsons.Add(asset.ToText());
            }
            LoadFromSync(SyncJsons.ToArray());
        }

        /// <summary>Recipes whose codes do not all resolve are left out (their Resolve logs why).</summary>
        public void LoadFromSync(string[] jsons)
        {
            Recipes.Clear();
            foreach (var json in jsons ?? Array.Empty<string>())
            {
                foreach (var recipe in RecipeAssets.Parse<CrucibleAlloyRecipe>(json))
                {
                    if (recipe.Enabled && recipe.Resolve(api.World)) Recipes.Add(recipe);
                }
            }
            api.Logger.Notification("[IndustrialStory] Loaded {0} crucible alloy recipes", Recipes.Count);
        }

        public CrucibleAlloyRecipe GetMatchingRecipe(ItemStack[] stacks)
        {
            foreach (var recipe in Recipes) if (recipe.Matches(stacks)) return recipe;
            return null;
        }
    }
}
