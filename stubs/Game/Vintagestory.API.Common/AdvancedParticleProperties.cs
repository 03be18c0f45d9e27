// Plain stand-in for the game's advanced particle settings (a block's ParticleProperties).
using Vintagestory.API.MathTools;
namespace Vintagestory.API.Common
{
    public class AdvancedParticleProperties : IParticlePropertiesProvider
    {
        public NatFloat[] PosOffset = { NatFloat.Zero, NatFloat.Zero, NatFloat.Zero };
        public NatFloat Quantity = NatFloat.One;
        public float WindAffectednesAtPos;
        public Vec3d basePos = new Vec3d();
        /// <summary>
        /// Copies only offsets and quantity; the game's copies all settings.
        /// </summary>
        public AdvancedParticleProperties Clone() => new AdvancedParticleProperties { PosOffset = new[] { new NatFloat(PosOffset[0].avg, PosOffset[0].var), new NatFloat(PosOffset[1].avg, PosOffset[1].var), new NatFloat(PosOffset[2].avg, PosOffset[2].var) }, Quantity = new NatFloat(Quantity.avg, Quantity.var) };
    }
}
