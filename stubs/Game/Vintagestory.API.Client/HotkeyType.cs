// Plain stand-in for the game's hotkey groups.
namespace Vintagestory.API.Client
{
    public enum HotkeyType { MovementControls, MouseControls, CharacterControls, HelpAndOverlays, GUIOrOtherControls, InventoryHotkeys, CreativeOrSpectatorTool, CreativeTool, DevTool, MouseModifiers }
}
