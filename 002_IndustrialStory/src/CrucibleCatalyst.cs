/*
 * Describes a catalyst item or block that a crucible alloy recipe requires, and how much of it is
 * needed. Resolve looks the catalyst up in the world and must succeed before ResolvedCollectible
 * is usable. A false result comes with a warning that the recipe is disabled.
 */
using Vintagestory.API.Common;
using System;

namespace IndustrialStory
{
    public class CrucibleCatalyst
    {
        public AssetLocation Code { get; set; }
        public int Quantity { get; set; } = 1;
        public string Type { get; set; } = "item";

        /// <summary>
        /// If greater than 0, the required quantity scales with the total metal units.
        /// Formula: Quantity * max(1, ceil(totalMetalUnits / PerUnits))
        /// </summary>
        public int PerUnits { get; set; }

        public int GetRequiredQuantity(int totalMetalUnits)
        {
            if (PerUnits <= 0) return Quantity;
            // For example, Quantity 2 with PerUnits 100 and 250 units gives ceil(2.5) = 3, so 6
            // are required. With 0 units, Max keeps the multiplier at 1, so 2 are required.
            return Quantity * Math.Max(1, (int)Math.Ceiling((double)totalMetalUnits / PerUnits));
        }

        public CollectibleObject ResolvedCollectible { get; private set; }

        public bool Resolve(IWorldAccessor world, string recipeCode)
        {
            // Any Type other than "item" is looked up as a block.
            ResolvedCollectible = Type == "item"
                ? world.GetItem(Code)
                : (CollectibleObject)world.GetBlock(Code);

            if (ResolvedCollectible == null)
            {
                world.Logger.Warning($"[CrucibleAlloy] Recipe '{recipeCode}': catalyst '{Code}' not found, recipe disabled");
                return false;
            }

            return true;
        }
    }
}
