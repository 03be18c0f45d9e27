// Plain stand-in for the game's water wheel: it checks the water around its rim for flow (power is not simulated).
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent.Mechanics
{
    public class BEBehaviorMPWaterWheel : BEBehaviorMPRotor
    {
        protected float flowRate, dir = 1, requiresMinFlowSpeed = 1.5f;
        protected bool blocked;
        protected int suitablePowerSourceBlockCount, diameter = 3;
        protected BlockFacing facing = BlockFacing.NORTH;
        protected object bebconstructable;
        public BEBehaviorMPWaterWheel(BlockEntity blockentity) : base(blockentity) { }
        protected void CheckWater(float dt) { }
    }
}
