// Plain stand-in for the game's values that change over a particle's life.
namespace Vintagestory.API.MathTools
{
    public class EvolvingNatFloat
    {
        public EnumTransformFunction Transform;
        public float Factor;
        public EvolvingNatFloat(EnumTransformFunction transform, float factor) { Transform = transform; Factor = factor; }
    }
}
