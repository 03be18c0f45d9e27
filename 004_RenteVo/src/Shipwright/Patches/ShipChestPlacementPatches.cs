using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches
{
    // Per-type chest rotation on mini-dim placement.
    //
    // After BlockGenericTypedContainer.DoPlaceBlock succeeds at a position inside a
    // chunky-ship mini-dim, the chest's MeshAngle is recomputed from
    // blockSel.HitPosition (mini-dim frame) instead of the camera yaw, and snapped to
    // the block type's 'rotatatableInterval' attribute.
    //
    // Main-world placements (subDimId < 1000000) bypass the patch -- vanilla's
    // rotation is kept there.

    [HarmonyPatch(typeof(BlockGenericTypedContainer), "DoPlaceBlock")]
    public static class ShipChestPlacementPatches
    {
        /// <summary>
        /// Sub-dimension ids from this value up belong to ship mini-dims. The same cut-off appears
        /// in the charcoal-pit patches.
        /// </summary>
        private const int MiniDimSubIdThreshold = 1000000;

        [HarmonyPostfix]
        public static void Postfix(
            BlockGenericTypedContainer __instance,
            IWorldAccessor world,
            IPlayer byPlayer,
            BlockSelection blockSel,
            ItemStack byItemStack,
            bool __result)
        {
            // Runs on both client and server, because both installers patch this same method.
            if (!__result) return;       // placement failed; nothing to fix up
            if (world == null || blockSel?.Position == null || blockSel.HitPosition == null) return;

            try
            {
                // Position used for the mini-dim check; with DidOffset it steps back
                // along blockSel.Face.Opposite.
                BlockPos placedPos = blockSel.DidOffset
                    ? blockSel.Position.AddCopy(blockSel.Face?.Opposite ?? BlockFacing.UP)
                    : blockSel.Position;

                int subDimId = Dimensions.SubDimensionIdForPos(placedPos.X, placedPos.Z);
                if (subDimId < MiniDimSubIdThreshold) return; // main-world: vanilla rotation is correct

                // The block entity is read at blockSel.Position, not at placedPos.
                if (world.BlockAccessor.GetBlockEntity(blockSel.Position)
                        is not BlockEntityGenericTypedContainer bec) return;

                // HitPosition is in [0,1]^3 block-local coords relative to the block
                // corner. The yaw is taken from the hit point's offset from the block centre:
                //     meshAngle = atan2(-(hitPos.X - 0.5), -(hitPos.Z - 0.5))
                double reorientX = -(blockSel.HitPosition.X - 0.5);
                double reorientZ = -(blockSel.HitPosition.Z - 0.5);

                // Example: a hit at X 0.5, Z 0.0 gives atan2(0, 0.5) = 0, so the chest faces yaw
                // 0.
                float yaw = (float)Math.Atan2(reorientX, reorientZ);

                // Snap to the per-type rotatatableInterval from the block's attributes.
                string type = bec.type;
                string interval = __instance.Attributes?["rotatatableInterval"]?[type]?.AsString("22.5deg")
                                   ?? "22.5deg";

                float meshAngle;
                if (interval == "22.5degnot45deg")
                {
                    // Rounds to the nearest 90 degrees. Away from it, the result is quadrant ±
                    // 22.5 degrees, so 45-degree diagonals are never produced. Example: 40 degrees
                    // snaps to 22.5, and 10 degrees snaps to 0.
                    float quadrantRot = (float)Math.Round(yaw / GameMath.PIHALF) * GameMath.PIHALF;
                    float smallStep = 22.5f * GameMath.DEG2RAD;
                    if (Math.Abs(yaw - quadrantRot) >= smallStep)
                    {
                        meshAngle = quadrantRot + smallStep * Math.Sign(yaw - quadrantRot);
                    }
                    else
                    {
                        meshAngle = quadrantRot;
                    }
                }
                else if (interval == "22.5deg")
                {
                    float snap = 22.5f * GameMath.DEG2RAD;
                    // Example: 40 degrees divided by 22.5 gives 1.78, which rounds to 2, giving 45
                    // degrees.
                    meshAngle = (float)Math.Round(yaw / snap) * snap;
                }
                else
                {
                    return; // unknown interval; leave vanilla's value alone
                }

                bec.MeshAngle = meshAngle;
                // Marks the block entity dirty so the new angle reaches clients.
                bec.MarkDirty(true);
            }
            catch (Exception)
            {
                // Defensive: never break vanilla placement on a patch failure.
            }
        }
    }

    public static class ShipChestPlacementPatchInstaller
    {
        private const string HarmonyId = "rentevo.shipwright.chestplacement";
        private static Harmony serverHarmony;
        private static Harmony clientHarmony;

        /// <summary>
        /// Client and server use different Harmony ids, so either side can be uninstalled without
        /// removing the other side's patch.
        /// </summary>
        public static void InstallServer() => Install(ref serverHarmony, HarmonyId + ".server");
        public static void InstallClient() => Install(ref clientHarmony, HarmonyId + ".client");

        private static void Install(ref Harmony slot, string id)
        {
            if (slot != null) return;
            slot = new Harmony(id);
            slot.CreateClassProcessor(typeof(ShipChestPlacementPatches)).Patch();
        }

        public static void UninstallServer() => Uninstall(ref serverHarmony, HarmonyId + ".server");
        public static void UninstallClient() => Uninstall(ref clientHarmony, HarmonyId + ".client");

        private static void Uninstall(ref Harmony slot, string id)
        {
            slot?.UnpatchAll(id);
            slot = null;
        }
    }
}
