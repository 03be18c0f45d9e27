// Plain stand-in for the StatusHud mod's body heat element: each tick shows the body temperature
// from the player's "bodyTemp" tree.
using System.Globalization;

namespace StatusHud
{
    public class StatusHudBodyHeatElement
    {
        protected StatusHudSystem system;
        protected StatusHudBodyHeatRenderer renderer;
        protected string tempScale = "C";
        protected bool active;
        protected int textureId;

        public StatusHudBodyHeatElement(StatusHudSystem system)
        {
            this.system = system;
            renderer = new StatusHudBodyHeatRenderer(system.capi);
        }

        public virtual void Tick()
        {
            var tempTree = system.capi.World.Player.Entity.WatchedAttributes.GetTreeAttribute("bodyTemp");
            if (tempTree == null) return;
            active = true;
            textureId = system.textures.TexturesDict["bodyheat"].TextureId;
            renderer.SetText(string.Format(CultureInfo.InvariantCulture, "{0:0.0}°{1}", tempTree.GetFloat("bodytemp"), tempScale));
        }
    }
}
