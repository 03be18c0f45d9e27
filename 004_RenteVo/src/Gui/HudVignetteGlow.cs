using Vintagestory.API.Client;

namespace RenteVo.Gui;

/// <summary>
/// A short full-screen edge glow: opens as soon as it is constructed, fades over its duration and
/// closes itself, so callers construct it and keep nothing.
/// </summary>
public abstract class HudVignetteGlow : HudElement
{
    private readonly double[] _color;
    private readonly float _durationSeconds;
    private float _elapsed;

    protected HudVignetteGlow(ICoreClientAPI capi, string name, double[] color, float durationSeconds) : base(capi)
    {
        _color = color;
        _durationSeconds = durationSeconds;
        SingleComposer = capi.Gui.CreateCompo(name, ElementBounds.Fill).Compose();
        TryOpen();
    }

    public override string ToggleKeyCombinationCode => null;
    public override double DrawOrder => -0.04;

    /// <summary>Current glow alpha: full at the start, nothing at the end.</summary>
    public double Alpha => _color[3] * System.Math.Max(0, 1 - _elapsed / _durationSeconds);

    public override void OnRenderGUI(float deltaTime)
    {
        _elapsed += deltaTime;
        if (_elapsed >= _durationSeconds) { TryClose(); Dispose(); }
    }
}
