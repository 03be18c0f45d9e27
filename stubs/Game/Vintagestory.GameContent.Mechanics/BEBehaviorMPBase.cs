// Plain stand-in for the game's mechanical power block entity behaviour.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent.Mechanics
{
    public class BEBehaviorMPBase : BlockEntityBehavior
    {
        public MechanicalNetwork Network;
        public BEBehaviorMPBase(BlockEntity blockentity) : base(blockentity) { }
        public MechPowerPath PropagationDir;
        public void SetPropagationDirection(MechPowerPath path) => PropagationDir = path;
    }
}
