// Plain stand-in for the game's metal alloy recipes (recipes/alloy).
namespace Vintagestory.GameContent
{
    public class AlloyRecipe { }
}
