/*
 * Each client tick, moves the local player along with whichever nearby ship they stand on.
 * OnClientTick asks ShipwrightProximity for ships near the player and calls TryCarry on each in
 * turn until one accepts the player. TryCarry takes the ship's smoothed or raw pose, diffs it
 * against the snapshot stored for that ship, then translates the player and rotates them about the
 * ship's center of mass. It keeps the move only if it does not add hull overlap and there is still
 * deck underneath. Install must run first; the pose snapshots, the client API reference and the
 * diagnostic counters are static and shared by all calls.
 */
using System;
using System.Collections.Concurrent;
using RenteVo.Shipwright;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Patches;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Common;

namespace RenteVo.Shipwright.Util;

// Client-side ship-rider carry. Every client tick: read the ship's
// interpolated pose (via the visual-smoothing behavior when available,
// falling back to the ship entity's Pos), compare it with the pose recorded
// for that ship on the previous tick, and move the local player by the same
// translation plus a rotation around the ship's center of mass, so the
// player follows the deck both linearly and rotationally.
public static class ClientSideRiderCarry
{
    // Last seen pose per ship; the per-tick translation and yaw deltas
    // are computed against it.
    private struct ShipPoseSnapshot
    {
        public double X, Z;
        public float Yaw;
        /// <summary>
        /// Lets a stored snapshot be told apart from a default struct, which would otherwise read
        /// as a ship sitting at the origin with zero yaw.
        /// </summary>
        public bool HasValue;
    }
    /// <summary>
    /// Keyed by ship entity id. An entry is written every time a ship reaches TryCarry with the
    /// player on its deck or just off it; entries are removed only by ForgetShip.
    /// </summary>
    private static readonly ConcurrentDictionary<long, ShipPoseSnapshot> lastShipPoseByEntityId
        = new ConcurrentDictionary<long, ShipPoseSnapshot>();
    /// <summary>
    /// Stays null until Install runs; before then OnClientTick counts the call and returns.
    /// </summary>
    private static ICoreClientAPI capi;

    // Per-process diagnostic counters. Each is monotonically-increasing
    // during the session; ResetDiagnostics clears them between test runs
    // so the report reads as a clean delta.
    public static long Diag_OnClientTickInvocations;
    public static long Diag_CapiNullCount;
    public static long Diag_PlayerNullCount;
    public static long Diag_ShipsNullCount;
    public static long Diag_ShipsEmptyCount;
    public static long Diag_TryCarryCalled;
    public static long Diag_TryCarryReturnedTrue;
    public static long Diag_TryYawCarryCalled;
    public static long Diag_YawAppliedCount;
    public static long Diag_FingerprintChangesObserved;
    public static long Diag_LinearCarryCommitted;
    public static long Diag_LinearCarryFallback;
    public static long Diag_SpecWithYawAttempted;
    public static long Diag_SpecWithoutYawAttempted;
    public static long Diag_SpecWithYawCommitted;
    public static long Diag_SpecWithoutYawCommitted;
    public static long Diag_CarryRotationFallback;
    public static long Diag_CarryAxisFallbackX;
    public static long Diag_CarryAxisFallbackZ;
    public static long Diag_CarryFullAbort;
    public static long Diag_RecoveryFires;
    public static long Diag_RecoveryFullySuccessful;
    public static long Diag_RecoveryPartiallySuccessful;
    public static long Diag_RecoveryNoImprovement;
    public static long Diag_RecoveryDirectionallyVetoed;
    /// <summary>
    /// Holds the largest recovery distance seen, not a count.
    /// </summary>
    public static double Diag_MaxRecoveryDistance;
    public static long Diag_CarryPreOverlapBypass;
    // Records the ship the local player was carried by on the latest tick.
    // Set in OnClientTick when TryCarry succeeds; reset to null at the start
    // of every tick.
    public static EntityChunkyShip LocalPlayerCurrentShip;
    // How many ticks the local player has been carried by a ship.
    public static long Diag_LocalPlayerOnShipTicks;

