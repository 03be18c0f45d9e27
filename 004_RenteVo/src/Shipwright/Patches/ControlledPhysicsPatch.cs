/*
 * Two Harmony patches on the controlled-physics behaviour let an entity ride a moving ship. The
 * MotionAndCollision prefix looks up nearby ships and picks the first one whose deck lies under
 * the entity. It publishes that ship, its rotation pivot and its deck-top Y through
 * ShipwrightPatchState, then traces how it classified the tick. The ApplyTests postfix runs after
 * any ApplyTests patches registered under the mobility mod's Harmony ID. It reads that shared
 * state to hold pos.Y on the deck top and to snap horizontal drift back to a recorded expected
 * position. Both classes keep static counters that their ResetDiagnostics methods set back to
 * zero.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using HarmonyLib;
using RenteVo.Shipwright.Util;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// The prefix classifies and records only: nothing in it assigns to the entity's position. Its
    /// results reach the rest of the tick through ShipwrightPatchState and the PrefixCarryTrace
    /// call.
    /// </summary>
    [HarmonyPatch(typeof(EntityBehaviorControlledPhysics), "MotionAndCollision")]
    public static class MotionAndCollisionPrefix
    {
        // Diagnostic accumulators.
        public static long LinearCarryApplyCount;
        public static long LinearCarryDedupSkipCount;

        // Ship position fingerprint per entity, keyed by EntityId.
        internal static readonly ConcurrentDictionary<long, long> LastLinearCarryFingerprint
            = new ConcurrentDictionary<long, long>();

        /// <summary>
        /// Builds a 64-bit fingerprint from the raw IEEE bits of the ship's X and Z. Z's bits are
        /// rotated by 32 so the halves of both coordinates are mixed before the XOR. Y and yaw do
        /// not take part, so a ship that only rises, sinks or turns keeps the same fingerprint.
        /// </summary>
        private static long ComputeShipPosVersion(EntityChunkyShip ship)
        {
            long a = BitConverter.DoubleToInt64Bits(ship.Pos.X);
            long b = BitConverter.DoubleToInt64Bits(ship.Pos.Z);
            return a ^ ((b << 32) | (long)((ulong)b >> 32));
        }

        public static void ResetDiagnostics()
        {
            LinearCarryApplyCount = 0;
            LinearCarryDedupSkipCount = 0;
        }

        [HarmonyPrefix]
        public static void Prefix(EntityBehaviorControlledPhysics __instance, EntityPos pos, float dt)
        {
            Entity e = __instance.Entity;
            if (e == null) return;

            // Capture the Y at tick start, before anything below changes it.
            ShipwrightPatchState.PlayerYAtTickStart = pos.Y;

            // The entry X/Z are kept so the trace can report them next to the exit position.
            double enterX = e.Pos.X;
            double enterZ = e.Pos.Z;

            // These defaults describe the outcome when no ship is accepted; the loop overwrites
            // them for the chosen ship.
            PrefixCarryTrace.CallPath path = PrefixCarryTrace.CallPath.NoNearbyShips;
            EntityChunkyShip carryShip = null;
            int candidateCount = 0;
            double preDx = 0.0, preDz = 0.0;
            double postDx = 0.0, postDz = 0.0;
            bool snapAccepted = false;
            double diagDeckTopY = double.NaN;

            List<EntityChunkyShip> ships = ShipwrightProximity.FindNearbyShips(e.World, e.Pos.X, e.Pos.Z);

            // CurrentEntity and NearbyShips are published before the null check, so the ApplyTests
            // postfix and the pushOut diagnostics see this entity's list. StandingOnShip is not
            // cleared here; only the pivot and deck Y are reset, so a null pivot is what marks
            // "not on a ship this tick".
            ShipwrightPatchState.CurrentEntity = e;
            ShipwrightPatchState.NearbyShips = ships;
            ShipwrightPatchState.StandingOnShipPivot = null;
            ShipwrightPatchState.StandingOnDeckTopY = double.NaN;

            // A null list ends the tick as NoNearbyShips with zero deltas, and the pivot stays
            // null from the reset above.
            if (ships == null)
            {
                PrefixCarryTrace.EmitCall(PrefixCarryTrace.CallPath.NoNearbyShips, e, null,
                                          0, 0, 0, 0, 0, false, enterX, enterZ, enterX, enterZ,
                                          double.NaN);
                return;
            }

            candidateCount = ships.Count;

            foreach (EntityChunkyShip ship in ships)
            {
                double dx = ship.HorizontalDeltaX;
                double dz = ship.HorizontalDeltaZ;
                double horizDeltaSqPre = dx * dx + dz * dz;
                // The limit is 64 when the squared length exceeds 1, and 2 otherwise. A delta of
                // length at most 1 never reaches 2, so only deltas longer than 64 are scaled.
                // Example: a delta of (100, 0) has a squared length of 10000, which is more than
                // 4096, so s = 0.64 and the delta becomes (64, 0).
                double horizLimit = horizDeltaSqPre > 1.0 ? 64.0 : 2.0;
                if (horizDeltaSqPre > horizLimit * horizLimit)
                {
                    double s = horizLimit / Math.Sqrt(horizDeltaSqPre);
                    dx *= s;
                    dz *= s;
                    horizDeltaSqPre = horizLimit * horizLimit;
                }
                // A squared length above 1e-10, that is a length above 1e-5 blocks, counts as the
                // ship having moved.
                bool shipMoved = horizDeltaSqPre > 1e-10;
                long shipPosVersionCurrent = ComputeShipPosVersion(ship);
                // True when the fingerprint stored for this entity equals the ship's current one,
                // meaning the ship's X/Z bits are the same as when that value was stored. This
                // method only reads the dictionary.
                bool dedupMatchesLast = LastLinearCarryFingerprint.TryGetValue(__instance.Entity.EntityId, out long entityPrior) && entityPrior == shipPosVersionCurrent;

                // NaN means the entity is not over this ship's deck; that ship is passed over and
                // the next candidate is tried.
                double deckTopY = ShipwrightProximity.GetDeckTopUnder(e, ship);
                if (!double.IsNaN(deckTopY))
                {
                    bool shipSinks = false;
                    IMiniDimension shipDim = ship.Dimension;
                    // A ship without a dimension is also passed over, so the first ship in list
                    // order that has both a deck under the entity and a dimension is chosen.
                    if (shipDim != null)
                    {
                        // The pivot is the ship position plus the centre of mass when the
                        // dimension is a BlockAccessorMovable; otherwise it is the ship position
                        // itself.
                        Vec3d shipCenter = (shipDim as Vintagestory.Common.BlockAccessorMovable)?.CenterOfMass ?? new Vec3d(0, 0, 0);
                        EntityPos shipPos = ship.Pos;
                        ShipwrightPatchState.StandingOnShip = ship;
                        ShipwrightPatchState.StandingOnShipPivot = new Vec3d(shipPos.X + shipCenter.X, shipPos.Y + shipCenter.Y, shipPos.Z + shipCenter.Z);
                        ShipwrightPatchState.StandingOnDeckTopY = deckTopY;
                        carryShip = ship;
                        preDx = dx;
                        preDz = dz;
                        // snapAccepted only records whether the ship moved; nothing is snapped
                        // here.
                        snapAccepted = shipMoved;
                        diagDeckTopY = deckTopY;

                        // The branches are checked in priority order and each ends with break, so
                        // at most one ship is classified per tick.
                        if (shipSinks)
                        {
                            path = PrefixCarryTrace.CallPath.ClassifiedSpeculativeCommit;
                            postDx = dx;
                            postDz = dz;
                            break;
                        }

                        // The ship moved, but its position fingerprint matches the one stored for
                        // this entity, so the tick is classed as a fingerprint skip with zero post
                        // deltas.
                        if (dedupMatchesLast && shipMoved)
                        {
                            path = PrefixCarryTrace.CallPath.ClassifiedSkipFingerprint;
                            postDx = 0;
                            postDz = 0;
                            break;
                        }

                        // The ship moved and there is no fingerprint match.
                        if (shipMoved)
                        {
                            path = PrefixCarryTrace.CallPath.ClassifiedFallbackProbe;
                            postDx = 0;
                            postDz = 0;
                            break;
                        }

                        // The ship is under the entity but did not move this tick.
                        path = PrefixCarryTrace.CallPath.ClassifiedNoMotion;
                        postDx = 0;
                        postDz = 0;
                        break;
                    }
                }
            }

            // Ships were nearby, but none had a deck under the entity.
            if (carryShip == null)
            {
                path = PrefixCarryTrace.CallPath.NotStandingOnAnyShip;
            }

            // The exit X/Z are read again from e.Pos so the trace shows any change made during the
            // prefix.
            PrefixCarryTrace.EmitCall(path, e, carryShip, candidateCount,
                                      preDx, preDz, postDx, postDz, snapAccepted,
                                      enterX, enterZ, e.Pos.X, e.Pos.Z, diagDeckTopY);
        }
    }

    /// <summary>
    /// Works from whatever the MotionAndCollision prefix last published in ShipwrightPatchState,
    /// and writes pos.Y, pos.Motion.Y, pos.X and pos.Z in place.
    /// </summary>
    [HarmonyPatch(typeof(EntityBehaviorControlledPhysics), "ApplyTests")]
    public static class ApplyTestsRideShipPostfix
    {
        /// <summary>
        /// Harmony ID of the mobility mod whose <c>ApplyTests</c> patches
        /// this postfix runs after.
        /// </summary>
        private const string CmMobilityHarmonyId = "critcher.cmmobility";

        internal static readonly ConcurrentDictionary<long, int> ServerRotationDedup
            = new ConcurrentDictionary<long, int>();

        /// <summary>
        /// Expected horizontal position per entity for the carry-guard snap,
        /// keyed by <c>EntityId</c>.
        /// </summary>
        internal static readonly ConcurrentDictionary<long, (double X, double Z)>
            CarryGuardExpected
                = new ConcurrentDictionary<long, (double X, double Z)>();

        public static long ServerRotationApplyCount;
        public static long ServerRotationDedupSkipCount;

        // Carry-guard diagnostic counters.
        public static long CarryGuardSnapCount;
        public static long CarryGuardEntriesSeen;
        public static long CarryGuardNoDrift;
        public static long CarryGuardWalkSkip;
        public static double CarryGuardMaxDrift;

        // The same counters, counted only when the physics pass works on a
        // position other than the entity's own Pos.
        public static long CarryGuardEntriesSeenLost;
        public static long CarryGuardSnapCountLost;
        public static long CarryGuardNoDriftLost;
        public static long CarryGuardWalkSkipLost;

        // Walk skips split by whether the entity tries to move, and snaps
        // skipped because the target would overlap the ship.
        public static long CarryGuardWalkSkipReal;
        public static long CarryGuardWalkSkipPhantom;
        public static long CarryGuardSnapAbortedCollision;

        public static void ResetDiagnostics()
        {
            ServerRotationApplyCount = 0;
            ServerRotationDedupSkipCount = 0;
            CarryGuardSnapCount = 0;
            CarryGuardEntriesSeen = 0;
            CarryGuardNoDrift = 0;
            CarryGuardWalkSkip = 0;
            CarryGuardMaxDrift = 0;
            CarryGuardEntriesSeenLost = 0;
            CarryGuardSnapCountLost = 0;
            CarryGuardNoDriftLost = 0;
            CarryGuardWalkSkipLost = 0;
            CarryGuardWalkSkipReal = 0;
            CarryGuardWalkSkipPhantom = 0;
            CarryGuardSnapAbortedCollision = 0;
        }

        /// <summary>
        /// HarmonyAfter orders this postfix after the ApplyTests patches registered under the
        /// mobility mod's ID, so it adjusts their result rather than the other way round.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyAfter(ApplyTestsRideShipPostfix.CmMobilityHarmonyId)]
        public static void Postfix(EntityBehaviorControlledPhysics __instance, EntityPos pos)
        {
            // Snapshot state before any writes this tick.
            bool diagTriesMove = (__instance.Entity as EntityAgent)?.Controls?.TriesToMove == true;
            // pos can be an object other than Entity.Pos; every "Lost" counter is split on this
            // flag.
            bool diagPosIsEntityPos = ReferenceEquals(pos, __instance.Entity.Pos);
            EntityChunkyShip   diagShip = ShipwrightPatchState.StandingOnShip;
            Vec3d              diagPivot = ShipwrightPatchState.StandingOnShipPivot;
            double             diagDeckTopY = ShipwrightPatchState.StandingOnDeckTopY;
            double             diagInPosY = pos.Y;
            double             diagInMotY = pos.Motion.Y;
            bool               diagRideFired = false;
            bool               diagShouldCarry = diagInMotY <= 0.0;
            bool               diagHasDeckY = !double.IsNaN(diagDeckTopY);
            // Example: a ship with a vertical delta of -0.2 gives a tolerance of 0.25, and a still
            // ship gives 0.1. Without a ship the tolerance is 0.
            double             diagFloatTol = diagShip != null
                ? Math.Max(Math.Abs(diagShip.VerticalDeltaY), 0.05) + 0.05
                : 0.0;
            bool               diagUnderDeckTolOk = false;
            int                diagShipsNear = ShipwrightPatchState.NearbyShips?.Count ?? 0;
            // The tick-start Y belongs to whichever entity the prefix last handled, so it is only
            // used when that entity is this one; otherwise it is NaN.
            double             diagPosYTickStart =
                ReferenceEquals(ShipwrightPatchState.CurrentEntity, __instance.Entity)
                    ? ShipwrightPatchState.PlayerYAtTickStart
                    : double.NaN;
            bool               diagIsPlayerEntity =
                ReferenceEquals(ShipwrightPatchState.CurrentEntity, __instance.Entity);
            double             diagInPosX = pos.X;
            double             diagInPosZ = pos.Z;

            // A null pivot means the prefix found no deck under the entity. The method traces,
            // clears the on-deck latch and returns without running the ride or the carry guard.
            if (diagShip == null || diagPivot == null)
            {
                ServerRotationTrace.EmitCall(
                    ServerRotationTrace.CallPath.NotStandingOn, __instance.Entity,
                    diagShip, diagIsPlayerEntity,
                    0f, 0f, 0, 0,
                    diagInPosX, diagInPosZ,
                    pos.X,      pos.Z,
                    double.NaN, double.NaN, ReferenceEquals(pos, __instance.Entity.Pos));
                DeckRiderTrace.EmitRider(
                    __instance.Entity,
                    diagInPosY, diagInMotY,
                    diagShip, diagDeckTopY, diagFloatTol,
                    diagShouldCarry, diagHasDeckY, diagUnderDeckTolOk, diagRideFired,
                    pos.Y,
                    diagPivot, diagShipsNear,
                    diagPosYTickStart,
                    diagPosIsEntityPos, diagTriesMove,
                    "", double.NaN, double.NaN, double.NaN, double.NaN);
                // Not on a deck this tick.
                ShipwrightPatchState.WasOnDeckPrevTick[__instance.Entity.EntityId] = false;
                return;
            }

            // Reports the rotation path with a yaw change of zero; no rotation is applied here.
            ServerRotationTrace.EmitCall(
                ServerRotationTrace.CallPath.SkipDyawTooSmall, __instance.Entity,
                diagShip, diagIsPlayerEntity,
                diagShip.Pos.Yaw, 0.0f, 0, 0,
                diagInPosX, diagInPosZ,
                pos.X,      pos.Z,
                diagPivot.X, diagPivot.Z,
                ReferenceEquals(pos, __instance.Entity.Pos));

            long entityId = __instance.Entity.EntityId;
            // A missing entry counts as not on the deck last tick.
            bool wasOnDeckPrevTick = ShipwrightPatchState.WasOnDeckPrevTick.TryGetValue(entityId, out bool prev) && prev;

            bool diagJump = (__instance.Entity as EntityAgent)?.Controls?.Jump == true;
            // An upward motion of about 0.04 is treated like climbing.
            bool diagClimbMotion = Math.Abs(diagInMotY - 0.04) < 0.005;
            bool diagIsClimbing = (__instance.Entity as EntityAgent)?.Controls?.IsClimbing == true;
            // Example: an upward motion of 0.043 is within 0.005 of 0.04, so it counts as climbing
            // even when IsClimbing is false.
            bool diagClimbing = diagClimbMotion || diagIsClimbing;

            // Look a short way ahead along the walk direction for a step-up or climbable block.
            bool diagStepUpAhead = false;
            if (diagTriesMove && diagShip != null && diagHasDeckY)
            {
                Vec3d walk = (__instance.Entity as EntityAgent)?.Controls?.WalkVector;
                if (walk != null)
                {
                    double walkLenSq = walk.X * walk.X + walk.Z * walk.Z;
                    if (walkLenSq > 1e-6)
                    {
                        double walkLen = Math.Sqrt(walkLenSq);
                        // The probe point is 0.3 blocks ahead along the normalised walk direction,
                        // at the current Y. A walk vector of (0.1, 0, 0) and one of (0.01, 0, 0)
                        // both put it at pos.X + 0.3.
                        double aheadX = pos.X + walk.X / walkLen * 0.3;
                        double aheadZ = pos.Z + walk.Z / walkLen * 0.3;
                        diagStepUpAhead = ShipwrightProximity.HasStepUpOrClimbAhead(
                            aheadX, pos.Y, aheadZ, diagShip, diagDeckTopY, out bool _, out bool _);
                    }
                }
            }

            // Ride the deck when falling or resting within the float tolerance of the deck top.
            if (diagShouldCarry && diagHasDeckY && !diagClimbing && !diagStepUpAhead)
            {
                // Example: with the deck top at 10.0, pos.Y at 9.93 and a tolerance of 0.1, the
                // gap of 0.07 passes and pos.Y becomes 10.0. At pos.Y 9.8 the entity is left to
                // fall.
                diagUnderDeckTolOk = Math.Abs(diagDeckTopY - pos.Y) <= diagFloatTol;
                if (diagUnderDeckTolOk)
                {
                    pos.Y = diagDeckTopY;
                    diagRideFired = true;
                }
            }

            // Walking counts unless the player is in the boat-block grace period.
            bool diagWalking = diagTriesMove;
            // During boat-block grace a walking player counts as not walking, which lets the latch
            // pin below apply.
            if (diagWalking && __instance.Entity is EntityPlayer player
                && BoatBlockGraceTracker.IsInGrace(player, __instance.Entity.World?.ElapsedMilliseconds ?? 0L))
            {
                diagWalking = false;
            }

            // Keep a rider that was on the deck last tick pinned to the deck top.
            if (!diagRideFired && diagHasDeckY && wasOnDeckPrevTick
                && !diagJump && !diagClimbing && !diagStepUpAhead && !diagWalking
                && Math.Abs(diagDeckTopY - pos.Y) <= 4.0)
            {
                // The latch pin reaches up to 4 blocks from the deck top, far wider than the float
                // tolerance. It zeroes only upward motion and keeps downward motion.
                pos.Y = diagDeckTopY;
                diagRideFired = true;
                if (pos.Motion.Y > 0.0)
                {
                    pos.Motion.Y = 0.0;
                }
            }

            // A jump always clears the on-deck latch.
            bool onDeck = diagShip != null && diagHasDeckY;
            // The latch for the next tick is whether a deck was under the entity this tick, except
            // that a jump forces it to false.
            if (diagJump)
            {
                ShipwrightPatchState.WasOnDeckPrevTick[entityId] = false;
            }
            else
            {
                ShipwrightPatchState.WasOnDeckPrevTick[entityId] = onDeck;
            }

            // Carry guard: snap pos.X/pos.Z back to the expected position when the
            // collision response drifted it and the entity is not walking.
            string carryOutcome = "";
            double carryDx = double.NaN;
            double carryDz = double.NaN;
            double expectedX = double.NaN;
            double expectedZ = double.NaN;
            // Only entities with a recorded expected position are guarded. This method does not
            // remove the entry, so the guard checks it again on every tick the entry remains.
            if (CarryGuardExpected.TryGetValue(__instance.Entity.EntityId,
                                               out (double X, double Z) expected))
            {
                CarryGuardEntriesSeen++;
                if (!diagPosIsEntityPos) CarryGuardEntriesSeenLost++;
                expectedX = expected.X;
                expectedZ = expected.Z;
                carryDx = pos.X - expected.X;
                carryDz = pos.Z - expected.Z;
                double diagCarryDxCur = pos.X - expected.X;
                double diagCarryDzCur = pos.Z - expected.Z;
                double diagCarryDistCur = diagCarryDxCur * diagCarryDxCur + diagCarryDzCur * diagCarryDzCur;
                double diagCarryDist = Math.Sqrt(diagCarryDistCur);
                // The maximum drift is kept in blocks across all guarded ticks since the last
                // reset.
                if (diagCarryDist > CarryGuardMaxDrift)
                {
                    CarryGuardMaxDrift = diagCarryDist;
                }
                double motX = pos.Motion.X;
                double motZ = pos.Motion.Z;
                double motSq = motX * motX + motZ * motZ;
                const double walkMotionEps = 1e-3;
                // A squared drift of at most 1e-12, that is at most 1e-6 blocks, counts as no
                // drift.
                if (diagCarryDistCur <= 1e-12)
                {
                    CarryGuardNoDrift++;
                    if (!diagPosIsEntityPos) CarryGuardNoDriftLost++;
                    carryOutcome = "NoDrift";
                }
                else if (motSq >= walkMotionEps * walkMotionEps)
                {
                    // A horizontal motion of at least 1e-3 blocks per tick leaves the entity where
                    // physics put it. The skip is counted as real or phantom depending on whether
                    // the controls try to move.
                    CarryGuardWalkSkip++;
                    if (!diagPosIsEntityPos) CarryGuardWalkSkipLost++;
                    if (diagTriesMove) CarryGuardWalkSkipReal++; else CarryGuardWalkSkipPhantom++;
                    carryOutcome = "WalkSkip";
                }
                else if (diagShip != null
                         && ShipwrightProximity.WouldSnapTargetOverlapShip(
                                __instance.Entity, diagShip,
                                expected.X, expected.Z))
                {
                    // The snap would place the entity inside the ship's collider.
                    CarryGuardSnapAbortedCollision++;
                    // The snap is abandoned and the entity keeps its drifted X/Z.
                    carryOutcome = "SnapAbortedCollision";
                }
                else
                {
                    // Only X and Z are snapped; Y has already been handled by the deck ride above.
                    pos.X = expected.X;
                    pos.Z = expected.Z;
                    CarryGuardSnapCount++;
                    if (!diagPosIsEntityPos) CarryGuardSnapCountLost++;
                    carryOutcome = "Snap";
                }
            }

            // When no expected position was recorded, the outcome is empty and the carry fields
            // stay NaN.
            DeckRiderTrace.EmitRider(
                __instance.Entity,
                diagInPosY, diagInMotY,
                diagShip, diagDeckTopY, diagFloatTol,
                diagShouldCarry, diagHasDeckY, diagUnderDeckTolOk, diagRideFired,
                pos.Y,
                diagPivot, diagShipsNear,
                diagPosYTickStart,
                diagPosIsEntityPos, diagTriesMove,
                carryOutcome, carryDx, carryDz, expectedX, expectedZ);
        }
    }
}
