// Plain stand-in for the game's 16x16x16 voxel flags of a chiseled block.
namespace Vintagestory.API.MathTools
{
    public class BoolArray16x16x16
    {
        private readonly bool[] cells = new bool[16 * 16 * 16];
        public bool this[int x, int y, int z]
        {
            get => cells[x + y * 16 + z * 256];
            set => cells[x + y * 16 + z * 256] = value;
        }
    }
}
