/*
 * Answers a right-click on a shipyard marker with a chat line giving the launch volume's size, its
 * min corner and whether anything is built in it yet.
 */
using RenteVo.Shipwright.BlockEntities;
using Vintagestory.API.Common;

namespace RenteVo.Shipwright.Blocks
{
    /// <summary>Shipyard marker block: right-clicking it tells whether its launch volume holds a hull yet.</summary>
    public class BlockShipyardMarker : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityShipyardMarker marker) return false;
            // Only the server sends the message, so on the client the click is claimed silently.
            if (world.Side == EnumAppSide.Server && byPlayer is Vintagestory.API.Server.IServerPlayer sp)
            {
                var v = marker.GetLaunchVolume();
                sp.SendMessage(0, $"Shipyard {v.X2 - v.X1}x{v.Y2 - v.Y1}x{v.Z2 - v.Z1} from ({v.X1}, {v.Y1}, {v.Z1}): " +
                    (marker.IsBuildable() ? "hull present, ready to launch." : "empty."), EnumChatType.Notification);
            }
            return true;
        }
    }
}
