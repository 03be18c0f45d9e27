// Plain stand-in for the game's liquid container interface.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public interface ILiquidInterface
    {
        float CapacityLitres { get; }
        ItemStack GetContent(ItemStack containerStack);
    }
}
