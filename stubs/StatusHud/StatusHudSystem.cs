// Plain stand-in for the StatusHud mod's system: on the client it shows the body heat element and
// ticks it every second.
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace StatusHud
{
    public class StatusHudSystem : ModSystem
    {
        public ICoreClientAPI capi;
        public StatusHudTextures textures;
        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;
            textures = new StatusHudTextures();
            var bodyHeat = new StatusHudBodyHeatElement(this);
            api.Event.RegisterGameTickListener(dt => bodyHeat.Tick(), 1000);
        }
    }
}
