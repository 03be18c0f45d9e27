// Plain stand-in for the game's parameterless "handled?" callback (buttons).
namespace Vintagestory.API.Common
{
    public delegate bool ActionConsumable();
}
