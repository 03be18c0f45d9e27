// Plain stand-in for the game's chunk light data: light is not simulated, so every cell reads 0 and writes are dropped.
namespace Vintagestory.API.Common
{
    public class ChunkLight
    {
        public int GetBlocklight(int index3d) => 0;
        public void SetBlocklight(int index3d, int lightLevel) { }
    }
}
