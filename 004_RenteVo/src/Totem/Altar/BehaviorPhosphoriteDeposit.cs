/*
 * Handles right-clicks made with any powder item on the server. It routes them either to a ritual
 * intersection on a star line or to the insulation ring of a nearby dormant altar dias. A click on
 * a star-line block ends in one of three ways: it is rejected with a chat message, it is passed
 * through, or one phosphorite is consumed and the dias is told where it landed. A click on any
 * other block searches nearby for a dias and, if one is found and the block is one of its
 * phosphorite positions, fills that position and counts it. Later behaviours are stopped only
 * after a successful deposit.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Totem.Altar
{
    /// <summary>
    /// Block behaviour that intercepts right-click with a powder item.
    /// On a star-line block, only intersections accept powder, and only phosphorite powder;
    /// the deposit is routed to the altar dias when its ritual is awaiting a deposit.
    /// On any other block, a nearby dormant altar dias may accept phosphorite at its
    /// insulation positions.
    /// </summary>
    public class BehaviorPhosphoriteDeposit : BlockBehavior
    {
        public const string BehaviorName = "PhosphoriteDeposit";

        // Matches any item whose code contains "powder" (case-insensitive)
        private const string PowderSubstring = "powder";
        /// <summary>
        /// Compared against Code.ToString(), which includes the domain, so the domain prefix must
        /// match exactly.
        /// </summary>
        private const string PhosphoriteCode = "rentevo:powderedphosphorite";
        private static readonly AssetLocation DepositSound = new AssetLocation("game", "sounds/effect/extinguish");

        public BehaviorPhosphoriteDeposit(Block block) : base(block) { }

        // ------------------------------------------------------------------ //
        // OnBlockInteractStart
        // ------------------------------------------------------------------ //

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer,
            BlockSelection blockSel, ref EnumHandling handling)
        {
            // Passing through on the client keeps the later cast of world.Api to ICoreServerAPI
            // valid.
            if (world.Side != EnumAppSide.Server)
            {
                handling = EnumHandling.PassThrough;
                return false;
            }

            ItemSlot held = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (held?.Itemstack == null)
            {
                handling = EnumHandling.PassThrough;
                return false;
            }

            // The substring test runs on the full "domain:path" string, so a match in either part
            // counts. A collectible with no code passes through.
            string itemCode = held.Itemstack.Collectible?.Code?.ToString();
            if (itemCode == null || itemCode.IndexOf(PowderSubstring, StringComparison.OrdinalIgnoreCase) < 0)
            {
                handling = EnumHandling.PassThrough;
                return false;
            }

            var sapi = (ICoreServerAPI)world.Api;

            // A missing block entity, or one without the star-line behaviour, yields null and
            // sends the click to the insulation-ring path.
            var starLine = world.BlockAccessor
                .GetBlockEntity(blockSel.Position)?
                .GetBehavior<BEBehaviorAltarStarLine>();

            if (starLine == null)
            {
                return TryInsulationRingDeposit(sapi, byPlayer, blockSel, held, ref handling);
            }

            // Any powder on a non-intersection star-line block is refused with a message.
            // PreventDefault with a true return blocks the normal use of the item.
            if (!starLine.IsIntersection)
            {
                SendMessage(byPlayer, "Powder can only be deposited where star lines intersect.");
                handling = EnumHandling.PreventDefault;
                return true;
            }

            if (itemCode != PhosphoriteCode)
            {
                SendMessage(byPlayer,
                    "The ritual intersection requires phosphorite powder.");
                handling = EnumHandling.PreventDefault;
                return true;
            }

            // A star line that was never linked to a dias is not treated as ritual ground; the
            // click passes through without a message.
            if (starLine.DiasPos == null)
            {
                sapi.Logger.Event("[RA-DEBUG]   REJECTED: starLine.DiasPos is null");
                handling = EnumHandling.PassThrough;
                return false;
            }

            var dias = world.BlockAccessor
                .GetBlockEntity(starLine.DiasPos)?
                .GetBehavior<BEBehaviorAltarDias>();

            sapi.Logger.Event("[RA-DEBUG]   diasBehavior present={0}, hasActiveRitual={1}, isAwaitingDeposit={2}",
                dias != null,
                dias?.HasActiveRitual                == true,
                dias?.IsAwaitingPhosphoriteDeposit   == true);

            // The active-ritual check comes before the awaiting-deposit check, so the player is
            // told which of the two stages is missing.
            if (dias == null || !dias.HasActiveRitual)
            {
                sapi.Logger.Event("[RA-DEBUG]   REJECTED: no active ritual at dias");
                SendMessage(byPlayer,
                    "The intersection lies dormant. Begin a consecration ritual before depositing phosphorite.");
                handling = EnumHandling.PreventDefault;
                return true;
            }

            if (!dias.IsAwaitingPhosphoriteDeposit)
            {
                sapi.Logger.Event("[RA-DEBUG]   REJECTED: ritual active but NOT awaiting deposit");
                SendMessage(byPlayer,
                    "The intersection is not yet ready for phosphorite. Activate the next vertex first.");
                handling = EnumHandling.PreventDefault;
                return true;
            }

            sapi.Logger.Event("[RA-DEBUG]   ALL CHECKS PASSED. Consuming 1 phosphorite and routing deposit.");

            // Consume one unit of powder
            held.TakeOut(1);
            // The powder is consumed before the dias is notified.
            held.MarkDirty();

            // Play deposit sound at intersection
            world.PlaySoundAt(DepositSound,
                blockSel.Position.X + 0.5,
                blockSel.Position.Y + 0.5,
                blockSel.Position.Z + 0.5,
                byPlayer, randomizePitch: true, range: 32f);

            // Route the deposit to the altar dias.
            if (byPlayer is IServerPlayer serverPlayer)
            {
                // The clicked intersection position is forwarded so the dias knows which
                // intersection was filled. The dias is only notified for server players.
                dias.OnPhosphoriteDeposited(blockSel.Position, serverPlayer);
            }

            sapi.Logger.Event("[RenteVo] Phosphorite deposited at intersection {0} by {1}.", blockSel.Position, byPlayer.PlayerName);
            // PreventSubsequent stops any later block behaviours from also handling this click.
            handling = EnumHandling.PreventSubsequent;
            return true;
        }

        private bool TryInsulationRingDeposit(
            ICoreServerAPI           sapi,
            IPlayer                  byPlayer,
            BlockSelection           blockSel,
            ItemSlot                 activeSlot,
            ref EnumHandling         handling)
        {
            // Search a 25x7x25 volume (Y±3) around the click position for an altar dias.
            BEBehaviorAltarDias dias = FindNearestDias(sapi, blockSel.Position, 12);
            // FindNearestDias returns the first dias in scan order. With no dias in range, the
            // click passes through untouched.
            if (dias == null)
            {
                handling = EnumHandling.PassThrough;
                return false;
            }

            // Phase is checked before position. Within range of a non-dormant dias, any powder
            // click on a non-star-line block is therefore answered with this message, even away
            // from insulation positions.
            if (dias.Phase != AltarPhase.Dormant)
            {
                SendMessage(byPlayer,
                    "The altar is already primed. Phosphorite placement is only needed while the altar is dormant.");
                handling = EnumHandling.PreventDefault;
                return true;
            }

            // Only positions the dias reports as phosphorite positions are taken. Other blocks
            // pass through.
            if (!dias.IsPhosphoritePosition(blockSel.Position))
            {
                // Block is not an insulation position — pass through so chalk etc. can be placed normally.
                handling = EnumHandling.PassThrough;
                return false;
            }

            // For example, with 8 of 8 slots filled, further clicks are refused here before the
            // item type is looked at.
            if (dias.PhosphoriteFilled >= dias.TotalPhosphoriteSlots)
            {
                SendMessage(byPlayer,
                    "All phosphorite positions are already filled.");
                handling = EnumHandling.PreventDefault;
                return true;
            }

            // The earlier test only required "powder" somewhere in the code. Here the exact
            // phosphorite code is required.
            if (activeSlot.Itemstack?.Collectible?.Code?.ToString() != PhosphoriteCode)
            {
                SendMessage(byPlayer,
                    "The insulation ring requires phosphorite powder.");
                handling = EnumHandling.PreventDefault;
                return true;
            }

            activeSlot.TakeOut(1);
            activeSlot.MarkDirty();

            sapi.World.PlaySoundAt(DepositSound,
                blockSel.Position.X + 0.5,
                blockSel.Position.Y + 0.5,
                blockSel.Position.Z + 0.5,
                byPlayer, randomizePitch: true, range: 32f);

            // The dias counts the deposit before the divot is filled. If chalk resolves to id 0,
            // the count still rises but no block is placed.
            dias.OnPhosphoritePlaced();

            int powderBlockId = ResolvePowderBlockId(sapi);
            if (powderBlockId != 0)
            {
                StarLineChiseler.FillDivot(sapi.World, blockSel.Position, powderBlockId);
            }

            sapi.Logger.Event("[RenteVo] Insulation phosphorite placed at {0} by {1}. Progress: {2}/{3}.", blockSel.Position, byPlayer.PlayerName, dias.PhosphoriteFilled, dias.TotalPhosphoriteSlots);
            handling = EnumHandling.PreventSubsequent;
            return true;
        }

        /// <summary>
        /// The scan runs X, then Y from -3 to +3, then Z, starting at the most negative corner.
        /// That is up to 25×7×25 = 4375 lookups for radius 12, and the first hit is returned, not
        /// the closest.
        /// </summary>
        private static BEBehaviorAltarDias FindNearestDias(ICoreServerAPI sapi, BlockPos pos, int radius)
        {
            var blockAccessor = sapi.World.BlockAccessor;
            for (int dx = -radius; dx <= radius; dx++)
            {
                for (int dy = -3; dy <= 3; dy++)
                {
                    for (int dz = -radius; dz <= radius; dz++)
                    {
                        var checkPos = new BlockPos(pos.X + dx, pos.Y + dy, pos.Z + dz);
                        var be = blockAccessor.GetBlockEntity(checkPos)?.GetBehavior<BEBehaviorAltarDias>();
                        if (be != null) return be;
                    }
                }
            }
            return null;
        }

        private static int ResolvePowderBlockId(ICoreServerAPI sapi)
        {
            // Returns 0 when the chalk block is not registered, which callers treat as "no block
            // to place".
            return sapi.World.GetBlock(new AssetLocation("game", "rock-chalk"))?.BlockId ?? 0;
        }

        private static void SendMessage(IPlayer player, string message)
        {
            // Players that are not server players receive no message.
            if (player is IServerPlayer sp)
                sp.SendMessage(GlobalConstants.GeneralChatGroup,
                    message, EnumChatType.Notification);
        }
    }
}
