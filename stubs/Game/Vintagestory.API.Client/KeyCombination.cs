// Plain stand-in for the game's key combinations.
namespace Vintagestory.API.Client
{
    public class KeyCombination
    {
        public int KeyCode;
        public bool Ctrl, Alt, Shift;
    }
}
