using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using RenteVo.Idol;

namespace RenteVo.Shipwright.Fixtures
{
    // Break and interact behavior for dormant ship-fixture blocks (wheel /
    // oar / sail assemblies).
    //
    // Break: resolves the block's dormant assembly through
    // DormantAssemblyData.ResolveAssemblyValidated. A non-member position or
    // an unresolvable assembly keeps the engine's default single-cell break.
    // Otherwise, outside creative mode, the consolidated drop and any rigged
    // sail cloth go to the breaker (or are spawned), and the whole assembly
    // is torn down.
    //
    // Interact: only awakened wheel/oar/sail members react. Hammer and
    // chisel clicks are passed through; on the server the click is routed to
    // the wheel, oar or sail handler with the resolved anchor.
    public class BehaviorDormantMultiblock : BlockBehavior
    {
        public const string BehaviorName = "DormantMultiblockBreak";

        public BehaviorDormantMultiblock(Block block) : base(block) { }

        public override void OnBlockBroken(
            IWorldAccessor world, BlockPos pos, IPlayer byPlayer,
            float dropQuantityMultiplier, ref EnumHandling handling)
        {
            // Not a dormant member: standard single-cell break.
            BEBehaviorDormantMultiblockMember member =
                world.BlockAccessor.GetBlockEntity(pos)
                     ?.GetBehavior<BEBehaviorDormantMultiblockMember>();
            // Cells without the member behavior, or not flagged as members, are left entirely to
            // the engine, including its drops.
            if (member == null || !member.IsMember)
            {
                handling = EnumHandling.PassThrough;
                return;
            }

            if (world.Side == EnumAppSide.Server)
            {
                BEBehaviorDormantMultiblockMember anchor =
                    DormantAssemblyData.ResolveAssemblyValidated(world, member);
                // A null anchor means the assembly could not be resolved coherently; the cell then
                // breaks alone, with no tear-down or consolidated drop.
                if (anchor == null)
                {
                    world.Logger.Warning("[RenteVo] Dormant-member break at {0}: no coherent assembly resolvable — engine default single-cell break.", pos);
                    handling = EnumHandling.PassThrough;
                    return;
                }

                // A null breaker (a break with no player) counts as survival, so the drop is still
                // produced and goes through the spawn fallbacks below.
                bool achievesCreative = byPlayer != null
                    && byPlayer.WorldData?.CurrentGameMode
                        == EnumGameMode.Creative;
                if (!achievesCreative)
                {   // survival path: consolidated drop + (sail) cloth return
                    // to the breaker, then the tear-down
                    ItemStack hand = DormantAssemblyData
                        .BuildConsolidatedDrop(world, anchor);
                    // A null drop still proceeds to tear-down, so the assembly is removed even
                    // though no item is returned.
                    if (hand == null)
                    {
                        world.Logger.Warning("[RenteVo] Dormant break at {0}: consolidated drop could not be built (cell read / dormant-block resolve failed) — assembly torn down with no item.", pos);
                    }
                    else if (byPlayer?.InventoryManager
                        ?.TryGiveItemstack(hand, true) != true)
                    {
                        if (byPlayer?.Entity != null)
                        {
                            world.SpawnItemEntity(hand, byPlayer.Entity.Pos.XYZ);
                        }
                        else if (pos.dimension == 0)
                        {
                            world.SpawnItemEntity(hand, new Vec3d(
                                pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5));
                        }
                        else
                        {
                            world.Logger.Warning("[RenteVo] Dormant break at {0}: no player to receive the drop and pos is on a mini-dim — drop discarded rather than spawning it 32 km away.", pos);
                        }
                    }

                    // the sail's rigged cloth is a separate stack — give (or
                    // drop) it independently of the hand's fate
                    ItemStack linen = anchor.Blockentity
                        ?.GetBehavior<BEBehaviorChiseledSail>()?.TakeAllClothForDrop();
                    if (linen != null && byPlayer?.InventoryManager
                        ?.TryGiveItemstack(linen, true) != true)
                    {
                        if (byPlayer?.Entity != null)
                        {
                            world.SpawnItemEntity(linen,
                                byPlayer.Entity.Pos.XYZ);
                        }
                        else if (pos.dimension == 0)
                        {
                            world.SpawnItemEntity(linen, new Vec3d(
                                pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5));
                        }
                        else
                        {
                            world.Logger.Warning("[RenteVo] Sail break at {0}: no player to receive the rigged cloth and pos is on a mini-dim — linen discarded rather than spawning it 32 km away.", pos);
                        }
                    }
                }
                // Runs for creative and survival alike, so a creative break still removes every
                // cell of the assembly, just without any drop or cloth return.
                DormantAssemblyData.TearDownAssembly(world, anchor, null);
            }

            // Own the break on both sides.
            handling = EnumHandling.PreventDefault;
        }

