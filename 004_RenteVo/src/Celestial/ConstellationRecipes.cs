/*
 * Reads the constellation recipe file into a static list that ConstellationLore walks after each
 * rung change; each recipe maps constellation codes to the lowest rung it needs. Loading checks
 * every code against ConstellationRegistry, so that registry must be loaded first or every recipe
 * is dropped.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Vintagestory.API.Common;

namespace RenteVo.Celestial
{
    /// <summary>A recipe of constellations: each named shape must reach at least the given rung (0-4).</summary>
    public sealed class ConstellationRecipe
    {
        [JsonProperty("code")] public string Code { get; set; } = "";
        [JsonProperty("requires")] public Dictionary<string, int> Requires { get; set; } = new();
    }

    public sealed class ConstellationRecipesDoc
    {
        [JsonProperty("recipes")] public List<ConstellationRecipe> Recipes { get; set; } = new();
    }

    /// <summary>
    /// The recipes from config/constellation-recipes.json. A recipe naming an unknown constellation
    /// or a rung outside 1-4 is dropped, so the constellation registry must load first.
    /// </summary>
    public static class ConstellationRecipes
    {
        /// <summary>
        /// Replaced by a new list on each load rather than cleared, so a list read earlier through
        /// All keeps the old recipes.
        /// </summary>
        static List<ConstellationRecipe> _recipes = new();

        public static IReadOnlyList<ConstellationRecipe> All => _recipes;

        public static void LoadFromAssets(ICoreAPI api)
        {
            // Reset before the file lookup, so a missing file leaves no recipes, while an
            // exception partway through the loop keeps only those already added.
            _recipes = new List<ConstellationRecipe>();
            var asset = api.Assets.TryGet(new AssetLocation("rentevo", "config/constellation-recipes.json"), true);
            if (asset == null)
            {
                api.Logger.Warning("[RA Astral] config/constellation-recipes.json not found -- no constellation recipes.");
                return;
            }
            try
            {
                foreach (var recipe in asset.ToObject<ConstellationRecipesDoc>().Recipes)
                {
                    // A null recipe, one with no code or one with an empty requires map is
                    // dropped. One bad entry drops the whole recipe, e.g. an unknown code or a
                    // rung below Glimpsed or above Attuned.
                    bool valid = !string.IsNullOrEmpty(recipe?.Code) && recipe.Requires.Count > 0;
                    if (valid)
                        foreach (var (code, rung) in recipe.Requires)
                            if (ConstellationRegistry.Get(code) == null || rung < (int)WitnessRung.Glimpsed || rung > (int)WitnessRung.Attuned) valid = false;
                    if (valid) _recipes.Add(recipe);
                    else api.Logger.Warning("[RA Astral] Constellation recipe '{0}' names an unknown shape or a bad rung -- dropped.", recipe?.Code);
                }
            }
            catch (Exception ex)
            {
                api.Logger.Warning("[RA Astral] Failed to parse constellation-recipes.json: {0}", ex.Message);
                // Returns before the count notice, so a failed load logs only the warning.
                return;
            }
            api.Logger.Notification("[RA Astral] Loaded {0} constellation recipe(s).", _recipes.Count);
        }
    }
}
