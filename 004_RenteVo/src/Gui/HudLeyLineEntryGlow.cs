using Vintagestory.API.Client;

namespace RenteVo.Gui;

/// <summary>Green edge-glow when the player enters an active ley-line zone.</summary>
public class HudLeyLineEntryGlow : HudVignetteGlow
{
    public HudLeyLineEntryGlow(ICoreClientAPI capi) : base(capi, "rentevo-leylineglow", new double[] { 0.35, 0.95, 0.45, 0.6 }, 2f) { }
}
