using Vintagestory.API.Client;

namespace RenteVo.Gui;

/// <summary>Black tunnel-vision flash when a clue stage advances.</summary>
public class HudClueAdvancementGlow : HudVignetteGlow
{
    public HudClueAdvancementGlow(ICoreClientAPI capi) : base(capi, "rentevo-clueadvanceglow", new double[] { 0, 0, 0, 0.85 }, 2.5f) { }
}
