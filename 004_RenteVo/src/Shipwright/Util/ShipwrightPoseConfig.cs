/*
 * A public static field holds the pose mode and starts as Lerped.
 */
namespace RenteVo.Shipwright.Util;

public static class ShipwrightPoseConfig
{

    public enum PoseMode { Lerped, TickAligned }

    public static PoseMode Mode = PoseMode.Lerped;
}
