/*
 * Moves the local player's camera each frame while the player rides a ship, so the view follows
 * the ship's smoothed render position instead of its raw position. A prefix on Camera.Update, for
 * player cameras only, calls TryApply. TryApply builds the target position from the ship's render
 * offset plus the player's offset on the deck, then writes it to both the camera source and the
 * player's CameraPos, unless the gap is larger than MaxShiftBlocks. Player positions are also
 * stored as timestamped samples, fed by a postfix on server position updates and by TryApply while
 * enabled. Install must run first because it sets the client API that every path checks. Uninstall
 * removes the patches, clears that API and resets the samples and counters.
 */
using HarmonyLib;
using RenteVo.Shipwright;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace RenteVo.Shipwright.Patches
{
    public static class ShipCameraCompensationHelper
    {
        public static ICoreClientAPI Capi { get; set; }

        /// <summary>
        /// Off by default; while false, TryApply only counts the skip and leaves the camera as the
        /// engine set it.
        /// </summary>
        public static bool Enabled = false;

        public static double TauMs = 50.0;

        /// <summary>
        /// When the computed position is farther than this from the current camera source, the
        /// frame is skipped and counted as clamped rather than shortened; with the default of 1.5,
        /// a 2-block gap leaves the camera untouched.
        /// </summary>
        public static double MaxShiftBlocks = 1.5;

        /// <summary>
        /// Capacity of the player sample ring.
        /// </summary>
        private const int PlayerBufferRingSize = 64;
        private static readonly ShipPoseSmoothingBuffer _playerBuffer =
            new ShipPoseSmoothingBuffer(PlayerBufferRingSize);
        /// <summary>
        /// Timestamp of the last accepted sample; it keeps sample times strictly increasing.
        /// </summary>
        private static long _lastPushMs = 0L;

        /// <summary>
        /// Counters and the last magnitude are only written in this class and do not change its
        /// behavior.
        /// </summary>
        public static long Diag_PrefixFires = 0L;
        public static long Diag_DisabledSkips = 0L;
        public static long Diag_NotOnDeckSkips = 0L;
        public static long Diag_AppliedShifts = 0L;
        public static long Diag_ClampedShifts = 0L;
        public static long Diag_PlayerBufferUnderrun = 0L;
        public static long Diag_PlayerSnapshotPushes = 0L;
        public static double Diag_LastShiftMagnitude = 0.0;

        /// <summary>
        /// Called on uninstall so a later install does not inherit old samples or old counters.
        /// </summary>
        public static void Reset()
        {
            _playerBuffer.Clear();
            _lastPushMs = 0L;
            Diag_PrefixFires = 0L;
            Diag_DisabledSkips = 0L;
            Diag_NotOnDeckSkips = 0L;
            Diag_AppliedShifts = 0L;
            Diag_ClampedShifts = 0L;
            Diag_PlayerBufferUnderrun = 0L;
            Diag_PlayerSnapshotPushes = 0L;
            Diag_LastShiftMagnitude = 0.0;
        }

        public static void PushPlayerSnapshot(
            double x, double y, double z, float yaw, bool isTeleport)
        {
            // Read once into a local so the null check and the later use see the same value.
            var capi = Capi;
            if (capi == null) return;
            // A teleport empties the ring first, so samples from before the jump are not mixed
            // with the new position.
            if (isTeleport)
            {
                _playerBuffer.Clear();
            }
            long now = capi.World.ElapsedMilliseconds;
            // Only one sample is kept per millisecond, so a second push in the same tick, such as
            // the postfix and the camera prefix in one frame, is dropped.
            if (now <= _lastPushMs) return;
            _lastPushMs = now;
            _playerBuffer.PushSnapshot(now, new Vec3d(x, y, z), yaw);
            Diag_PlayerSnapshotPushes++;
        }

        /// <summary>
        /// Computed position = ship position + the ship's render offset at this time + the player's
        /// deck offset, with the player's dimension Y adjustment added to Y. Example: ship X 100,
        /// render offset X -0.2, deck offset X 3 gives a camera X of 102.8.
        /// </summary>
        public static void TryApply(Camera camera)
        {
            Diag_PrefixFires++;
            if (!Enabled)
            {
                Diag_DisabledSkips++;
                return;
            }
            var capi = Capi;
            if (capi == null) return;

            var playerEntity = capi.World.Player?.Entity;
            if (playerEntity == null) return;
            long nowMs = capi.World.ElapsedMilliseconds;

            // The sample is recorded before the deck check, so sampling continues while the player
            // is off any ship.
            PushPlayerSnapshot(
                playerEntity.Pos.X, playerEntity.Pos.Y, playerEntity.Pos.Z,
                playerEntity.Pos.Yaw, isTeleport: false);

            var carry = ClientSideRiderCarry.LocalPlayerCurrentShip;
            if (carry == null)
            {
                Diag_NotOnDeckSkips++;
                return;
            }

            // Player offset from the ship origin, taken on each frame aboard, so the camera follows
            // the player across the deck.
            double deckLocalX = playerEntity.Pos.X - carry.Pos.X;
            double deckLocalY = playerEntity.Pos.Y - carry.Pos.Y;
            double deckLocalZ = playerEntity.Pos.Z - carry.Pos.Z;

            var visualSmoothing = carry.GetBehavior<EntityBehaviorShipVisualSmoothing>();
            // A ship without the smoothing behavior gets no compensation, and this is not counted.
            if (visualSmoothing == null) return;

            var renderOffset = visualSmoothing.GetRenderOffset(nowMs);

            // Since the deck offset is player minus ship, the ship coordinate cancels out, and the
            // result equals the player coordinate plus the render offset.
            double expectedX = carry.Pos.X + renderOffset.X + deckLocalX;
            // The dimension Y adjustment is added only on Y, so the target uses the same vertical
            // frame as the camera source.
            double expectedY = carry.Pos.Y + renderOffset.Y + deckLocalY
                + playerEntity.Pos.DimensionYAdjustment;
            double expectedZ = carry.Pos.Z + renderOffset.Z + deckLocalZ;

            double currentX = camera.CamSourcePosition.X;
            double currentY = camera.CamSourcePosition.Y;
            double currentZ = camera.CamSourcePosition.Z;

            double dx = expectedX - currentX;
            double dy = expectedY - currentY;
            double dz = expectedZ - currentZ;
            // The Euclidean distance between the target and the current camera source is compared
            // against MaxShiftBlocks.
            double shiftMag = System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (shiftMag > MaxShiftBlocks)
            {
                Diag_ClampedShifts++;
                Diag_LastShiftMagnitude = shiftMag;
                return;
            }

            // Both the camera source and the entity's CameraPos are set, so the rest of
            // Camera.Update reads the compensated position from either one.
            camera.CamSourcePosition.Set(expectedX, expectedY, expectedZ);
            playerEntity.CameraPos.Set(expectedX, expectedY, expectedZ);
            Diag_AppliedShifts++;
            Diag_LastShiftMagnitude = shiftMag;
        }

        public static void ForgetShip(long shipId) { }
    }

    /// <summary>
    /// The postfix runs after each server position update but acts only for the local player's
    /// entity. It forwards the engine's teleport flag so that a teleport clears the samples.
    /// </summary>
    [HarmonyPatch(typeof(Entity), "OnReceivedServerPos")]
    public static class EntityOnReceivedServerPosPostfix
    {
        public static void Postfix(Entity __instance, bool isTeleport)
        {
            var capi = ShipCameraCompensationHelper.Capi;
            if (capi == null) return;
            if (!ReferenceEquals(__instance, capi.World.Player?.Entity)) return;
            ShipCameraCompensationHelper.PushPlayerSnapshot(
                __instance.Pos.X, __instance.Pos.Y, __instance.Pos.Z,
                __instance.Pos.Yaw, isTeleport);
        }
    }

    [HarmonyPatch(typeof(Camera), "Update")]
    public static class PlayerCameraUpdatePrefixPatch
    {
        public static void Prefix(Camera __instance)
        {
            // Other camera types go through Update unchanged.
            if (__instance is not PlayerCamera) return;
            ShipCameraCompensationHelper.TryApply(__instance);
        }
    }

    public static class ShipCameraCompensationInstaller
    {
        /// <summary>
        /// A dedicated id lets UnpatchAll remove only these two patches.
        /// </summary>
        private const string HarmonyId = "rentevo.shipwright.cameracompensation.m5_19";
        private static Harmony _harmony;

        public static void Install(ICoreClientAPI capi)
        {
            // A repeat Install is ignored until Uninstall clears the handle.
            if (_harmony != null) return;
            // Capi is set before patching, so the first patched call already has an API to use.
            ShipCameraCompensationHelper.Capi = capi;
            _harmony = new Harmony(HarmonyId);
            _harmony.CreateClassProcessor(typeof(PlayerCameraUpdatePrefixPatch)).Patch();
            _harmony.CreateClassProcessor(typeof(EntityOnReceivedServerPosPostfix)).Patch();

            // Seeds the ring with the player's position at install time if the player entity
            // already exists.
            var playerEntity = capi.World.Player?.Entity;
            if (playerEntity != null)
            {
                ShipCameraCompensationHelper.PushPlayerSnapshot(
                    playerEntity.Pos.X, playerEntity.Pos.Y, playerEntity.Pos.Z,
                    playerEntity.Pos.Yaw, isTeleport: false);
            }

            capi.Logger.Notification(
                $"[shipwright M5.19 install] camera-compensation patch (v2/Option C) installed. " +
                $"Kill-switch Enabled={ShipCameraCompensationHelper.Enabled}, " +
                $"SmoothingLagMs={EntityBehaviorShipVisualSmoothing.SmoothingLagMs}, " +
                $"MaxShiftBlocks={ShipCameraCompensationHelper.MaxShiftBlocks}.");
        }

        public static void Uninstall()
        {
            // Uninstall is ignored when nothing is installed.
            if (_harmony == null) return;
            _harmony.UnpatchAll(HarmonyId);
            _harmony = null;
            // With Capi null, any patched call that still runs returns early.
            ShipCameraCompensationHelper.Capi = null;
            ShipCameraCompensationHelper.Reset();
        }
    }
}