    /// <summary>
    /// Clears only the counters; the pose snapshots and LocalPlayerCurrentShip are left as they
    /// are.
    /// </summary>
    public static void ResetDiagnostics()
    {
        Diag_OnClientTickInvocations = 0;
        Diag_CapiNullCount = 0;
        Diag_PlayerNullCount = 0;
        Diag_ShipsNullCount = 0;
        Diag_ShipsEmptyCount = 0;
        Diag_TryCarryCalled = 0;
        Diag_TryCarryReturnedTrue = 0;
        Diag_TryYawCarryCalled = 0;
        Diag_YawAppliedCount = 0;
        Diag_FingerprintChangesObserved = 0;
        Diag_LinearCarryCommitted = 0;
        Diag_LinearCarryFallback = 0;
        Diag_SpecWithYawAttempted = 0;
        Diag_SpecWithoutYawAttempted = 0;
        Diag_SpecWithYawCommitted = 0;
        Diag_SpecWithoutYawCommitted = 0;
        Diag_CarryRotationFallback = 0;
        Diag_CarryAxisFallbackX = 0;
        Diag_CarryAxisFallbackZ = 0;
        Diag_CarryFullAbort = 0;
        Diag_CarryPreOverlapBypass = 0;
        Diag_RecoveryFires = 0;
        Diag_RecoveryFullySuccessful = 0;
        Diag_RecoveryPartiallySuccessful = 0;
        Diag_RecoveryNoImprovement = 0;
        Diag_MaxRecoveryDistance = 0;
        Diag_RecoveryDirectionallyVetoed = 0;
        Diag_LocalPlayerOnShipTicks = 0;
    }

    public static void Install(ICoreClientAPI api)
    {
        // If the same capi comes back twice, registering twice would
        // double-fire OnClientTick; a fresh capi updates the reference and
        // registers against it.
        if (ReferenceEquals(capi, api)) return;
        capi = api;

        // Interval 0: fires on every client tick.
        api.Event.RegisterGameTickListener(OnClientTick, 0);
    }

    private static void OnClientTick(float dt)
    {
        Diag_OnClientTickInvocations++;
        // Cleared first, so a tick that returns early or finds no carrying ship leaves it null.
        LocalPlayerCurrentShip = null;
        if (capi == null)
        {
            Diag_CapiNullCount++;
            return;
        }
        var player = capi.World.Player?.Entity;
        if (player == null)
        {
            Diag_PlayerNullCount++;
            return;
        }

        var ships = ShipwrightProximity.FindNearbyShips(capi.World, player.Pos.X, player.Pos.Z);
        if (ships == null)
        {
            Diag_ShipsNullCount++;
            return;
        }
        if (ships.Count == 0)
        {
            Diag_ShipsEmptyCount++;
            return;
        }
        // Try each nearby ship in turn; the first one that carries the
        // player wins for this tick.
        foreach (EntityChunkyShip ship in ships)
        {
            Diag_TryCarryCalled++;
            // Later ships in the list are not tried, so their snapshots are not refreshed this
            // tick. The next delta computed for them covers every tick since they were last tried.
            if (TryCarry(player, ship))
            {
                Diag_TryCarryReturnedTrue++;
                LocalPlayerCurrentShip = ship;
                Diag_LocalPlayerOnShipTicks++;
                return;
            }
        }
    }

    // Forget the recorded pose state for one ship.
    public static void ForgetShip(long shipEntityId)
    {
        // The next TryCarry for this id finds no snapshot, so that tick applies no motion and only
        // records a fresh pose.
        lastShipPoseByEntityId.TryRemove(shipEntityId, out _);
    }

