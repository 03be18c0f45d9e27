// Plain stand-in for the game's particles: simple particle properties (particles are not drawn).
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public class SimpleParticleProperties : IParticlePropertiesProvider
    {
        /// <summary>
        /// Fields cannot implement interface properties, so a caller going through
        /// IParticlePropertiesProvider gets its fixed defaults, not these values; the game's class
        /// reports them.
        /// </summary>
        public float MinQuantity, AddQuantity, LifeLength = 1, addLifeLength, GravityEffect, MinSize = 1, MaxSize = 1;
        public int Color, LightEmission;
        public Vec3d MinPos = new Vec3d(), AddPos = new Vec3d();
        public Vec3f MinVelocity = new Vec3f(), AddVelocity = new Vec3f();
        public EnumParticleModel ParticleModel;
        public EvolvingNatFloat SizeEvolve, OpacityEvolve;
        public bool RandomVelocityChange, SelfPropelled, WithTerrainCollision = true, WindAffected;
        public int VertexFlags;
        public float WindAffectednes;
        public bool ShouldDieInLiquid;
        public bool Async;
        public SimpleParticleProperties() { }
        public SimpleParticleProperties(float minQuantity, float maxQuantity, int color, Vec3d minPos, Vec3d maxPos, Vec3f minVelocity, Vec3f maxVelocity, float lifeLength = 1, float gravityEffect = 1, float minSize = 1, float maxSize = 1, EnumParticleModel model = EnumParticleModel.Cube)
        {
            MinQuantity = minQuantity; AddQuantity = maxQuantity - minQuantity; Color = color;
            MinPos = minPos; AddPos = maxPos.Clone().Sub(minPos);
            MinVelocity = minVelocity; AddVelocity = new Vec3f(maxVelocity.X - minVelocity.X, maxVelocity.Y - minVelocity.Y, maxVelocity.Z - minVelocity.Z);
            LifeLength = lifeLength; GravityEffect = gravityEffect; MinSize = minSize; MaxSize = maxSize; ParticleModel = model;
        }
    }
}
