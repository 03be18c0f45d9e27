// Plain stand-in for the game's key combination of a hotkey.
namespace Vintagestory.API.Client
{
    public class KeyCombination
    {
        public int KeyCode;
        public bool Ctrl, Alt, Shift;
    }
}
