// Plain stand-in for the game's mechanical power networks.
namespace Vintagestory.GameContent.Mechanics
{
    public class MechanicalNetwork
    {
        public float Speed;
    }
}
