// Plain stand-in for the game's hotbar HUD: the wheel handler and gear drawing that patches hook; it draws nothing.
// The game loads it among its HUDs, its dialogBounds placing it at the screen's bottom.
using Vintagestory.API.Client;

namespace Vintagestory.Client.NoObf
{
    public class HudHotbar : HudElement
    {
        ElementBounds dialogBounds = ElementBounds.Fixed(0, 0, 850, 84).WithAlignment(EnumDialogArea.CenterBottom);
        public HudHotbar(ICoreClientAPI capi) : base(capi) { }
        public void OnMouseWheel(MouseWheelEventArgs args) { }
        private void renderGear(float deltaTime) { }
    }
}
