// Plain stand-in for the game's parameterless bool callback (shader reloads).
namespace Vintagestory.API.Common
{
    public delegate bool ActionBoolReturn();
}
