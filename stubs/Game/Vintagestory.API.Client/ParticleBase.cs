// Plain stand-in for the game's particles: one live particle (particles are not drawn).
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public abstract class ParticleBase
    {
        public Vec3d Position = new Vec3d();
    }
}
