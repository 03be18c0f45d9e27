// Plain stand-in for the game's cooked-food container blocks: a meal container whose use in a
// container block is handed to the held stack.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockCookedContainerBase : BlockContainer, IBlockMealContainer, IContainedInteractable
    {
        public void SetContents(string recipeCode, ItemStack containerStack, ItemStack[] stacks, float quantityServings = 1)
        {
            SetContents(containerStack, stacks);
            containerStack.Attributes.SetString("recipeCode", recipeCode);
            containerStack.Attributes.SetFloat("quantityServings", quantityServings);
        }
        public string GetRecipeCode(IWorldAccessor world, ItemStack containerStack) => containerStack.Attributes.GetString("recipeCode");
        public float GetQuantityServings(IWorldAccessor world, ItemStack containerStack) => containerStack.Attributes.GetFloat("quantityServings");
        public void SetQuantityServings(IWorldAccessor world, ItemStack containerStack, float quantityServings) => containerStack.Attributes.SetFloat("quantityServings", quantityServings);
        public CookingRecipe GetCookingRecipe(IWorldAccessor world, ItemStack containerStack) => api.GetCookingRecipe(GetRecipeCode(world, containerStack));
        /// <summary>
        /// This always returns false, so ground storage falls back to taking the stack; the game's
        /// version serves portions into a held meal container.
        /// </summary>
        public virtual bool OnContainedInteractStart(BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel) => false;
        public virtual bool OnContainedInteractStep(float secondsUsed, BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel) => false;
        public virtual void OnContainedInteractStop(float secondsUsed, BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel) { }
    }
}
