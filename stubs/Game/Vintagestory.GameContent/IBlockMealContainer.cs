// Plain stand-in for the game's meal container contract.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public interface IBlockMealContainer
    {
        void SetContents(string recipeCode, ItemStack containerStack, ItemStack[] stacks, float quantityServings = 1);
        ItemStack[] GetNonEmptyContents(IWorldAccessor world, ItemStack itemstack);
        string GetRecipeCode(IWorldAccessor world, ItemStack containerStack);
        float GetQuantityServings(IWorldAccessor world, ItemStack containerStack);
        void SetQuantityServings(IWorldAccessor world, ItemStack containerStack, float quantityServings);
        CookingRecipe GetCookingRecipe(IWorldAccessor world, ItemStack containerStack);
    }
}
