// Plain stand-in for the game's engine shader ids; only the number is used.
namespace Vintagestory.API.Client
{
    public enum EnumShaderProgram { Standard = 0 }
}
