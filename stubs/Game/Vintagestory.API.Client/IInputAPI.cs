// Plain stand-in for the game's input API: hotkeys and the mouse's view angles.
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public interface IInputAPI
    {
        float MousePitch { get; set; }
        float MouseYaw { get; set; }
        int MouseX { get; }
        HotKey GetHotKeyByCode(string toggleKeyCombinationCode);
        Vintagestory.API.Datastructures.OrderedDictionary<string, HotKey> HotKeys { get; }
        int MouseY { get; }
        void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false);
        void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler);
    }
}
