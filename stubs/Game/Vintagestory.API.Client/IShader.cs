// Plain stand-in for the game's shaders.
namespace Vintagestory.API.Client
{
    public interface IShader
    {
        EnumShaderType Type { get; }
    }
}
