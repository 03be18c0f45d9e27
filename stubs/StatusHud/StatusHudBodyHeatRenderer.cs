// Plain stand-in for the StatusHud mod's body heat renderer: a HUD whose one text is set by the
// element.
using Vintagestory.API.Client;

namespace StatusHud
{
    public class StatusHudBodyHeatRenderer : HudElement
    {
        public StatusHudBodyHeatRenderer(ICoreClientAPI capi) : base(capi)
        {
            SingleComposer = capi.Gui.CreateCompo("statushud-bodyheat", ElementBounds.Fixed(0, 0, 100, 20))
                .AddDynamicText("", CairoFont.WhiteDetailText(), ElementBounds.Fixed(0, 0, 100, 20), "text")
                .Compose();
            TryOpen();
        }

        public void SetText(string text) => SingleComposer.GetDynamicText("text").SetNewText(text);
    }
}
