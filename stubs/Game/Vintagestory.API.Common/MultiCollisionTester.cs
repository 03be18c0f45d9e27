// Plain stand-in for the game's collision tester for entities made of several boxes.
using Vintagestory.API.MathTools;
namespace Vintagestory.API.Common
{
    public class MultiCollisionTester
    {
        public Cuboidd[] entityBox = new Cuboidd[0];
        private int count;
        public CachedCuboidList CollisionBoxList = new CachedCuboidList();
        /// <summary>
        /// count is never set and stays zero, so CollisionBoxList always ends up empty; the game's
        /// tester gathers boxes around each entity box.
        /// </summary>
        public virtual void GenerateCollisionBoxList(IBlockAccessor blockAccessor, double motionX, double motionY, double motionZ, float stepHeight, float yExtra, int dimension)
        {
            var all = new CachedCuboidList();
            var tester = new CachingCollisionTester();
            for (int i = 0; i < count; i++)
            {
                tester.entityBox = entityBox[i];
                tester.GenerateCollisionBoxList(blockAccessor, motionX, motionY, motionZ, stepHeight, yExtra, dimension);
                all.cuboids.AddRange(tester.CollisionBoxList.cuboids); all.blocks.AddRange(tester.CollisionBoxList.blocks);
            }
            CollisionBoxList = all;
        }
    }
}
