// Plain stand-in for the game's standard shader: values are set and ignored.
using Vintagestory.API.MathTools;
namespace Vintagestory.API.Client
{
    public interface IStandardShaderProgram
    {
        Vec4f RgbaTint { set; }
        Vec4f RgbaAmbientIn { set; }
        Vec4f RgbaFogIn { set; }
        float FogMinIn { set; }
        float FogDensityIn { set; }
        int NormalShaded { set; }
        float AlphaTest { set; }
        float[] ModelMatrix { set; }
        float[] ViewMatrix { set; }
        float[] ProjectionMatrix { set; }
        void Stop();
    }
}
