// Plain stand-in for the game's registered hotkey: its code, name and current key mapping.
namespace Vintagestory.API.Client
{
    public class HotKey
    {
        public string Code;
        public string Name;
        public KeyCombination CurrentMapping;
    }
}
