// Plain stand-in for the game's cooking recipe ingredient: matches input stacks by the wildcard codes
// of its valid stacks.
using System.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class CookingRecipeIngredient
    {
        public string Code;
        public int MinQuantity, MaxQuantity;
        public float PortionSizeLitres;
        public CookingRecipeStack[] ValidStacks;
        public CookingRecipeStack GetMatchingStack(ItemStack inputStack) =>
            inputStack == null ? null : ValidStacks.FirstOrDefault(v => inputStack.Collectible.WildCardMatch(v.Code.ToString()));
        public bool Matches(ItemStack inputStack) => GetMatchingStack(inputStack) != null;
    }
}
