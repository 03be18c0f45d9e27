// Plain stand-in for the game's multiblock offsets: a block offset (X, Y, Z) and the structure's block number (W).
namespace Vintagestory.API.Common
{
    public class BlockOffsetAndNumber
    {
        public int X, Y, Z, W;
        public BlockOffsetAndNumber() { }
        public BlockOffsetAndNumber(int x, int y, int z, int w) { X = x; Y = y; Z = z; W = w; }
    }
}