        // Interact on an awakened wheel/oar/sail member: hammer and chisel
        // clicks pass through; everything else is claimed, and on the server
        // routed to the matching fixture handler with the resolved anchor.
        public override bool OnBlockInteractStart(
            IWorldAccessor world, IPlayer byPlayer,
            BlockSelection blockSel, ref EnumHandling handling)
        {
            BEBehaviorDormantMultiblockMember member =
                world.BlockAccessor.GetBlockEntity(blockSel.Position)
                    ?.GetBehavior<BEBehaviorDormantMultiblockMember>();
            // Cells that are not interactive never swallow the click.
            if (!IsInteractiveIdolCell(member))
            {
                handling = EnumHandling.PassThrough;
                return false;
            }
            EnumTool? tool = byPlayer?.InventoryManager?.ActiveHotbarSlot
                ?.Itemstack?.Collectible?.Tool;
            // Chisel and hammer are let through even on awakened cells so the engine's own chisel
            // and hammer handling still reaches the block.
            if (tool == EnumTool.Chisel || tool == EnumTool.Hammer)
            {   // chisel / hammer — leave the click to the engine
                handling = EnumHandling.PassThrough;
                return false;
            }

            // Side-gate: everything below is server-only; the client just
            // claims the click.
            if (world.Side != EnumAppSide.Server)
            {
                // The client claims the click without checking the fixture, so client and server
                // agree the interaction happened; all state changes happen only on the server.
                handling = EnumHandling.PreventDefault;
                return true;
            }

            // Resolve the assembly's anchor via the coherence-validated path;
            // an anchor member stands for itself when nothing resolves.
            BEBehaviorDormantMultiblockMember anchor =
                DormantAssemblyData.ResolveAssemblyValidated(world, member)
                    ?? (member.IsAnchor
                       ? member
                       : null);

            string mcId = member.MultiblockId ?? "";
            if (mcId.Contains("wheel"))
            {
                HandleWheelInteract(world, byPlayer, blockSel, anchor);
            }
            else if (mcId.Contains("oar"))
            {
                HandleOarInteract(world, byPlayer, blockSel, anchor);
            }
            else if (mcId.Contains("sail"))
            {
                HandleSailInteract(world, byPlayer, blockSel, anchor);
            }

            handling = EnumHandling.PreventDefault;
            return true;
        }

