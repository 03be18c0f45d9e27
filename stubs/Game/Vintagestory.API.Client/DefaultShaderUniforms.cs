// Plain stand-in for the game's shader uniforms: values are kept, nothing is drawn.
namespace Vintagestory.API.Client
{
    public class DefaultShaderUniforms
    {
        public float ExtraBloom;
        public float SunlightExtraBrightness;
        public float PerceptionEffectIntensity;
        public int PerceptionEffectId;
        public float[] AmbientBloomLevelAdd = new float[4];
    }
}
