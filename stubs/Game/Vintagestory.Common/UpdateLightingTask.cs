// Plain stand-in for the game's relighting: one queued light update after a block or absorption change.
using Vintagestory.API.MathTools;

namespace Vintagestory.Common
{
    public class UpdateLightingTask
    {
        public int oldBlockId, newBlockId;
        public byte oldAbsorb, newAbsorb;
        public BlockPos pos;
        public bool absorbUpdate;
        public byte[] removeLightHsv;
    }
}
