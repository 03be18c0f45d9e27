// Plain stand-in for the game's recipe ingredients and outputs: a code (wildcards allowed) and a quantity.
namespace Vintagestory.API.Common
{
    public class CraftingRecipeIngredient
    {
        public EnumItemClass Type;
        public AssetLocation Code;
        public int Quantity = 1;
    }
}
