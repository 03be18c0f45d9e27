// Plain stand-in for the game's chunk coordinate (chunk x, y, z and dimension) the savegame database keys chunks by.
namespace Vintagestory.API.Common
{
    public struct ChunkPos
    {
        public int X, Y, Z, Dimension;
        public ChunkPos(int x, int y, int z, int dimension) { X = x; Y = y; Z = z; Dimension = dimension; }
    }
}
