// Plain stand-in for the game's shader types.
namespace Vintagestory.API.Client
{
    public enum EnumShaderType { FragmentShader, VertexShader, GeometryShader }
}
