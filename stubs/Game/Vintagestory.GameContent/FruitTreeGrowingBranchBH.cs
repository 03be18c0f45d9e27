// Plain stand-in for the game's fruit tree branch behaviour: a growing branch ticks (not simulated).
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class FruitTreeGrowingBranchBH : BlockEntityBehavior
    {
        public FruitTreeGrowingBranchBH(BlockEntity blockentity) : base(blockentity) { }
        protected void OnTick(float dt) { }
    }
}
