using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>Block of an awakened wheel fixture; a click seats the player in the wheel anchor's seat, where
    /// left/right turn the wheel.</summary>
    public class BlockFixtureWheel : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) =>
            Man(world, byPlayer, blockSel, "wheel", "You take the helm. A/D to steer, sneak to dismount.");

        /// <summary>Seats the player in the fixture anchor's seat at the clicked block (the client only claims the click).</summary>
        internal static bool Man(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, string what, string taken)
        {
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityFixtureAnchor anchor) return false;
            if (world.Side != EnumAppSide.Server) return true;
            var sp = byPlayer as IServerPlayer;
            IMountableSeat seat = anchor.GetCachedSeat();
            if (seat == null) { sp?.SendMessage(GlobalConstants.GeneralChatGroup, $"The {what} is still attuning to the ship. Try again.", EnumChatType.Notification); return true; }
            if (seat.Passenger != null) { sp?.SendMessage(GlobalConstants.GeneralChatGroup, $"The {what} is already manned.", EnumChatType.Notification); return true; }
            if (byPlayer?.Entity != null && byPlayer.Entity.TryMount(seat)) sp?.SendMessage(GlobalConstants.GeneralChatGroup, taken, EnumChatType.Notification);
            return true;
        }
    }
}
