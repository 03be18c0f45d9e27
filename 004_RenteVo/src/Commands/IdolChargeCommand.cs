using System.Text;
using RenteVo.Idol;
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Commands
{
    /// <summary>
    /// Top up the charge on every nearby shipwright corner totem in the loaded world so
    /// the Madness keystone gate opens for totems that were placed without a saved charge.
    ///
    /// Usage: <c>/ra idol chargecorners [radius]</c> (default radius 32 blocks per axis).
    /// Run in front of where the shipwright build is being assembled.
    /// </summary>
    public static class IdolChargeCommand
    {
        private const int DEFAULT_RADIUS = 32;
        private const int MAX_RADIUS = 128;

        /// <summary>
        /// The shipwright corner-totem template id. Used to filter out other idols that
        /// also carry a BEBehaviorShipwrightIdolCharge.
        /// </summary>
        private const string SHIPWRIGHT_IDOL_TEMPLATE_ID = "shipyard-corner-totem";

        /// <summary>
        /// Charge every shipwright corner totem within the given radius (default 32 blocks per
        /// axis) that isn't already charged. Also reports a count of totems in the player's
        /// inventory — inventory items can't be charged; the author needs to place them first,
        /// then re-run the command.
        /// </summary>
        public static TextCommandResult HandleChargeCorners(TextCommandCallingArgs args)
        {
            var sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi == null) return CommandFeedback.Err(args, "Server API unavailable.", "idol/chargecorners");

            var player = args.Caller.Player as IServerPlayer;
            if (player == null) return CommandFeedback.Err(args, "Must be run by a player.", "idol/chargecorners");

            // A missing argument falls back to the default. Zero or negative values also fall back
            // to the default, and values above MAX_RADIUS are clamped.
            int radius = (args.Parsers[0].GetValue() as int?) ?? DEFAULT_RADIUS;
            if (radius <= 0) radius = DEFAULT_RADIUS;
            if (radius > MAX_RADIUS) radius = MAX_RADIUS;

            var playerPos = player.Entity.Pos.AsBlockPos;
            int newlyCharged = 0;
            int alreadyCharged = 0;
            // One position object is reused for the whole scan to avoid an allocation for every
            // block checked.
            var nonCharged = new BlockPos(0);

            // This scans a cube of (2r+1)^3 positions: 274,625 at the default radius of 32, and
            // about 17 million at the cap of 128.
            for (int dx = -radius; dx <= radius; dx++)
            {
                for (int dy = -radius; dy <= radius; dy++)
                {
                    for (int dz = -radius; dz <= radius; dz++)
                    {
                        nonCharged.Set(playerPos.X + dx, playerPos.Y + dy, playerPos.Z + dz);
                        var be = sapi.World.BlockAccessor.GetBlockEntity(nonCharged);
                        if (be == null) continue;

                        var ch = be.GetBehavior<BEBehaviorShipwrightIdolCharge>();
                        if (ch == null) continue;

                        var tier = be.GetBehavior<BEBehaviorIdolTier>();
                        // Other idols may also carry the charge behavior, so only the corner-totem
                        // template is counted.
                        if (tier == null || tier.TemplateId != SHIPWRIGHT_IDOL_TEMPLATE_ID) continue;

                        if (ch.IsCharged)
                        {
                            alreadyCharged++;
                            // Even when already charged, re-fire Activated so a totem that
                            // missed Stage 2's registration window still gets registered.
                            tier.RaiseActivated(IdolActivationReason.Placed);
                            continue;
                        }

                        ch.IsCharged = true;
                        // Charged hours are raised to at least 2.0 but never lowered, so an
                        // existing larger value is kept.
                        if (ch.ChargedHours < 2.0) ch.ChargedHours = 2.0;
                        // The block entity is marked dirty so the new charge is saved and sent to
                        // clients.
                        be.MarkDirty(true);
                        newlyCharged++;
                        tier.RaiseActivated(IdolActivationReason.Placed);
                    }
                }
            }

            // This counts slots, not items, so a stack of several totems counts once.
            int inInventory = CountCornerTotemsInInventory(player);

            var sb = new StringBuilder();
            sb.Append($"Shipwright idol charge (radius {radius}): ");
            sb.Append($"placed totems {newlyCharged} charged");
            if (alreadyCharged > 0) sb.Append($", {alreadyCharged} already charged");
            sb.Append($"; inventory totems {inInventory} detected");
            if (inInventory > 0)
            {
                sb.Append(" (inventory items can't be pre-charged today — place them first, then re-run this command).");
            }
            else if (newlyCharged == 0 && alreadyCharged == 0)
            {
                sb.Append($" — nothing found. Place corner totems first, " +
                          $"or expand the radius beyond {radius}.");
            }
            else
            {
                sb.Append(".");
            }

            string msg = sb.ToString();
            CommandLogHelper.DumpToServerLog(sapi, "idol/chargecorners", msg);
            return TestOutput.Success(msg);
        }

        /// <summary>
        /// Count shipwright corner totem items in the player's hotbar + backpack inventory.
        /// Used for diagnostic feedback so the author knows they need to place the items
        /// first.
        /// </summary>
        private static int CountCornerTotemsInInventory(IServerPlayer player)
        {
            int count = 0;
            var hotbar = player.InventoryManager?.GetHotbarInventory();
            if (hotbar != null)
            {
                foreach (var slot in hotbar)
                {
                    if (IsCornerTotemStack(slot?.Itemstack)) count++;
                }
            }
            var backpack = player.InventoryManager?.GetOwnInventory("backpack");
            if (backpack != null)
            {
                foreach (var slot in backpack)
                {
                    if (IsCornerTotemStack(slot?.Itemstack)) count++;
                }
            }
            return count;
        }

        private static bool IsCornerTotemStack(ItemStack? stack)
        {
            // Only IdolItem stacks tagged with the corner-totem template id count. The tag is read
            // from the stack attributes.
            if (!(stack?.Collectible is IdolItem)) return false;
            var attrs = stack.Attributes;
            if (attrs == null) return false;
            string templateId = attrs.GetString("idolTemplateId");
            return templateId == SHIPWRIGHT_IDOL_TEMPLATE_ID;
        }
    }
}
