/*
 * Takes over the selected-block outline render when the selection lies in the mini-dimension band,
 * its sub-dimension id is at least 1,000,000 and a ship owns that id. In that case it draws each
 * selection box with the ship's pose and skips the vanilla draw; in every other case the vanilla
 * method runs. Reflection supplies the system's private game and wireframe fields. The installer
 * at the end applies only this patch class.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches
{
    // Rewrites the wireframe render so the outline tracks the parent
    // ship's position + yaw when it lands on a sub-dim 16384 cube
    // allocated to an active ship.
    [HarmonyPatch(typeof(SystemSelectedBlockOutline), "OnRenderFrame3DPost")]
    public static class SelectionOutlinePrefix
    {
        /// <summary>
        /// Set to true after the first frame the custom outline replaces the vanilla one; nothing
        /// shown here resets it.
        /// </summary>
        public static bool HasInterceptedAtLeastOnce { get; private set; }

        /// <summary>
        /// One matrix per render thread, created lazily inside RenderTransformedBox and reused for
        /// every box and frame.
        /// </summary>
        [ThreadStatic] private static Matrixf _mvScratch;

        /// <summary>
        /// Both private fields are resolved once; if either lookup comes back null, every frame
        /// falls through to the vanilla outline.
        /// </summary>
        private static readonly FieldInfo GameField =
            typeof(ClientSystem).GetField("game", BindingFlags.Instance | BindingFlags.NonPublic);

        private static readonly FieldInfo CubeWireFrameField =
            typeof(SystemSelectedBlockOutline).GetField("cubeWireFrame", BindingFlags.Instance | BindingFlags.NonPublic);

        // VS's DecorSelectionBox type is assembly-internal; resolve it once so
        // the "skip decorative boxes during partial selection" guard still works
        // without a compile-time reference. Resolved at static-init; null falls
        // through safely.
        private static readonly Type DecorSelectionBoxType =
            typeof(BlockSelection).Assembly.GetType("Vintagestory.API.Common.DecorSelectionBox");

        [HarmonyPrefix]
        public static bool Prefix(SystemSelectedBlockOutline __instance, float deltaTime)
        {
            if (GameField == null || CubeWireFrameField == null) return true;
            if (!(GameField.GetValue(__instance) is ClientMain game)) return true;

            // Each early return true below hands the frame back to the original method unchanged.
            if (!ClientSettings.SelectedBlockOutline) return true;
            if (!game.ShouldRender2DOverlays) return true;
            if (game.BlockSelection?.Position == null) return true;

            BlockPos selPos = game.BlockSelection.Position;
            // Only mini-dimension positions whose sub-dimension id is 1,000,000 or more are
            // treated as possible ship blocks.
            if (selPos.dimension != Vintagestory.API.Config.Dimensions.MiniDimensions) return true;
            int subId = Vintagestory.API.Config.Dimensions.SubDimensionIdForPos(selPos.X, selPos.Z);
            if (subId < 1_000_000) return true;

            var ship = ShipwrightProximity.FindShipBySubDimensionId(game, subId);
            if (ship == null) return true;

            if (!(CubeWireFrameField.GetValue(__instance) is WireframeCube cubeWireFrame)) return true;

            // Returning false only after a successful custom draw prevents a second, unrotated
            // outline; any bail-out lets vanilla draw instead.
            if (!RenderRotatedWireframe(game, ship, cubeWireFrame, selPos)) return true;

            HasInterceptedAtLeastOnce = true;
            return false;
        }

        private static bool RenderRotatedWireframe(
            ClientMain game,
            EntityChunkyShip ship,
            WireframeCube cubeWireFrame,
            BlockPos selPos)
        {
            var dim = ship.Dimension;
            if (dim == null) return false;

            var pos = selPos;
            // When the selection was offset onto a neighbouring cell, step back across the
            // opposite face to reach the block actually targeted.
            if (game.BlockSelection.DidOffset) pos = pos.AddCopy(game.BlockSelection.Face.Opposite);

            // Reads the block using layer argument 2 first and falls back to the default lookup
            // when that block has no solid side.
            Block block = game.WorldMap.RelaxedBlockAccess.GetBlock(pos, 2);
            if (!block.SideSolid.Any) block = game.WorldMap.RelaxedBlockAccess.GetBlock(pos);

            var pose = dim.CurrentPos;
            double poseX = pose.X, poseY = pose.Y, poseZ = pose.Z;
            float poseYaw = pose.Yaw, posePitch = pose.Pitch, poseRoll = pose.Roll;

            // Smoothing replaces only position and yaw; pitch and roll stay at the dimension's
            // authoritative values.
            var smoothing = ship.GetBehavior<Behaviors.EntityBehaviorShipVisualSmoothing>();
            if (smoothing != null && ship.World != null
                && smoothing.TryGetLerpedPos(ship.World.ElapsedMilliseconds, out var lerpedPos, out var lerpedYaw))
            {
                poseX = lerpedPos.X;
                poseY = lerpedPos.Y;
                poseZ = lerpedPos.Z;
                poseYaw = lerpedYaw;
            }

            // Uses the ship dimension's own id, not the one derived from the position, so a
            // position outside that ship's cube aborts to vanilla.
            if (!TryUnwrapMiniDimPos(pos, dim.subDimensionId, out int arrayX, out int arrayY, out int arrayZ))
                return false;

            // The centre of mass is the rotation pivot; dimensions that are not
            // BlockAccessorMovable pivot at zero.
            Vec3d com = (dim as Vintagestory.Common.BlockAccessorMovable)?.CenterOfMass ?? new Vec3d(0, 0, 0);
            Vec3d cameraPos = game.Player.Entity.CameraPos;

            // Custom-render blocks get the local function as callback, so their boxes receive the
            // same ship transform.
            if (block.GetInterface<ICustomSelectionBoxRender>(game.World, null) != null)
            {
                block.GetInterface<ICustomSelectionBoxRender>(game.World, null)
                    .RenderSelectionBoxes(game.BlockSelection, RenderTransformedBox);
                return true;
            }

            Cuboidf[] selectionBoxes = block.SideSolid.Any
                ? block.GetSelectionBoxes(game.WorldMap.RelaxedBlockAccess, pos)
                : game.GetBlockIntersectionBoxes(pos);
            // Returns true with nothing drawn, which still suppresses the vanilla outline.
            if (selectionBoxes == null || selectionBoxes.Length == 0) return true;

            bool partial = block.DoPartialSelection(game, pos);
            Vec4f color = block.GetSelectionColor(game.api, pos);
            float lineWidth = ClientSettings.Wireframethickness;

            for (int i = 0; i < selectionBoxes.Length; i++)
            {
                // In partial mode the loop jumps straight to the selected box and the breaks below
                // stop after it; an out-of-range index draws nothing.
                if (partial) i = game.BlockSelection.SelectionBoxIndex;
                if (selectionBoxes.Length <= i) break;

                Cuboidf box = selectionBoxes[i];
                // Decorative boxes are skipped; in partial mode hitting one ends the loop.
                if (DecorSelectionBoxType != null && DecorSelectionBoxType.IsInstanceOfType(box))
                {
                    if (partial) break;
                    continue;
                }

                RenderTransformedBox(box, 1.6f * lineWidth, color);
                if (partial) break;
            }

            return true;

            void RenderTransformedBox(Cuboidf box, float lw, Vec4f color2)
            {
                var mv = _mvScratch ?? (_mvScratch = new Matrixf());
                // Example: pose X 100, com X 2, camera X 90 gives a first translate of 12; after
                // the rotations, arrayX 5 moves 3 from the pivot, then the box corner is added and
                // the unit cube is scaled to the box size.
                mv.Identity()
                    .Set(game.api.Render.CameraMatrixOrigin)
                    .Translate(poseX + com.X - cameraPos.X,
                        poseY + com.Y - cameraPos.Y,
                        poseZ + com.Z - cameraPos.Z)
                    .RotateY(poseYaw)
                    .RotateZ(posePitch)
                    .RotateX(poseRoll)
                    .Translate(arrayX - com.X, arrayY - com.Y, arrayZ - com.Z)
                    .Translate(box.X1, box.Y1, box.Z1)
                    .Scale(box.XSize, box.YSize, box.ZSize);
                cubeWireFrame.Render(game.api, mv, lw, color2);
            }
        }

        private static bool TryUnwrapMiniDimPos(BlockPos pos, int subDimensionId,
            out int arrayX, out int arrayY, out int arrayZ)
        {
            // Each sub-dimension gets a 16384-wide cube offset by 8192. Id 4097 gives 4097 % 4096
            // = 1 and 4097 / 4096 = 1, so both origins are 24576, and pos.X 24580 becomes arrayX
            // 4. Y is rejected only below zero.
            int originChunkX = (8192 + (subDimensionId % 4096) * 16384);
            int originChunkZ = (8192 + (subDimensionId / 4096) * 16384);
            const int originY = 8192;

            arrayX = pos.X - originChunkX;
            arrayY = pos.Y - originY;
            arrayZ = pos.Z - originChunkZ;

            if (arrayX < 0 || arrayX >= 16384) return false;
            if (arrayZ < 0 || arrayZ >= 16384) return false;
            if (arrayY < 0) return false;
            return true;
        }
    }

    /// <summary>
    /// The Harmony handle is kept even when patching throws, so a later Install returns at once.
    /// </summary>
    public static class SelectionOutlinePatchInstaller
    {
        public static void Install(ICoreClientAPI capi)
        {
            if (_harmony != null) return;
            _harmony = new Harmony(HarmonyId);
            try
            {
                _harmony.CreateClassProcessor(typeof(SelectionOutlinePrefix)).Patch();
                capi?.Logger?.Notification(
                    "[Shipwright] SelectionOutlinePatchInstaller: patched "
                    + "SystemSelectedBlockOutline.OnRenderFrame3DPost (prefix). "
                    + "Mini-dim block selections now render rotated wireframes.");
            }
            catch (Exception ex)
            {
                capi?.Logger?.Error(
                    "[Shipwright] SelectionOutlinePatchInstaller failed to apply patches: "
                    + ex.Message + "\n" + ex.StackTrace);
            }
        }

        public static void Uninstall()
        {
            _harmony?.UnpatchAll(HarmonyId);
            _harmony = null;
        }

        /// <summary>
        /// A separate id keeps UnpatchAll in Uninstall limited to this patch.
        /// </summary>
        private const string HarmonyId = "rentevo.shipwright.selectionoutline";
        private static Harmony _harmony;
    }
}
