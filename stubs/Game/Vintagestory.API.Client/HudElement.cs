// Plain stand-in for the game's HUD elements: dialogs that stay on screen.
namespace Vintagestory.API.Client
{
    public abstract class HudElement : GuiDialog
    {
        protected HudElement(ICoreClientAPI capi) : base(capi) { }
    }
}
