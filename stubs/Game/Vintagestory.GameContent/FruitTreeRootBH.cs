// Plain stand-in for the game's fruit tree root behaviour: it ticks the tree's growth (not simulated).
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class FruitTreeRootBH : BlockEntityBehavior
    {
        public FruitTreeRootBH(BlockEntity blockentity) : base(blockentity) { }
        protected void onRootTick(float dt) { }
        public double getGreenhouseTempBonus() => 0;
    }
}
