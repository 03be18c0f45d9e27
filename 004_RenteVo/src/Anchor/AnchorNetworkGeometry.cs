namespace RenteVo.Anchor;

/// <summary>
/// An owner's anchor network shape: the centre and radius of the smallest circle around the live
/// anchors, and the lowest tier among them (it sets the network's reach).
/// </summary>
public sealed class AnchorNetworkGeometry
{
    public double CenterX { get; set; }
    public double CenterZ { get; set; }
    public double Radius { get; set; }
    public int MinTier { get; set; }
    public int LiveCount { get; set; }
}
