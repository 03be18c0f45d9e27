// Plain stand-in for the game's meal mesh cache: only its rot check.
using System.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class MealMeshCache
    {
        public static bool ContentsRotten(ItemStack[] contentStacks) => contentStacks.Any(s => s?.Collectible.Code.Path == "rot");
    }
}
