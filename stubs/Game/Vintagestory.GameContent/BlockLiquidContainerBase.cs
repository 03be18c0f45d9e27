// Plain stand-in for the game's liquid containers. The stack's "litres" attribute holds how much of
// the liquid named by the block's "contentCode" attribute it carries (the block's "litres" attribute
// is what a fresh stack holds).
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class BlockLiquidContainerBase : Block
    {
        public static WaterTightContainableProps GetContainableProps(ItemStack stack) =>
            stack?.ItemAttributes?["waterTightContainerProps"].AsObject<WaterTightContainableProps>(null);
        public float GetCurrentLitres(ItemStack containerStack) => containerStack.Attributes.GetFloat("litres", Attributes?["litres"].AsFloat(0) ?? 0);
        public ItemStack GetContent(ItemStack containerStack)
        {
            var liquid = api?.World.GetItem(new AssetLocation(Attributes?["contentCode"].AsString() ?? ""));
            float litres = GetCurrentLitres(containerStack);
            if (liquid == null || litres <= 0) return null;
            return new ItemStack(liquid, (int)(litres * (GetContainableProps(new ItemStack(liquid))?.ItemsPerLitre ?? 1)));
        }
        public ItemStack TryTakeLiquid(ItemStack containerStack, float desiredLitres)
        {
            var content = GetContent(containerStack);
            float litres = GetCurrentLitres(containerStack), taken = System.Math.Min(litres, desiredLitres);
            containerStack.Attributes.SetFloat("litres", litres - taken);
            return content;
        }
        /// <summary>A finished drink from the held container (the game calls it when the held use stops).</summary>
        protected virtual void tryEatStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity) { }
        public virtual bool TryFillFromBlock(ItemSlot itemslot, EntityAgent byEntity, BlockPos pos) => false;
    }
}
