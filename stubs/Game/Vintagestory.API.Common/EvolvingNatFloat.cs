// Plain stand-in for the game's evolving values.
namespace Vintagestory.API.Common
{
    public enum EnumTransformFunction { IDENTICAL, LINEAR, INVERSELINEAR, ROOT, SINUS, CLAMPEDPOSITIVESINUS, COSINUS, SMOOTHSTEP }
    public class EvolvingNatFloat
    {
        public EnumTransformFunction Transform;
        public float Factor;
        public static EvolvingNatFloat create(EnumTransformFunction transform, float factor) => new EvolvingNatFloat { Transform = transform, Factor = factor };
    }
}
