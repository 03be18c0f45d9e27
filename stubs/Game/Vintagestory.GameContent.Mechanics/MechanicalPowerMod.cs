// Plain stand-in for the game's mechanical power system: devices register with its renderer.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent.Mechanics
{
    public class MechanicalPowerMod : ModSystem
    {
        public MechNetworkRenderer Renderer;
        public void AddDeviceForRender(IMechanicalPowerRenderable device) { }
    }
}
