// Plain stand-in for the game's mechanical power: the direction power flows out of a device.
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent.Mechanics
{
    public class MechPowerPath
    {
        public BlockFacing OutFacing;
        public float gearingRatio;
        public BlockPos fromPos;
        public bool invert;
        public MechPowerPath(BlockFacing facing, float gearingRatio, BlockPos fromPos, bool inverted)
        {
            OutFacing = facing; this.gearingRatio = gearingRatio; this.fromPos = fromPos; invert = inverted;
        }
    }
}
