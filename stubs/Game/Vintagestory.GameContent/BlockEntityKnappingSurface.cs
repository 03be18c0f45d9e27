// Plain stand-in for the game's knapping surface: once a recipe is selected, CheckIfFinished
// completes the work, gives the output to the player and clears the selection.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockEntityKnappingSurface : BlockEntity
    {
        public KnappingRecipe SelectedRecipe;

        public virtual void CheckIfFinished(IPlayer byPlayer)
        {
            if (SelectedRecipe == null) return;
            var output = SelectedRecipe.Output?.ResolvedItemstack?.Clone();
            SelectedRecipe = null;
            if (output != null) byPlayer?.Entity?.TryGiveItemStack(output);
        }
    }
}
