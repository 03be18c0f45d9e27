// Plain stand-in for the game's standard block shader.
namespace Vintagestory.API.Client
{
    public interface IStandardShaderProgram : IShaderProgram
    {
        int Tex2D { set; }
        float[] ModelMatrix { set; }
        float[] ViewMatrix { set; }
        float[] ProjectionMatrix { set; }
    }
}