        // Wheel interact: activate if needed, then mount the player into the
        // cached wheel seat. An anchor without the steering behavior, or one
        // that will not activate, claims the click and warns.
        private static void HandleWheelInteract(
            IWorldAccessor world, IPlayer byPlayer,
            BlockSelection blockSel, BEBehaviorDormantMultiblockMember anchor)
        {
            BEBehaviorChiseledWheelSteering steering = anchor?.Blockentity
                ?.GetBehavior<BEBehaviorChiseledWheelSteering>();
            if (steering == null)
            {
                world.Logger.Warning("[RenteVo] Awakened wheel clicked at {0}: anchor carries no ChiseledWheelSteering behavior (AssetsFinalize attach gap?). Click claimed, no mount.", blockSel.Position);
                return;
            }
            if (!steering.IsActiveWheel)
            {
                steering.Activate();
            }

            // Checked again rather than trusting Activate, which can leave the wheel inactive; the
            // two-way message only separates a missing Api from every other failed gate.
            if (!steering.IsActiveWheel)
            {
                // Name the actual blocker.
                string why = steering.Api == null
                    ? "behavior Api is null (anchor BE not server-initialized)"
                    : "self-gate failed (anchor flags / subDimId — see Activate)";
                world.Logger.Warning("[RenteVo] Awakened wheel clicked at {0} but steering will not activate: {1}.", blockSel.Position, why);
                return;
            }

            IMountableSeat seat = steering.GetCachedSeat();
            // The seat may not be cached yet right after activation; the player is told to retry
            // instead of being mounted.
            if (seat == null)
            {
                (byPlayer as IServerPlayer)?.SendMessage(GlobalConstants.GeneralChatGroup,
                    "The wheel is still attuning to the ship. Try again.", EnumChatType.Notification);
                return;
            }
            // An occupied seat is refused before TryMount, so a second player never displaces the
            // one already steering.
            if (seat.Passenger != null)
            {
                (byPlayer as IServerPlayer)?.SendMessage(GlobalConstants.GeneralChatGroup,
                    "The wheel is already manned.", EnumChatType.Notification);
                return;
            }
            EntityAgent playerEntity = byPlayer?.Entity;
            if (playerEntity != null && playerEntity.TryMount(seat))
            {
                (byPlayer as IServerPlayer)?.SendMessage(GlobalConstants.GeneralChatGroup,
                    "You take the helm. A/D to steer, sneak to dismount.", EnumChatType.Notification);
            }
        }

        // Oar interact: activate if needed, then mount the player into the
        // anchor's cached oar seat.
        private static void HandleOarInteract(
            IWorldAccessor world, IPlayer byPlayer,
            BlockSelection blockSel, BEBehaviorDormantMultiblockMember anchor)
        {
            // Anchor without the oar behavior — claim the click and warn.
            BEBehaviorChiseledOarRowing oar = anchor?.Blockentity
                ?.GetBehavior<BEBehaviorChiseledOarRowing>();
            if (oar == null)
            {
                world.Logger.Warning("[RenteVo] Awakened oar clicked at {0}: anchor carries no ChiseledOarRowing behavior (AssetsFinalize attach gap?). Click claimed, no mount.", blockSel.Position);
                return;
            }

            if (!oar.IsActiveFixture)
            {
                oar.Activate();
            }

            if (!oar.IsActiveFixture)
            {
                // Diagnostic — name which precondition blocks the anchor.
                string why = oar.Api == null
                    ? "behavior Api is null (anchor BE not server-initialized)"
                    : "self-gate failed (anchor flags / subDimId — see Activate)";
                world.Logger.Warning("[RenteVo] Awakened oar clicked at {0} but rowing will not activate: {1}.", blockSel.Position, why);
                return;
            }

            IMountableSeat seat = oar.GetCachedSeat();
            if (seat == null)
            {
                (byPlayer as IServerPlayer)?.SendMessage(GlobalConstants.GeneralChatGroup,
                    "The oar is still attuning to the ship. Try again.", EnumChatType.Notification);
                return;
            }
            if (seat.Passenger != null)
            {
                (byPlayer as IServerPlayer)?.SendMessage(GlobalConstants.GeneralChatGroup,
                    "The oar is already manned.", EnumChatType.Notification);
                return;
            }
            EntityAgent playerEntity = byPlayer?.Entity;
            if (playerEntity != null && playerEntity.TryMount(seat))
            {
                (byPlayer as IServerPlayer)?.SendMessage(GlobalConstants.GeneralChatGroup,
                    "You take the oar. Press W on the beat to row; sneak to dismount.", EnumChatType.Notification);
            }
        }

