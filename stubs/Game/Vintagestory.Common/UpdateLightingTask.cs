// Plain stand-in for the game's queued relight task: the block change it relights.
namespace Vintagestory.Common
{
    public class UpdateLightingTask
    {
        public int oldBlockId, newBlockId;
        public byte[] removeLightHsv;
        public bool absorbUpdate;
    }
}
