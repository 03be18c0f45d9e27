// Plain stand-in for the game's registered hotkeys: code, name and the key combination bound.
namespace Vintagestory.API.Client
{
    public class HotKey
    {
        public string Code, Name;
        public KeyCombination CurrentMapping;
    }
}
