// Plain stand-in for the game's simple particle settings; particles are not simulated.
using Vintagestory.API.MathTools;
namespace Vintagestory.API.Common
{
    public class SimpleParticleProperties : IParticlePropertiesProvider
    {
        public float MinQuantity, AddQuantity, LifeLength, GravityEffect, MinSize, MaxSize, WindAffectednes;
        public int Color;
        public Vec3d MinPos, AddPos;
        public Vec3f MinVelocity, AddVelocity;
        public EnumParticleModel ParticleModel;
        public bool SelfPropelled, WindAffected;
        public EvolvingNatFloat OpacityEvolve, SizeEvolve;
        public SimpleParticleProperties() { }
        public SimpleParticleProperties(float minQuantity, float maxQuantity, int color, Vec3d minPos, Vec3d maxPos, Vec3f minVelocity, Vec3f maxVelocity, float lifeLength = 1, float gravityEffect = 1, float minSize = 1, float maxSize = 1, EnumParticleModel model = EnumParticleModel.Cube)
        {
            MinQuantity = minQuantity; AddQuantity = maxQuantity - minQuantity; Color = color; MinPos = minPos; AddPos = maxPos; MinVelocity = minVelocity; AddVelocity = maxVelocity;
            LifeLength = lifeLength; GravityEffect = gravityEffect; MinSize = minSize; MaxSize = maxSize; ParticleModel = model;
        }
    }
}
