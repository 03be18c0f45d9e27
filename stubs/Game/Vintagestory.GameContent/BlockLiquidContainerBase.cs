// Plain stand-in for the game's liquid containers: only the lookup of a liquid's properties.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class BlockLiquidContainerBase : BlockContainer
    {
        public static WaterTightContainableProps GetContainableProps(ItemStack stack) =>
            stack?.ItemAttributes?["waterTightContainerProps"].AsObject<WaterTightContainableProps>();
    }
}
