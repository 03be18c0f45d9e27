// Plain stand-in for the game's clayforming recipes (recipes/clayforming): a voxel pattern per layer ('#' is clay).
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class ClayFormingRecipe
    {
        public string[][] Pattern;
        public JsonItemStack Output;
    }
}