    // Returns true if the player is standing on this ship's deck (carried
    // or not); false lets the caller continue to the next ship.
    private static bool TryCarry(Entity player, EntityChunkyShip ship)
    {
        // Read ship motion from the visual-smoothing behavior's lerped pose
        // when available, so the player moves with what is rendered.
        var shipSmooth = ship.GetBehavior<EntityBehaviorShipVisualSmoothing>();
        double lerpX, lerpZ;
        float lerpYaw;
        Vec3d lerpPos;
        float lerpYawOut;
        // Samples the smoothed pose at the client's elapsed time, so the player's offset matches
        // what is drawn rather than the last network position.
        if (shipSmooth != null &&
            shipSmooth.TryGetLerpedPos(capi.World.ElapsedMilliseconds, out lerpPos, out lerpYawOut))
        {
            lerpX = lerpPos.X; lerpZ = lerpPos.Z; lerpYaw = lerpYawOut;
        }
        else
        {
            lerpX = ship.Pos.X; lerpZ = ship.Pos.Z; lerpYaw = ship.Pos.Yaw;
        }

        long shipEntityId = ship.EntityId;
        // Holds the player's entity id; it is only used as the key into
        // ApplyTestsRideShipPostfix.CarryGuardExpected.
        long RenderFrameCounter = player.EntityId;

        ShipPoseSnapshot prev;
        // Without a snapshot, all deltas are zero and the player is not moved this tick.
        bool hadPrev = lastShipPoseByEntityId.TryGetValue(shipEntityId, out prev) && prev.HasValue;
        double shipDx = hadPrev ? lerpX - prev.X : 0;
        double shipDz = hadPrev ? lerpZ - prev.Z : 0;
        float yawDelta = hadPrev ? lerpYaw - prev.Yaw : 0f;
        // Wraps the yaw delta into [-π, π), so a heading crossing the 0/2π seam turns the short
        // way. The second modulo fixes C#'s negative remainders. Example: prev 6.2, now 0.1 gives
        // raw -6.1; adding π gives -2.958, the modulo leaves -2.958, adding 2π gives 3.325, the
        // second modulo leaves 3.325, and subtracting π yields about +0.183 rad.
        yawDelta = ((yawDelta + MathF.PI) % (2f * MathF.PI) + 2f * MathF.PI) % (2f * MathF.PI) - MathF.PI;
        // A squared threshold of 1e-12 means a horizontal shift under 1e-6 blocks counts as no
        // translation.
        bool shipMoved = (shipDx * shipDx + shipDz * shipDz) > 1e-12;
        bool yawMoved = System.Math.Abs(yawDelta) > 1e-6f;
        bool motionDetected = shipMoved || yawMoved;
        double rotPivotX = 0;
        double rotPivotZ = 0;
        if (yawMoved)
        {
            // The pivot is the ship's lerped position offset by the movable block accessor's
            // center of mass. Without one, the offset stays zero and the pivot is the ship origin.
            var refPt = ship.Dimension as BlockAccessorMovable;
            var com = new Vec3d(0, 0, 0);
            if (refPt != null && refPt.CenterOfMass != null) com = refPt.CenterOfMass;
            rotPivotX = lerpX + com.X;
            rotPivotZ = lerpZ + com.Z;
        }
        // Overlap is measured before any carry. The recovery call gets the ship's travel direction
        // as a hint, and its outcome feeds only the diagnostics here.
        int overlap = ShipwrightProximity.CountAabbCornersOverlappingShip(player, ship, player.Pos.X, player.Pos.Z);
        if (overlap > 0)
        {
            Diag_RecoveryFires++;
            double ePerpX = hadPrev ? shipDx : 0.0;
            double ePerpZ = hadPrev ? shipDz : 0.0;
            // With no config loaded, the directional guard defaults to on.
            bool guardOn = RenteVoModSystem.Config?.RecoveryDirectionalGuardEnabled ?? true;
            var outcome = ShipwrightProximity.TryRecoverFromOverlap(
                player, ship, overlap, ePerpX, ePerpZ, guardOn,
                out double dirRecX, out double dirRecZ, out int deltaCorners);
            switch (outcome)
            {
                case ShipwrightProximity.OverlapRecoveryOutcome.FullySuccessful:
                    Diag_RecoveryFullySuccessful++;
                    break;
                case ShipwrightProximity.OverlapRecoveryOutcome.PartiallySuccessful:
                    Diag_RecoveryPartiallySuccessful++;
                    break;
                case ShipwrightProximity.OverlapRecoveryOutcome.NoImprovement:
                    Diag_RecoveryNoImprovement++;
                    break;
                case ShipwrightProximity.OverlapRecoveryOutcome.DirectionallyVetoed:
                    Diag_RecoveryDirectionallyVetoed++;
                    break;
            }
            double recDist = System.Math.Sqrt(dirRecX * dirRecX + dirRecZ * dirRecZ);
            if (recDist > Diag_MaxRecoveryDistance) Diag_MaxRecoveryDistance = recDist;
        }
        // Captured after the recovery call, so the carry starts from wherever the player stands at
        // this point.
        double playerPreX = player.Pos.X;
        double playerPreZ = player.Pos.Z;
        bool committed = false;
        if (motionDetected && hadPrev)
        {
            if (yawMoved) Diag_SpecWithYawAttempted++; else Diag_SpecWithoutYawAttempted++;
            Diag_FingerprintChangesObserved++;
            double specX = playerPreX + shipDx;
            double specZ = playerPreZ + shipDz;
            double placedX = specX;
            double placedZ = specZ;
            if (yawMoved)
            {
                double ddX = placedX - rotPivotX;
                double ddZ = placedZ - rotPivotZ;
                double cos_t = System.Math.Cos(yawDelta);
                double sin_t = System.Math.Sin(yawDelta);
                // Rotates the offset from the pivot by yawDelta. Example: with yawDelta π/2 (cos
                // 0, sin 1), an offset of (1, 0) becomes (0, -1).
                placedX = rotPivotX + cos_t * ddX + sin_t * ddZ;
                placedZ = rotPivotZ + -sin_t * ddX + cos_t * ddZ;
            }
            // The baseline overlap is taken at the pre-carry spot. A target is accepted if it
            // overlaps no more corners than that, so a player already clipping the hull can still
            // be carried.
            int specOverlap = ShipwrightProximity.CountAabbCornersOverlappingShip(player, ship, playerPreX, playerPreZ);
            int overlapAfter = ShipwrightProximity.CountAabbCornersOverlappingShip(player, ship, placedX, placedZ);
            // Fallbacks are tried in order: translation without rotation, X only, Z only, then no
            // move. Each counter names the axis that was dropped.
            if (overlapAfter > specOverlap)
            {
                int overlapWithXOnly = ShipwrightProximity.CountAabbCornersOverlappingShip(player, ship, specX, playerPreZ);
                int overlapWithZOnly = ShipwrightProximity.CountAabbCornersOverlappingShip(player, ship, playerPreX, specZ);
                // Gated on yawMoved because without rotation the spec position equals the rejected
                // target.
                if (yawMoved && ShipwrightProximity.CountAabbCornersOverlappingShip(player, ship, specX, specZ) <= specOverlap)
                {
                    placedX = specX;
                    placedZ = specZ;
                    Diag_CarryRotationFallback++;
                }
                else if (overlapWithXOnly <= specOverlap)
                {
                    placedX = specX;
                    placedZ = playerPreZ;
                    Diag_CarryAxisFallbackZ++;
                }
                else if (overlapWithZOnly <= specOverlap)
                {
                    placedX = playerPreX;
                    placedZ = specZ;
                    Diag_CarryAxisFallbackX++;
                }
                else
                {
                    placedX = playerPreX;
                    placedZ = playerPreZ;
                    Diag_CarryFullAbort++;
                }
            }
            else if (specOverlap > 0) Diag_CarryPreOverlapBypass++;
            // Written before the deck probe because GetDeckTopUnder reads the player's position;
            // with no deck at the new spot (NaN), the old X and Z are restored below.
            player.Pos.X = placedX;
            player.Pos.Z = placedZ;
            if (!double.IsNaN(ShipwrightProximity.GetDeckTopUnder(player, ship)))
            {
                committed = true;
                if (yawMoved)
                {
                    Diag_SpecWithYawCommitted++;
                    var mouseYawApiS = capi;
                    // Mouse yaw is turned by the same delta as the body, so the camera turns with
                    // the ship.
                    if (mouseYawApiS != null) mouseYawApiS.Input.MouseYaw += yawDelta;
                    player.Pos.Yaw += yawDelta;
                    Diag_YawAppliedCount++;
                }
                else Diag_SpecWithoutYawCommitted++;
                if (shipMoved) Diag_LinearCarryCommitted++;
            }
            else
            {
                player.Pos.X = playerPreX;
                player.Pos.Z = playerPreZ;
            }
        }
        if (!committed)
        {
            // Off the deck: the snapshot is still stored so this ship's next delta covers one
            // tick, and false lets the caller try the next ship.
            if (double.IsNaN(ShipwrightProximity.GetDeckTopUnder(player, ship)))
            {
                lastShipPoseByEntityId[shipEntityId] =
                    new ShipPoseSnapshot { X = lerpX, Z = lerpZ, Yaw = lerpYaw, HasValue = true };
                return false;
            }
            // Still on the deck but not moved this tick, such as the first tick without a
            // snapshot; it still counts as carried.
            Diag_LinearCarryFallback++;
        }
        lastShipPoseByEntityId[shipEntityId] =
            new ShipPoseSnapshot { X = lerpX, Z = lerpZ, Yaw = lerpYaw, HasValue = true };
        // Records the final X and Z under the player's entity id for ApplyTestsRideShipPostfix.
        ApplyTestsRideShipPostfix.CarryGuardExpected[RenderFrameCounter] =
            new System.ValueTuple<double, double>(player.Pos.X, player.Pos.Z);
        return true;
    }
}
