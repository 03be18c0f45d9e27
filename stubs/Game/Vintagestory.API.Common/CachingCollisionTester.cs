// Plain stand-in for the game's entity collision tester: gathers the collision boxes of the blocks an entity's swept box touches.
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
namespace Vintagestory.API.Common
{
    public class CachingCollisionTester
    {
        public Cuboidd entityBox = new Cuboidd();
        public BlockPos minPos = new BlockPos(0, 0, 0), maxPos = new BlockPos(0, 0, 0);
        public CachedCuboidList CollisionBoxList = new CachedCuboidList();
        public void NewTick(EntityPos entityPos) { minPos.X = int.MinValue; }
        /// <summary>
        /// Rebuilds the list on every call and never reads minPos or maxPos. The game's tester
        /// reuses its cached boxes while the block range stays the same.
        /// </summary>
        public virtual void GenerateCollisionBoxList(IBlockAccessor blockAccessor, double motionX, double motionY, double motionZ, float stepHeight, float yExtra, int dimension)
        {
            CollisionBoxList.Clear();
            var pos = new BlockPos(0, 0, 0, dimension);
            for (pos.X = (int)System.Math.Floor(entityBox.X1 + System.Math.Min(0, motionX)); pos.X <= (int)System.Math.Floor(entityBox.X2 + System.Math.Max(0, motionX)); pos.X++)
                for (pos.Y = (int)System.Math.Floor(entityBox.Y1 + System.Math.Min(0, motionY) - yExtra); pos.Y <= (int)System.Math.Floor(entityBox.Y2 + stepHeight + System.Math.Max(0, motionY)); pos.Y++)
                    for (pos.Z = (int)System.Math.Floor(entityBox.Z1 + System.Math.Min(0, motionZ)); pos.Z <= (int)System.Math.Floor(entityBox.Z2 + System.Math.Max(0, motionZ)); pos.Z++)
                    {
                        Block block = blockAccessor.GetBlock(pos);
                        var boxes = block?.GetCollisionBoxes(blockAccessor, pos);
                        if (boxes != null) foreach (var box in boxes) if (box != null) CollisionBoxList.Add(box, pos.X, pos.Y, pos.Z, block);
                    }
        }
    }
}
