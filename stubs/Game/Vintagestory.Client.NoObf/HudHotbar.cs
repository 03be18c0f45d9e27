// Plain stand-in for the game's hotbar HUD: the wheel handler and gear drawing that patches hook; it draws nothing.
using Vintagestory.API.Client;

namespace Vintagestory.Client.NoObf
{
    public class HudHotbar
    {
        public void OnMouseWheel(MouseWheelEventArgs args) { }
        private void renderGear(float deltaTime) { }
    }
}
