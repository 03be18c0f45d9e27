// Plain stand-in for the game's client packet of a block placement (Mode 1) or break; hit positions are fixed-point (CollectibleNet).
namespace Vintagestory.Common
{
    public class Packet_ClientBlockPlaceOrBreak
    {
        public int X, Y, Z, Mode, OnBlockFace, DidOffset, SelectionBoxIndex;
        public long HitX, HitY, HitZ;
        public string SelectionBoxId;
    }
}
