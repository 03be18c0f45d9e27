// Plain stand-in for the game's client input API: mouse angles and hotkeys.
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public interface IInputAPI
    {
        float MouseYaw { get; set; }
        float MousePitch { get; set; }
        void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.GUIOrOtherControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false);
        void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler);
    }
}
