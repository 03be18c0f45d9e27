/*
 * Handles a click on the sails fixture block by toggling its sail anchor and telling the player
 * which state it is now in.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>Block of an awakened sails fixture; a click raises or furls them through the sail anchor.</summary>
    public class BlockFixtureSails : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            // With no sail anchor at the position, the click is not claimed.
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntitySailAnchor sail) return false;
            // The client only claims the click, so the toggle and the message happen once, on the
            // server.
            if (world.Side != EnumAppSide.Server) return true;
            bool raised = sail.ToggleRaised();
            (byPlayer as IServerPlayer)?.SendMessage(GlobalConstants.GeneralChatGroup,
                raised ? "You raise the sails — they catch the wind." : "You furl the sails.", EnumChatType.Notification);
            return true;
        }
    }
}
