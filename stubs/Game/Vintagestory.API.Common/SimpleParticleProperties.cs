// Plain stand-in for the game's particle properties; the stand-in spawns no particles.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public class SimpleParticleProperties : IParticlePropertiesProvider
    {
        public float MinQuantity, AddQuantity, GravityEffect, LifeLength = 1, MinSize = 1, MaxSize = 1;
        public Vec3d MinPos = new Vec3d(), AddPos = new Vec3d();
        public Vec3f MinVelocity = new Vec3f(), AddVelocity = new Vec3f();
        public int Color, LightEmission;
        public EnumParticleModel ParticleModel;
    }
}
