// Plain stand-in for the game's key combinations.
namespace Vintagestory.API.Client
{
    public class KeyCombination { }
}
