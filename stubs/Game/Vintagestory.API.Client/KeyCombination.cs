// Plain stand-in for the game's key combinations.
namespace Vintagestory.API.Client
{
    public class KeyCombination
    {
        public int KeyCode;
        public int? SecondKeyCode;
        public bool Ctrl, Alt, Shift;
        public string PrimaryAsString() => (Ctrl ? "CTRL + " : "") + (Alt ? "ALT + " : "") + (Shift ? "SHIFT + " : "") + (GlKeys)KeyCode;
    }
}
