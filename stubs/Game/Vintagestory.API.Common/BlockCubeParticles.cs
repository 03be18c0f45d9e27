// Plain stand-in for the game's particles: the little cubes a block gives off (particles are not drawn).
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public class BlockCubeParticles : IParticlePropertiesProvider
    {
        public BlockPos blockpos;
        public Vec3d particlePos;
        public BlockCubeParticles(IWorldAccessor world, BlockPos blockpos, Vec3d particlePos, float radius, int quantity, float scale, Vec3f velocity)
        {
            this.blockpos = blockpos; this.particlePos = particlePos;
        }
        public Vec3d Pos => particlePos;
    }
}
