// Plain stand-in for the game's container block entities that open a dialog: they take the client's inventory packets.
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public abstract class BlockEntityOpenableContainer : BlockEntityContainer
    {
        public override void OnReceivedClientPacket(IPlayer player, int packetid, byte[] data) => base.OnReceivedClientPacket(player, packetid, data);
    }
}
