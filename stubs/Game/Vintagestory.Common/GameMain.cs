// Plain stand-in for the game's selection ray trace: steps along the ray and selects the first solid block.
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
namespace Vintagestory.Common
{
    public class GameMain
    {
        public IWorldAccessor World;
        public GameMain(IWorldAccessor world) { World = world; }
        public void RayTraceForSelection(IWorldIntersectionSupplier supplier, Ray ray, ref BlockSelection blockSelection, ref EntitySelection entitySelection, BlockFilter bfilter = null, EntityFilter efilter = null)
        {
            blockSelection = null;
            double len = Math.Sqrt(ray.dir.X * ray.dir.X + ray.dir.Y * ray.dir.Y + ray.dir.Z * ray.dir.Z);
            for (double t = 0; len > 0 && t <= len; t += 0.02)
            {
                var pos = new BlockPos((int)Math.Floor(ray.origin.X + ray.dir.X * t / len), (int)Math.Floor(ray.origin.Y + ray.dir.Y * t / len), (int)Math.Floor(ray.origin.Z + ray.dir.Z * t / len));
                Block block = supplier.blockAccessor.GetBlock(pos);
                if (block == null || block.Id == 0 || (bfilter != null && !bfilter(pos, block))) continue;
                // Only the position and block are set here, and entitySelection is left untouched;
                // the game's ray trace also fills in the hit face and position and can select an
                // entity.
                blockSelection = new BlockSelection { Position = pos, Block = block };
                return;
            }
        }
    }
}
