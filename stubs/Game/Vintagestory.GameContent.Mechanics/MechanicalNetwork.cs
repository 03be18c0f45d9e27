// Plain stand-in for the game's mechanical power networks.
namespace Vintagestory.GameContent.Mechanics
{
    /// <summary>
    /// Fields are only stored here, and nothing updates speed, torque or angle, unlike the game's
    /// network, which simulates them.
    /// </summary>
    public class MechanicalNetwork
    {
        public float Speed;
        public long networkId;
        public float TotalAvailableTorque, NetworkTorque, NetworkResistance, AngleRad;
        public System.Collections.Generic.Dictionary<long, BEBehaviorMPBase> nodes = new System.Collections.Generic.Dictionary<long, BEBehaviorMPBase>();
        public bool Valid = true;
        public int TurnDir;
    }
}
