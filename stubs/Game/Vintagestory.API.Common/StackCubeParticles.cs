// Plain stand-in for the game's particles: the little cubes an item stack gives off (particles are not drawn).
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public class StackCubeParticles : IParticlePropertiesProvider
    {
        public Vec3d collisionPos;
        public StackCubeParticles(Vec3d collisionPos, ItemStack stack, float radius, int quantity, float scale, Vec3f velocity)
        {
            this.collisionPos = collisionPos;
        }
        public Vec3d Pos => collisionPos;
    }
}
