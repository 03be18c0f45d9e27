// Plain stand-in for the game's shader API.
namespace Vintagestory.API.Client
{
    public interface IShaderAPI
    {
        IShaderProgram NewShaderProgram();
        IShader NewShader(EnumShaderType shaderType);
        int RegisterFileShaderProgram(string name, IShaderProgram program);
    }
}
