// Plain stand-in for the game's anvil: once a recipe is selected, CheckIfFinished completes the work,
// gives the output to the player and clears the selection.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockEntityAnvil : BlockEntity
    {
        public SmithingRecipe SelectedRecipe;
        public int SelectedRecipeId = -1;
        public float MeshAngle;

        public virtual void CheckIfFinished(IPlayer byPlayer)
        {
            if (SelectedRecipe == null) return;
            var output = SelectedRecipe.Output?.ResolvedItemstack?.Clone();
            SelectedRecipe = null;
            SelectedRecipeId = -1;
            if (output != null) byPlayer?.Entity?.TryGiveItemStack(output);
        }
    }
}
