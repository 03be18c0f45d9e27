// Plain stand-in for the game's HUD elements: dialogs that are opened and closed like any other.
namespace Vintagestory.API.Client
{
    public abstract class HudElement : GuiDialog
    {
        protected HudElement(ICoreClientAPI capi) : base(capi) { }
    }
}
