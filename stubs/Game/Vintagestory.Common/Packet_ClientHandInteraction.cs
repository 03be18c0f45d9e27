// Plain stand-in for the game's client packet of a hand interaction (use of a block or the held item); hit positions are fixed-point (CollectibleNet).
namespace Vintagestory.Common
{
    public class Packet_ClientHandInteraction
    {
        public int X, Y, Z, OnBlockFace, EnumHandInteract, UseType, MouseButton;
        public long HitX, HitY, HitZ;
    }
}
