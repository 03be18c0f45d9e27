// Plain stand-in for the game's meal bowls: nutrition of ingredient stacks and the nutrition facts
// text of a container's contents. Its Consume is empty: the game's own body (warmth from the meal,
// capped with GameMath.Clamp) is not reproduced.
using System.Linq;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;

namespace Vintagestory.GameContent
{
    public class BlockMeal : BlockContainer
    {
        public static BlockMeal[] AllMealBowls(ICoreAPI api) => api.World.Blocks.OfType<BlockMeal>().ToArray();
        public static FoodNutritionProperties GetIngredientStackNutritionProperties(IWorldAccessor world, ItemStack stack, Entity forEntity) =>
            stack?.Collectible?.GetNutritionProperties(world, stack, forEntity);
        public string GetContentNutritionFacts(IWorldAccessor world, ItemSlot inSlotorFirstSlot, Entity forEntity, bool mulWithStacksize = false)
        {
            var sb = new StringBuilder();
            foreach (var s in GetNonEmptyContents(world, inSlotorFirstSlot.Itemstack))
            {
                var p = GetIngredientStackNutritionProperties(world, s, forEntity);
                if (p != null) sb.AppendLine(Lang.Get("nutrition-facts-line-satiety", Lang.Get("foodcategory-" + p.FoodCategory.ToString().ToLowerInvariant()), System.Math.Round(p.Satiety)));
            }
            return sb.ToString();
        }
        protected virtual void Consume(IWorldAccessor world, IPlayer eatingPlayer, ItemSlot inSlot) { }
    }
}