        // Sail interact. Activates the sail if needed, then dispatches on the
        // active hotbar slot:
        //   - Shears → trim one cloth off the sail.
        //   - cloth the sail accepts → added, one item taken from the slot.
        //   - sail already at its maximum → refused with a message.
        //   - anything else / empty hand → toggle raised/furled.
        private static void HandleSailInteract(
            IWorldAccessor world, IPlayer byPlayer,
            BlockSelection blockSel, BEBehaviorDormantMultiblockMember anchor)
        {
            BEBehaviorChiseledSail sail = anchor?.Blockentity
                ?.GetBehavior<BEBehaviorChiseledSail>();
            if (sail == null)
            {
                world.Logger.Warning("[RenteVo] Awakened sail clicked at {0}: anchor carries no ChiseledSailThrust behavior (AssetsFinalize attach gap?). Click claimed, no toggle.", blockSel.Position);
                return;
            }

            if (!sail.IsActiveFixture)
            {
                // Unlike the wheel and oar, a sail that stays inactive after Activate is not
                // refused; trimming, adding cloth and toggling still run.
                sail.Activate();
            }

            IServerPlayer serverPlayer = byPlayer as IServerPlayer;
            ItemSlot activeSlot = byPlayer?.InventoryManager?.ActiveHotbarSlot;
            ItemStack heldStack = activeSlot?.Itemstack;

            EnumTool? heldTool = heldStack?.Collectible?.Tool;
            if (heldTool == EnumTool.Shears)
            {
                SailClothResult trimmed = sail.TryTrimCloth(byPlayer);
                serverPlayer?.SendMessage(GlobalConstants.GeneralChatGroup,
                    trimmed == SailClothResult.Trimmed
                        ? "You cut a length of cloth from the sail. The mast settles lower."
                        : "This sail is already down to the timber you carved. There is nothing left to cut.",
                    EnumChatType.Notification);
                return;
            }

            // Any held stack that is not shears goes to TryAddCloth first, including a null empty
            // hand; only a result other than Added or AlreadyAtMax falls through to the toggle.
            SailClothResult addResult = sail.TryAddCloth(heldStack);
            if (addResult == SailClothResult.Grew)
            {
                // Only reached when TryAddCloth reports Added, which needs a held stack, so
                // activeSlot is set here; exactly one item is consumed per accepted click.
                activeSlot.TakeOut(1);
                activeSlot.MarkDirty();
                serverPlayer?.SendMessage(GlobalConstants.GeneralChatGroup,
                    "You bend more cloth onto the yard. The mast rises to carry it.",
                    EnumChatType.Notification);
                return;
            }
            if (addResult == SailClothResult.AlreadyAtMax)
            {
                serverPlayer?.SendMessage(GlobalConstants.GeneralChatGroup,
                    "This mast will carry no more canvas. Shear some away to bring it down.",
                    EnumChatType.Notification);
                return;
            }

            // Toggle raise/furl.
            bool willBeRaised = sail.ToggleRaised();
            serverPlayer?.SendMessage(GlobalConstants.GeneralChatGroup,
                willBeRaised ? "You raise the sails — they catch the wind." : "You furl the sails.",
                EnumChatType.Notification);
        }

        // An awakened member of a wheel, oar or sail multiblock.
        private static bool IsInteractiveIdolCell(BEBehaviorDormantMultiblockMember member)
        {
            // Dormant or non-member cells are not interactive, so they keep the engine's default
            // click handling.
            if (member == null || !member.IsMember || !member.IsAwakened) return false;
            string mcId = member.MultiblockId ?? "";
            // Matching is by substring of the multiblock id, so any id containing one of these
            // words counts; a null id reads as empty and never matches.
            return mcId.Contains("wheel") || mcId.Contains("oar") || mcId.Contains("sail");
        }
    }
}
