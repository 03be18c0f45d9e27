// Plain stand-in for the game's standard block shader.
namespace Vintagestory.API.Client
{
    public interface IStandardShaderProgram : IShaderProgram
    {
        int Tex2D { set; }
        Vintagestory.API.MathTools.Vec4f RgbaTint { set; }
        Vintagestory.API.MathTools.Vec4f RgbaAmbientIn { set; }
        Vintagestory.API.MathTools.Vec4f RgbaFogIn { set; }
        float FogMinIn { set; }
        float FogDensityIn { set; }
        int NormalShaded { set; }
        float AlphaTest { set; }
        float[] ModelMatrix { set; }
        float[] ViewMatrix { set; }
        float[] ProjectionMatrix { set; }
    }
}
