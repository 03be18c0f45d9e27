// Plain stand-in for the game's client packet that places (Mode 1) or breaks (Mode 0) a block.
namespace Vintagestory.Common
{
    public class Packet_ClientBlockPlaceOrBreak
    {
        public int X, Y, Z, Mode, OnBlockFace, DidOffset, SelectionBoxIndex;
        public long HitX, HitY, HitZ;
        public string SelectionBoxId;
    }
}
