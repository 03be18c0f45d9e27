// Plain stand-in for the game's client input: mouse angles and the registered hotkeys, which the
// host's `key` line presses.
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.Client.NoObf
{
    public class ClientInputAPI : IInputAPI
    {
        public readonly Dictionary<string, ActionConsumable<KeyCombination>> HotKeyHandlers = new();
        public float MouseYaw { get; set; }
        public float MousePitch { get; set; }
        public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.GUIOrOtherControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false) =>
            HotKeyHandlers.TryAdd(hotkeyCode, null);
        public void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler) => HotKeyHandlers[hotkeyCode] = handler;
        /// <summary>Presses a hotkey; false when none is registered under that code.</summary>
        public bool TriggerHotKey(string hotkeyCode) => HotKeyHandlers.TryGetValue(hotkeyCode, out var h) && h != null && h(new KeyCombination());
    }
}
