namespace RenteVo.Anchor;

/// <summary>
/// The default ley-line energy source for anchors until a real one is set: every hotspot is
/// energized and nothing needs recharging.
/// </summary>
public sealed class AlwaysEnergizedStub : ILeylineEnergyView
{
    public bool IsEnergized(string hotspotKey) => true;
    public double RechargeRemainingDays(string hotspotKey) => 0;
}
