// Plain stand-in for the game's collision tester list: world-placed collision boxes with the block each came from.
using System.Collections.Generic;
using Vintagestory.API.MathTools;
namespace Vintagestory.API.Common
{
    public class CachedCuboidList
    {
        public readonly List<Cuboidd> cuboids = new List<Cuboidd>();
        public readonly List<Block> blocks = new List<Block>();
        public int Count => cuboids.Count;
        public void Clear() { cuboids.Clear(); blocks.Clear(); }
        public void Add(Cuboidf box, int x, int y, int z, Block block)
        {
            cuboids.Add(new Cuboidd(box.X1 + x, box.Y1 + y, box.Z1 + z, box.X2 + x, box.Y2 + y, box.Z2 + z));
            blocks.Add(block);
        }
    }
}
