// Plain stand-in for the game's cooking recipes: each ingredient takes between MinQuantity and
// MaxQuantity of the input stacks; the servings are the fewest portions any matched stack holds.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace Vintagestory.GameContent
{
    public class CookingRecipe
    {
        public AssetLocation Code;
        public CookingRecipeIngredient[] Ingredients;
        public TransitionableProperties PerishableProps;
        public JsonItemStack CooksInto;
        public bool Matches(ItemStack[] inputStacks, ref int quantityServings)
        {
            var inputs = inputStacks.Where(s => s != null).ToList();
            int servings = int.MaxValue;
            foreach (var ing in Ingredients)
            {
                var matched = inputs.Where(ing.Matches).ToList();
                if (matched.Count < ing.MinQuantity || matched.Count > ing.MaxQuantity) return false;
                foreach (var s in matched) { servings = Math.Min(servings, s.StackSize / Math.Max(1, ing.GetMatchingStack(s).StackSize)); inputs.Remove(s); }
            }
            if (inputs.Count > 0 || servings == int.MaxValue) return false;
            quantityServings = servings;
            return true;
        }
        public CookingRecipeIngredient GetIngrendientFor(ItemStack stack) => Ingredients.FirstOrDefault(i => i.Matches(stack));
        /// <summary>
        /// The game builds the meal name from its ingredients; here inputStacks is ignored and only
        /// the recipe code counts.
        /// </summary>
        public string GetOutputName(IWorldAccessor worldForResolve, ItemStack[] inputStacks) => Lang.Get("mealrecipe-name-" + Code?.Path);
    }
}
