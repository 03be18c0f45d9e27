// Plain stand-in for the game's mechanical power block entity behaviour.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent.Mechanics
{
    public class BEBehaviorMPBase : BlockEntityBehavior
    {
        public MechanicalNetwork Network;
        public BlockFacing OutFacingForNetworkDiscovery;
        public long NetworkId;
        public float GearedRatio = 1f, AngleRad;
        public BEBehaviorMPBase(BlockEntity blockentity) : base(blockentity) { }
        public MechPowerPath PropagationDir;
        /// <summary>
        /// Only stores the path in this stub, whereas the game's method also sets GearedRatio from
        /// it.
        /// </summary>
        public void SetPropagationDirection(MechPowerPath path) => PropagationDir = path;
    }
}
