// Plain stand-in for the game's evolving values (particle size and opacity over their life).
namespace Vintagestory.API.MathTools
{
    public class EvolvingNatFloat
    {
        public EnumTransformFunction Transform;
        public float Factor;
        public EvolvingNatFloat(EnumTransformFunction transform, float factor) { Transform = transform; Factor = factor; }
        public static EvolvingNatFloat create(EnumTransformFunction transform, float factor) => new EvolvingNatFloat(transform, factor);
    }
}
