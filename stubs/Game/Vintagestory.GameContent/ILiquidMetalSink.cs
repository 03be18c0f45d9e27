// Plain stand-in for the game's liquid metal sinks (molds and the like that molten metal is poured into).
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public interface ILiquidMetalSink
    {
        bool CanReceive(ItemStack metal);
        void BeginFill(Vec3d hitPosition);
        void ReceiveLiquidMetal(ItemStack metal, ref int amount, float temperature);
        void OnPourOver();
    }
}
