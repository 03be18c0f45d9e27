/*
 * Describes a metal input of a crucible alloy recipe, holding its min and max ratio bounds.
 * Resolve looks up its collectible and returns false, after logging a warning, if the code is not
 * found. GetUnitsPerItem works out how many metal units one item of the stack contributes.
 */
using Vintagestory.API.Common;

namespace IndustrialStory
{
    public class CrucibleMetalIngredient
    {
        public AssetLocation Code { get; set; }
        public string Type { get; set; } = "item";
        public float MinRatio { get; set; }
        public float MaxRatio { get; set; }
        public int UnitsPerItem { get; set; }

        public CollectibleObject ResolvedCollectible { get; private set; }

        public bool Resolve(IWorldAccessor world, string recipeCode)
        {
            ResolvedCollectible = Type == "item"
                ? world.GetItem(Code)
                : (CollectibleObject)world.GetBlock(Code);

            if (ResolvedCollectible == null)
            {
                world.Logger.Warning($"[CrucibleAlloy] Recipe '{recipeCode}': metal ingredient '{Code}' not found, recipe disabled");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The first positive value wins, in this order: UnitsPerItem, the collectible's
        /// "metalUnits" attribute, then the stack's "absorbedLead" attribute. Otherwise it returns
        /// 5, which includes a null stack.
        /// </summary>
        public int GetUnitsPerItem(ItemStack stack)
        {
            if (UnitsPerItem > 0) return UnitsPerItem;
            if (stack?.Collectible?.Attributes?["metalUnits"]?.AsInt(0) is int a && a > 0) return a;
            if (stack?.Attributes?.GetInt("absorbedLead", 0) is int b && b > 0) return b;
            return 5;
        }
    }
}
