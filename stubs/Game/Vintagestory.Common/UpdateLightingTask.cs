// Plain stand-in for the game's queued relight after a block or its light absorption changed.
using Vintagestory.API.MathTools;
namespace Vintagestory.Common
{
    public class UpdateLightingTask
    {
        public BlockPos pos;
        public int oldBlockId, newBlockId;
        public byte oldAbsorb, newAbsorb;
        public bool absorbUpdate;
    }
}
