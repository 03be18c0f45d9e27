using System;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Replaces <c>BlockGroundStorage.CreateStorage</c> for positions
    /// inside mini-dimensions (sub-dim id &gt;= 1,000,000). Other positions run
    /// vanilla unchanged.
    ///
    /// For mini-dim positions the Prefix checks claim access, requires an
    /// attachable block below, honours the Ctrl-key requirement of the held
    /// item's ground-storable properties and, for the Wall layout, looks for a
    /// wall to attach to (suggested face first, then every horizontal face).
    /// It then places the block, sets up the ground-storage block entity,
    /// moves the player out of the new collision box and returns true.
    ///
    /// If the Prefix throws, the error is logged and vanilla runs instead.
    /// </summary>
    [HarmonyPatch(typeof(BlockGroundStorage), "CreateStorage")]
    public static class ShipGroundStorageCreateStoragePatch
    {
        // dim-1 sub-dim IDs are encoded as 1_000_000 + custom_dim_id.
        private const int MiniDimSubIdThreshold = 1000000;

        [HarmonyPrefix]
        public static bool Prefix(
            BlockGroundStorage __instance,
            IWorldAccessor world,
            BlockSelection blockSel,
            IPlayer player,
            ref bool __result)
        {
            try
            {
                // Missing inputs go to vanilla unchanged instead of being handled here.
                if (world == null || blockSel?.Position == null || player == null)
                {
                    return true;
                }

                int subDimId = Dimensions.SubDimensionIdForPos(blockSel.Position.X, blockSel.Position.Z);
                // Below the threshold the position is ordinary world space, so vanilla keeps full
                // control.
                if (subDimId < MiniDimSubIdThreshold)
                {
                    return true;
                }

                // Target position: the clicked block, offset by the clicked face.
                BlockPos pos = blockSel.Position;
                // With no face the clicked position itself is the target.
                if (blockSel.Face != null)
                {
                    pos = pos.AddCopy(blockSel.Face);
                }

                // Claim check; refresh the hotbar slot on refusal.
                if (!world.Claims.TryAccess(player, blockSel.Position, EnumBlockAccessFlags.BuildOrBreak))
                {
                    // Marking the slot dirty resyncs the held stack, which may already have been
                    // changed on one side before the refusal.
                    player.InventoryManager.ActiveHotbarSlot.MarkDirty();
                    __result = false;
                    return false;
                }

                // Require a block below that accepts attachment on its top face.
                BlockPos down = pos.DownCopy(1);
                // Checked at the target cell, not the clicked one, so clicking the side of a block
                // tests the block under the new pile.
                if (!world.BlockAccessor.GetBlock(down).CanAttachBlockAt(
                        world.BlockAccessor, __instance, down, BlockFacing.UP, null))
                {
                    __result = false;
                    return false;
                }

                // Ctrl-required check (CollectibleBehaviorGroundStorable).
                CollectibleBehaviorGroundStorable gs = player.InventoryManager.ActiveHotbarSlot.Itemstack?
                    .Collectible.GetBehavior<CollectibleBehaviorGroundStorable>();
                // Only refuses when the item demands Ctrl and it is not held; items without
                // ground-storable properties pass.
                if (gs?.StorageProps != null && gs.StorageProps.CtrlKey && !player.Entity.Controls.CtrlKey)
                {
                    __result = false;
                    return false;
                }

                // Compute attach face + mesh angle for Wall layout.
                BlockPos actualPos = blockSel.DidOffset ? blockSel.Position.AddCopy(blockSel.Face.Opposite) : blockSel.Position;
                // When the selection was offset, the clicked face is undone so the angle is taken
                // from the block that was actually hit.
                double dx = player.Entity.Pos.X - (actualPos.X + blockSel.HitPosition.X);
                double dz = (float)player.Entity.Pos.Z - (actualPos.Z + blockSel.HitPosition.Z);
                float angleY = (float)Math.Atan2(dx, dz);
                float snapRad = (float)(Math.PI / 2);
                // Snaps the facing to the nearest quarter turn; an atan2 of 1.2 rad divides to
                // 0.76, rounds to 1 and gives π/2.
                float rotY = (int)Math.Round(angleY / snapRad) * snapRad;

                BlockFacing attachFace = null;
                if (gs?.StorageProps != null && gs.StorageProps.Layout == EnumGroundStorageLayout.Wall)
                {
                    // The suggested face is tried first so placement follows where the player
                    // looks, and the scan below runs only when it fails.
                    attachFace = Block.SuggestedHVOrientation(player, blockSel)[0];
                    // WallOffY of 1 checks the neighbour at the same height; larger values check
                    // that many minus one blocks higher.
                    BlockPos pos2 = pos.AddCopy(attachFace).Up(gs.StorageProps.WallOffY - 1);

                    if (!world.BlockAccessor.GetBlock(pos2).CanAttachBlockAt(
                            world.BlockAccessor, __instance, pos2, attachFace.Opposite, null))
                    {
                        attachFace = null;
                        // First horizontal face that accepts attachment wins, in the order of
                        // BlockFacing.HORIZONTALS.
                        foreach (BlockFacing face in BlockFacing.HORIZONTALS)
                        {
                            pos2 = pos.AddCopy(face).Up(gs.StorageProps.WallOffY - 1);
                            if (world.BlockAccessor.GetBlock(pos2).CanAttachBlockAt(
                                    world.BlockAccessor, __instance, pos2, face.Opposite, null))
                            {
                                attachFace = face;
                                break;
                            }
                        }
                    }

                    if (attachFace == null)
                    {
                        // Report the missing wall as an in-game error on the client side only.
                        if (world.Api is ICoreClientAPI _capi)
                        {
                            // Server side has no in-game error, so it refuses without a message.
                            if (gs.StorageProps.WallOffY > 1)
                            {
                                _capi.TriggerIngameError(__instance, "requireswall",
                                    Lang.Get("placefailure-requirestallwall", new object[] { gs.StorageProps.WallOffY }));
                            }
                            else
                            {
                                _capi.TriggerIngameError(__instance, "requireswall",
                                    Lang.Get("placefailure-requireswall", Array.Empty<object>()));
                            }
                        }

                        __result = false;
                        return false;
                    }

                    // For wall layout the mesh faces the attached wall, replacing the angle taken
                    // from the player.
                    rotY = (float)Math.Atan2(attachFace.Normali.X, attachFace.Normali.Z);
                }

                // Place the block + set up the block entity.
                world.BlockAccessor.SetBlock(__instance.BlockId, pos);
                // The entity may be missing after SetBlock; the block then stays placed with
                // default angle and no attach face.
                BlockEntityGroundStorage be = world.BlockAccessor.GetBlockEntity(pos) as BlockEntityGroundStorage;
                if (be != null)
                {
                    be.MeshAngle = rotY;
                    be.AttachFace = attachFace;
                    // True only on the client, so the entity can tell the local first placement
                    // from a later sync.
                    be.clientsideFirstPlacement = world.Side == EnumAppSide.Client;
                    be.OnPlayerInteractStart(player, blockSel);
                }

                // Slide the player up out of any collision with the placed block.
                Cuboidf[] collBoxes = __instance.GetCollisionBoxes(world.BlockAccessor, pos);
                // Only the first collision box is tested, and the player is lifted by its top
                // edge.
                if (collBoxes != null && collBoxes.Length != 0
                    && CollisionTester.AabbIntersect(collBoxes[0], pos.X, pos.Y, pos.Z,
                        player.Entity.SelectionBox, player.Entity.Pos.XYZ))
                {
                    player.Entity.Pos.Y += collBoxes[0].Y2;
                }

                (player as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);
                // Returning false with a true result skips vanilla and reports success.
                __result = true;
                return false;
            }
            catch (Exception ex)
            {
                world?.Logger?.Error(
                    "[shipwright] ShipGroundStorageCreateStoragePatch.Prefix threw on mini-dim placement: {0}\n{1}; falling through to vanilla (which will refuse on the Y bounds check).",
                    ex.Message, ex.StackTrace);
                // Falling back after a partial run can leave a block already placed before vanilla
                // refuses.
                return true;
            }
        }
    }

    /// <summary>
    /// Installs the <see cref="ShipGroundStorageCreateStoragePatch"/> Harmony
    /// patch from the server side or the client side; only the first call
    /// installs it.
    /// </summary>
    public static class ShipGroundStorageCreateStoragePatchInstaller
    {
        private const string HarmonyId = "rentevo.shipwright.groundstoragecreatestorage";
        private static Harmony harmony;

        public static void Install(ICoreServerAPI sapi)
        {
            // The single field is shared by both install paths, so whichever side calls first
            // installs and the other is a no-op in the same process.
            if (harmony != null) { return; }

            try
            {
                harmony = new Harmony(HarmonyId);
                harmony.CreateClassProcessor(typeof(ShipGroundStorageCreateStoragePatch)).Patch();
                sapi.Logger.Notification(
                    "[shipwright] BlockGroundStorage.CreateStorage Y-bounds fix installed (server-side). "
                    + "Mini-dim ship cells can now host new ground-storage placements (sticks, firewood, refractory bricks, etc.).");
            }
            catch (Exception ex)
            {
                sapi.Logger.Error(
                    "[shipwright] ShipGroundStorageCreateStoragePatch (server) install failed: {0}\n{1}",
                    ex.Message, ex.StackTrace);
                // Cleared so a later call can retry.
                harmony = null;
            }
        }

        public static void InstallClient(ICoreClientAPI capi)
        {
            if (harmony != null) { return; }

            try
            {
                harmony = new Harmony(HarmonyId);
                harmony.CreateClassProcessor(typeof(ShipGroundStorageCreateStoragePatch)).Patch();
                capi.Logger.Notification(
                    "[shipwright] BlockGroundStorage.CreateStorage Y-bounds fix installed (client-side). "
                    + "Shift+right-click placement on ship deck cells will now create new ground-storage piles instead of silently failing.");
            }
            catch (Exception ex)
            {
                capi.Logger.Error(
                    "[shipwright] ShipGroundStorageCreateStoragePatch (client) install failed: {0}\n{1}",
                    ex.Message, ex.StackTrace);
                harmony = null;
            }
        }

        public static void Uninstall()
        {
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
