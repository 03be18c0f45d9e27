using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace IndustrialStory
{
    /// <summary>
    /// The molds casting sand can be stamped with: the ceramic mold clayforming recipes, taken
    /// before IndustrialStoryModSystem removes them, keyed by mold name (the output's last code part,
    /// "toolmold-raw-axe" gives "axe"). Their voxel patterns give the stamped shape.
    /// </summary>
    public static class CastingSandMoldRegistry
    {
        public static Dictionary<string, ClayFormingRecipe> Molds { get; } = new();

        public static void PopulateRegistry(ICoreAPI api)
        {
            Molds.Clear();
            foreach (var recipe in ApiAdditions.GetClayformingRecipes(api))
            {
                var path = recipe?.Output?.Code?.Path;
                if (path == null || !(path.StartsWith("toolmold-") || path.StartsWith("tablewaremold-"))) continue;
                Molds[path.Substring(path.LastIndexOf('-') + 1)] = recipe;
            }
            api.Logger.Notification("[IndustrialStory] {0} casting sand molds", Molds.Count);
        }
    }
}
