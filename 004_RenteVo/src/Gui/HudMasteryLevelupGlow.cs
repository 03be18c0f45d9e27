using Vintagestory.API.Client;

namespace RenteVo.Gui;

/// <summary>Violet celebratory glow when a carving mastery tier increases.</summary>
public class HudMasteryLevelupGlow : HudVignetteGlow
{
    public HudMasteryLevelupGlow(ICoreClientAPI capi) : base(capi, "rentevo-masteryglow", new double[] { 0.65, 0.35, 0.95, 0.6 }, 2f) { }
}
