using System.Collections.Generic;
using HarmonyLib;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Carries resting EntityItems along with the ship whose deck lies under their
    /// rotation-predicted position, then pins them to the deck top.
    ///
    /// The deck search predicts where the item lands after the ship's horizontal delta
    /// and its yaw step around the ship's center of mass. When a deck is found the item
    /// is moved by the ship's translation (unless the pre-transport prefix already did
    /// so this tick), rotated around the center of mass by the ship's yaw step, and
    /// snapped onto the deck top if it is not rising and lies within the snap window.
    /// Translation and rotation steps are each capped at MaxPerTickTransportBlocks.
    /// SERVER-ONLY: ships and items are server-authoritative physics entities.
    /// </summary>
    [HarmonyPatch(typeof(EntityItem), nameof(EntityItem.OnGameTick))]
    public static class EntityItemRideShipPostfix
    {
        /// <summary>
        /// Per-tick transport cap in blocks, applied separately to the translation
        /// and to the rotational step.
        /// </summary>
        public const double MaxPerTickTransportBlocks = 2.0;

        // Items falling faster than this are not considered for the deck search.
        public const double RestingMotionYEpsilon = -0.05;

        // Yaw steps at or below this magnitude are treated as no rotation.
        private const float YawEpsilonRadians = 1e-6f;

        /// <summary>
        /// Diagnostic counters for the snap-to-deck step, sampled per process.
        /// </summary>
        public static long ItemYSnapApplyCount;
        /// <summary>
        /// Counts snap-step misses: a deck was found but the item was rising or outside the snap
        /// window, so it was left unpinned.
        /// </summary>
        public static long ItemYSnapWindowMissCount;
        public static void ResetSnapDiagnostics() { ItemYSnapApplyCount = 0; ItemYSnapWindowMissCount = 0; }

        [HarmonyPostfix]
        public static void Postfix(EntityItem __instance, float dt)
        {
            // Guards run cheapest first; the nearby-ship lookup below is the first step that
            // touches other entities.
            IWorldAccessor world = __instance.World;
            if (world == null) return;
            if (world.Side != EnumAppSide.Server) return;   // Server-only (see XML doc).
            if (!__instance.Alive) return;

            EntityPos pos = __instance.Pos;

            // The ride trace still needs the nearby-ship list even when the item is falling.
            bool traceActive = ItemRideTrace.IsActive;
            // Zero or slightly negative vertical motion counts as resting; an item falling faster
            // than 0.05 per tick skips the deck search entirely.
            bool restingMotionY = pos.Motion.Y >= RestingMotionYEpsilon;
            if (!traceActive && !restingMotionY) return;

            // A null list ends the tick with no transport and no trace line.
            List<EntityChunkyShip> ships = ShipwrightProximity.FindNearbyShips(world, pos.X, pos.Z);
            if (ships == null) return;

            // Positions before any transport, kept only for the ride trace.
            double preX = pos.X;
            double preY = pos.Y;
            double preZ = pos.Z;

            EntityChunkyShip deckShip = null;
            double deckTopY = double.NaN;

            // Only search for a deck while the item is resting or falling gently.
            if (restingMotionY)
            {
            // First ship with a deck under the predicted point wins; later candidates are not
            // checked even if their deck is higher.
            foreach (EntityChunkyShip candidateShip in ships)
            {
                if (candidateShip.Dimension == null) continue;

                double dH_x = candidateShip.HorizontalDeltaX;
                double dH_z = candidateShip.HorizontalDeltaZ;
                float dYaw = candidateShip.AngularVelocityY;

                // Predicts where the item will be after this tick's ship motion, so the deck is
                // sampled under the moved point rather than the stale one.
                double queryX = pos.X + dH_x;
                double queryZ = pos.Z + dH_z;

                // Rotational term: rotate the query point by the ship's yaw step around
                // the ship's center of mass (Pos + LastCenterOfMass).
                if (System.Math.Abs(dYaw) > YawEpsilonRadians)
                {
                    EntityPos otherPos = candidateShip.Pos;
                    Vec3d otherCom = candidateShip.GetBehavior<EntityBehaviorShipPhysics>()?.LastCenterOfMass;
                    double comOffX = otherCom?.X ?? 0.0;
                    double comOffZ = otherCom?.Z ?? 0.0;
                    double shipPivotX = otherPos.X + comOffX;
                    double shipPivotZ = otherPos.Z + comOffZ;
                    double relX = queryX - shipPivotX;
                    double relZ = queryZ - shipPivotZ;
                    double cosY = System.Math.Cos(dYaw);
                    double sinY = System.Math.Sin(dYaw);
                    // Same rotation convention as the transport step below: x' = cos*x + sin*z, z'
                    // = -sin*x + cos*z. Keep both in step or prediction and motion diverge.
                    queryX = shipPivotX + cosY * relX + sinY * relZ;
                    queryZ = shipPivotZ - sinY * relX + cosY * relZ;
                }

                double topY = ShipwrightProximity.GetDeckTopUnderAt(
                    queryX, pos.Y, queryZ,
                    __instance.SelectionBox,
                    candidateShip);
                if (double.IsNaN(topY)) continue;

                deckShip = candidateShip;
                deckTopY = topY;
                break;
            }
            }

            // Defaults reported to the trace when no deck is found or a step is skipped; NaN marks
            // "no pivot computed".
            double transportX = 0.0;
            double transportY = 0.0;
            double transportZ = 0.0;
            double rotDeltaX = 0.0;
            double rotDeltaZ = 0.0;
            double localX = double.NaN;
            double localZ = double.NaN;
            double pivotX = double.NaN;
            double pivotZ = double.NaN;
            bool translationClamped = false;
            bool rotationClamped = false;
            if (deckShip != null)
            {
                // If the pre-transport prefix already shifted this entity this tick on
                // behalf of deckShip, skip the translation and rotation here to avoid a
                // double shift.
                long currentTick = __instance.World?.ElapsedMilliseconds ?? 0;
                bool prefixShifted = PassivePhysicsOnPhysicsTickPreTransportPrefix
                    .WasPreTransportedFor(__instance.EntityId, deckShip, currentTick);

                double shipDx = deckShip.HorizontalDeltaX;
                double shipDy = deckShip.VerticalDeltaY;
                double shipDz = deckShip.HorizontalDeltaZ;
                float shipYaw = deckShip.AngularVelocityY;

                // Compared squared to avoid a sqrt on the common path; only an over-cap delta pays
                // for one.
                double maxStepSq = MaxPerTickTransportBlocks * MaxPerTickTransportBlocks;
                double translationSq = shipDx * shipDx + shipDy * shipDy + shipDz * shipDz;
                if (translationSq > maxStepSq)
                {
                    // Rescales the vector to length 2 keeping its direction, e.g. a delta of
                    // (3,0,4) with length 5 becomes (1.2,0,1.6).
                    double scale = MaxPerTickTransportBlocks / System.Math.Sqrt(translationSq);
                    shipDx *= scale;
                    shipDy *= scale;
                    shipDz *= scale;
                    translationClamped = true;
                }

                // The clamp above still runs when the prefix moved the item, because the clamped
                // shipDy also sizes the snap window.
                if (!prefixShifted)
                {
                    pos.X += shipDx;
                    pos.Y += shipDy;
                    pos.Z += shipDz;
                    transportX = shipDx;
                    transportY = shipDy;
                    transportZ = shipDz;
                }

                // Rotation pivot: the ship's center of mass (Pos + LastCenterOfMass).
                EntityPos controllerPos = deckShip.Pos;
                Vec3d deckComOffset = deckShip.GetBehavior<EntityBehaviorShipPhysics>()?.LastCenterOfMass;
                pivotX = controllerPos.X + (deckComOffset?.X ?? 0.0);
                pivotZ = controllerPos.Z + (deckComOffset?.Z ?? 0.0);
                // Offset from the pivot taken after translation, so rotation acts on the
                // already-moved position.
                localX = pos.X - pivotX;
                localZ = pos.Z - pivotZ;

                if (System.Math.Abs(shipYaw) > YawEpsilonRadians && !prefixShifted)
                {
                    double cosY = System.Math.Cos(shipYaw);
                    double sinY = System.Math.Sin(shipYaw);
                    double rotatedX = cosY * localX + sinY * localZ;
                    double rotatedZ = -sinY * localX + cosY * localZ;
                    // Step is the chord the item travels; e.g. 10 blocks from the pivot at 0.5 rad
                    // it is about 4.9 blocks and is cut to 2.
                    double stepX = rotatedX - localX;
                    double stepZ = rotatedZ - localZ;
                    double stepSq = stepX * stepX + stepZ * stepZ;
                    if (stepSq > maxStepSq)
                    {
                        double scale = MaxPerTickTransportBlocks / System.Math.Sqrt(stepSq);
                        stepX *= scale;
                        stepZ *= scale;
                        // A clamped step no longer lands on the circle, so the item ends slightly
                        // off its true radius that tick.
                        rotatedX = localX + stepX;
                        rotatedZ = localZ + stepZ;
                        rotationClamped = true;
                    }
                    pos.X = pivotX + rotatedX;
                    pos.Z = pivotZ + rotatedZ;
                    rotDeltaX = stepX;
                    rotDeltaZ = stepZ;
                }

                // Snap vertical to deck top when the item is not rising and lies within
                // the snap window, which widens with the ship's vertical motion.
                double gapY = deckTopY - pos.Y;
                // Window is at least 0.1 blocks; with a vertical step of 0.3 it becomes 0.35, so a
                // sinking or rising deck still catches the item.
                double snapWindow = System.Math.Max(System.Math.Abs(shipDy), 0.05) + 0.05;
                // Requiring non-positive Motion.Y lets a bouncing or thrown item leave the deck
                // instead of being pinned.
                if (pos.Motion.Y <= 0.0 && System.Math.Abs(gapY) <= snapWindow)
                {
                    pos.Y = deckTopY;
                    pos.Motion.Y = 0.0;
                    // Horizontal motion is damped by 0.3 per snap and tiny residues zeroed, so
                    // items settle instead of sliding forever.
                    if (System.Math.Abs(pos.Motion.X) < 0.001)
                        pos.Motion.X = 0.0;
                    else
                        pos.Motion.X *= 0.3;
                    if (System.Math.Abs(pos.Motion.Z) < 0.001)
                        pos.Motion.Z = 0.0;
                    else
                        pos.Motion.Z *= 0.3;
                    ItemYSnapApplyCount++;
                }
                else
                {
                    ItemYSnapWindowMissCount++;
                }
            }

            // Ride trace: emits only when the traced ship is among the nearby ships.
            if (traceActive)
            {
                // Trace filters by the target ship being nearby, not by it being the deck ship, so
                // items near the ship but not on it are traced too.
                long targetShipId = ItemRideTrace.TargetShipId;
                bool targetNearby = false;
                foreach (EntityChunkyShip nearbyShip in ships)
                {
                    if (nearbyShip.EntityId == targetShipId)
                    {
                        targetNearby = true;
                        break;
                    }
                }
                if (targetNearby)
                {
                    ItemRideTrace.EmitItem(
                        __instance, deckShip, ships.Count,
                        preX, preY, preZ, restingMotionY,
                        transportX, transportY, transportZ,
                        localX, localZ,
                        rotDeltaX, rotDeltaZ,
                        translationClamped, rotationClamped,
                        pivotX, pivotZ);
                }
            }
        }
    }
} // namespace RenteVo.Shipwright.Patches
