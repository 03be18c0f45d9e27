// Plain stand-in for the game's chunk light data (block light by index inside a chunk).
namespace Vintagestory.API.Common
{
    public interface IChunkLight
    {
        int GetBlocklight(int index3d);
        void SetBlocklight(int index3d, int lightLevel);
    }
}
