/*
 * Moves a block entity renderer's position into world coordinates for the length of one render
 * call when that position lies in a ship mini-dimension, then puts it back. CapturePos reads the
 * renderer's BlockPos field by reflection and caches the first offset position it sees for each
 * renderer. It converts that offset to world space using the ship's smoothed pose, the ship's
 * pose, or the dimension alone. It then writes the floored result into the field and stashes the
 * floored-away fraction and the yaw in thread-static fields. ApplyPendingFracAndRotate applies
 * that stash to a matrix during the body, and RestorePos clears the stash and restores the field;
 * the wrap methods keep the order capture, body, restore.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Patches;

namespace RenteVo.Shipwright.Util
{
    public static class BeRendererAnchorHelper
    {
        /// <summary>
        /// Sub-dimension ids below this value are treated as not belonging to a ship, and such
        /// positions are rendered unchanged.
        /// </summary>
        private const int MinSubDimensionId = 1000000;

        private static Vec3d? subBlockCameraPos;

        /// <summary>
        /// Holds a snapshot of the first ship offset position seen for each renderer. A
        /// ConditionalWeakTable does not keep its key alive, so an entry goes away with its
        /// renderer. Because the snapshot is taken only once, later calls convert the cached offset
        /// rather than whatever the field holds at that moment.
        /// </summary>
        private static readonly ConditionalWeakTable<object, OffsetSnapshot> offsetCache
            = new ConditionalWeakTable<object, OffsetSnapshot>();

        /// <summary>
        /// The offset-space X, internal Y and Z, the sub-dimension id and the dimension of a
        /// renderer's position as first captured.
        /// </summary>
        private sealed class OffsetSnapshot
        {
            public int OffsetX;
            public int OffsetY;
            public int OffsetZ;
            public int SubId;
            public int Dimension;
        }

        /// <summary>
        /// Returns the renderer's original BlockPos object, which the caller hands to RestorePos,
        /// when the field was rewritten. It returns null when the field was left untouched: null
        /// arguments, a field value that is not a BlockPos, a sub-dimension id below the minimum,
        /// or no client mini-dimension for the cached id. The four rewrite paths differ only in the
        /// pose passed to MiniDimCoords.OffsetToWorld and in the trace label.
        /// </summary>
        public static BlockPos? CapturePos(ICoreClientAPI capi, object renderer, FieldInfo posField)
        {
            if (renderer == null || posField == null) return null;

            BlockPos? worldPosRef = posField.GetValue(renderer) as BlockPos;
            if (worldPosRef == null) return null;

            if (!offsetCache.TryGetValue(renderer, out OffsetSnapshot? snapshot))
            {
                // Only a position that maps to a ship sub-dimension is cached; a miss stores
                // nothing, so the same renderer is tested again on its next call.
                int subId = Dimensions.SubDimensionIdForPos(worldPosRef.X, worldPosRef.Z);
                if (subId < MinSubDimensionId)
                {
                    EmitTraceRow(capi, renderer, worldPosRef, worldPosRef, wasRewritten: false, null, pathTaken: "miss");
                    return null;
                }
                // InternalY is stored rather than Y, matching the Y that WrapRenderFrame also
                // passes to OffsetToWorld.
                snapshot = new OffsetSnapshot
                {
                    OffsetX   = worldPosRef.X,
                    OffsetY   = worldPosRef.InternalY,
                    OffsetZ   = worldPosRef.Z,
                    SubId     = subId,
                    Dimension = worldPosRef.dimension,
                };
                offsetCache.Add(renderer, snapshot);
            }

            int cachedSubId = snapshot.SubId;
            // The mini-dimension can be gone even when a snapshot is cached; in that case the
            // field is left as it is and null is returned.
            if (!capi.World.MiniDimensions.TryGetValue(cachedSubId, out IMiniDimension? dim) || dim == null)
            {
                EmitTraceRow(capi, renderer, worldPosRef, worldPosRef, wasRewritten: false, null, pathTaken: "miss");
                return null;
            }

            // The return value is ignored; ship stays null when no ship entity is found, which
            // leads to the dim_currentpos path below.
            BlockPosShipResolver.TryGetShipBySubDimId(capi.World, cachedSubId, out EntityChunkyShip? ship);

            // A smoothing behavior registered for the sub-dimension is preferred over one read
            // from the ship entity.
            EntityBehaviorShipVisualSmoothing? smoothing = ShipRenderAnchorRegistry.LookupSmoothing(cachedSubId)
                                                    ?? ship?.GetBehavior<EntityBehaviorShipVisualSmoothing>();

            // NaN marks values that do not apply on the path taken, so trace rows can tell an
            // unset value from a zero.
            double shipPosY = ship != null ? ship.Pos.Y : double.NaN;
            double smoothingOffsetY = double.NaN;
            double shipPosX = ship != null ? ship.Pos.X : double.NaN;
            double shipPosZ = ship != null ? ship.Pos.Z : double.NaN;
            double smoothingOffsetX = double.NaN;
            double smoothingOffsetZ = double.NaN;

            // Path choice: smoothing plus a ship with a lerped pose gives "smooth"; smoothing plus
            // a ship without one gives "ship_pose_underrun"; a ship alone gives "ship_pose"; and
            // no ship gives "dim_currentpos", whether or not smoothing exists.
            if (smoothing != null && ship != null)
            {
                long nowMs = capi.World.ElapsedMilliseconds;
                if (smoothing.TryGetLerpedPos(nowMs, out Vec3d lerped, out float interpolatedYaw))
                {
                    // The gap between the lerped position and the ship entity's position, recorded
                    // only for the trace.
                    smoothingOffsetX = lerped.X - ship.Pos.X;
                    smoothingOffsetY = lerped.Y - ship.Pos.Y;
                    smoothingOffsetZ = lerped.Z - ship.Pos.Z;

                    // The position comes from the lerp, but yaw, pitch and roll come from the
                    // dimension's current pose; the interpolated yaw output is not used.
                    var worldPos = new EntityPos(lerped.X, lerped.Y, lerped.Z, 0f, 0f, 0f)
                    {
                        Yaw                 = dim.CurrentPos.Yaw,
                        Pitch               = dim.CurrentPos.Pitch,
                        Roll                = dim.CurrentPos.Roll,
                    };
                    Vec3d anchored = MiniDimCoords.OffsetToWorld(snapshot.OffsetX, snapshot.OffsetY, snapshot.OffsetZ, dim, worldPos);

                    double preFloorWorldY = anchored.Y;
                    double chunkAnchorY = dim.selectionTrackingOriginalPos != null ? dim.selectionTrackingOriginalPos.Y : double.NaN;
                    double preFloorWorldX = anchored.X;
                    double preFloorWorldZ = anchored.Z;
                    double dimCurrentPosX = dim?.CurrentPos?.X ?? double.NaN;
                    double dimCurrentPosY = dim?.CurrentPos?.Y ?? double.NaN;
                    double dimCurrentPosZ = dim?.CurrentPos?.Z ?? double.NaN;

                    // Math.Floor is used rather than a cast so that negative coordinates round
                    // down. For example, anchored (100.75, 64.2, -3.4) becomes block (100, 64, -4)
                    // with the stashed fraction (0.75, 0.2, 0.6), each component in [0, 1).
                    int flooredX = (int)Math.Floor(anchored.X);
                    int flooredY = (int)Math.Floor(anchored.Y);
                    int flooredZ = (int)Math.Floor(anchored.Z);
                    var worldRounded = new BlockPos(flooredX, flooredY, flooredZ, 0);
                    float shipYaw = dim?.CurrentPos?.Yaw ?? 0f;
                    // This must happen before the body renders, so that ApplyPendingFracAndRotate
                    // can add back the fraction and yaw that flooring removed.
                    StashSubBlockFrac(anchored, flooredX, flooredY, flooredZ, shipYaw);
                    // A new BlockPos is written, and the original object is returned untouched so
                    // RestorePos can put it back.
                    posField.SetValue(renderer, worldRounded);

                    EmitTraceRow(capi, renderer, worldPosRef, worldRounded, wasRewritten: true, ship, pathTaken: "smooth", smoothingOffsetY: smoothingOffsetY, 
                        preFloorWorldY: preFloorWorldY, chunkAnchorY: chunkAnchorY, shipPosY: shipPosY, shipPosX: shipPosX, shipPosZ: shipPosZ, 
                        smoothingOffsetX: smoothingOffsetX, smoothingOffsetZ: smoothingOffsetZ, preFloorWorldX: preFloorWorldX, preFloorWorldZ: preFloorWorldZ,
                        dimCurrentPosX: dimCurrentPosX, dimCurrentPosY: dimCurrentPosY, dimCurrentPosZ: dimCurrentPosZ);
                    return worldPosRef;
                }
                else
                {
                    // When the smoother has no lerped position for this time, the ship entity's
                    // current Pos is used instead.
                    Vec3d anchored = MiniDimCoords.OffsetToWorld(snapshot.OffsetX, snapshot.OffsetY, snapshot.OffsetZ, dim, ship.Pos);
                    
                    double preFloorWorldY = anchored.Y;
                    double chunkAnchorY = dim.selectionTrackingOriginalPos != null ? dim.selectionTrackingOriginalPos.Y : double.NaN;
                    double preFloorWorldX = anchored.X;
                    double preFloorWorldZ = anchored.Z;
                    double dimCurrentPosX = dim?.CurrentPos?.X ?? double.NaN;
                    double dimCurrentPosY = dim?.CurrentPos?.Y ?? double.NaN;
                    double dimCurrentPosZ = dim?.CurrentPos?.Z ?? double.NaN;

                    int flooredX = (int)Math.Floor(anchored.X);
                    int flooredY = (int)Math.Floor(anchored.Y);
                    int flooredZ = (int)Math.Floor(anchored.Z);
                    var worldRounded = new BlockPos(flooredX, flooredY, flooredZ, 0);
                    float shipYaw = dim?.CurrentPos?.Yaw ?? 0f;
                    StashSubBlockFrac(anchored, flooredX, flooredY, flooredZ, shipYaw);
                    posField.SetValue(renderer, worldRounded);

                    EmitTraceRow(capi, renderer, worldPosRef, worldRounded, wasRewritten: true, ship, pathTaken: "ship_pose_underrun",
                        preFloorWorldY: preFloorWorldY, chunkAnchorY: chunkAnchorY, shipPosY: shipPosY, shipPosX: shipPosX, shipPosZ: shipPosZ, 
                        preFloorWorldX: preFloorWorldX, preFloorWorldZ: preFloorWorldZ,
                        dimCurrentPosX: dimCurrentPosX, dimCurrentPosY: dimCurrentPosY, dimCurrentPosZ: dimCurrentPosZ);
                    return worldPosRef;
                }
            }
            else if (ship != null)
            {
                Vec3d anchored = MiniDimCoords.OffsetToWorld(snapshot.OffsetX, snapshot.OffsetY, snapshot.OffsetZ, dim, ship.Pos);

                double preFloorWorldY = anchored.Y;
                double chunkAnchorY = dim.selectionTrackingOriginalPos != null ? dim.selectionTrackingOriginalPos.Y : double.NaN;
                double preFloorWorldX = anchored.X;
                double preFloorWorldZ = anchored.Z;
                double dimCurrentPosX = dim?.CurrentPos?.X ?? double.NaN;
                double dimCurrentPosY = dim?.CurrentPos?.Y ?? double.NaN;
                double dimCurrentPosZ = dim?.CurrentPos?.Z ?? double.NaN;

                int flooredX = (int)Math.Floor(anchored.X);
                int flooredY = (int)Math.Floor(anchored.Y);
                int flooredZ = (int)Math.Floor(anchored.Z);
                var worldRounded = new BlockPos(flooredX, flooredY, flooredZ, 0);
                float shipYaw = dim?.CurrentPos?.Yaw ?? 0f;
                StashSubBlockFrac(anchored, flooredX, flooredY, flooredZ, shipYaw);
                posField.SetValue(renderer, worldRounded);

                EmitTraceRow(capi, renderer, worldPosRef, worldRounded, wasRewritten: true, ship, pathTaken: "ship_pose", 
                    preFloorWorldY: preFloorWorldY, chunkAnchorY: chunkAnchorY, shipPosY: shipPosY, shipPosX: shipPosX, shipPosZ: shipPosZ,
                    preFloorWorldX: preFloorWorldX, preFloorWorldZ: preFloorWorldZ,
                    dimCurrentPosX: dimCurrentPosX, dimCurrentPosY: dimCurrentPosY, dimCurrentPosZ: dimCurrentPosZ);
                return worldPosRef;
            }
            else
            {
                // This overload takes no pose, so the conversion depends on the dimension alone.
                Vec3d anchored = MiniDimCoords.OffsetToWorld(snapshot.OffsetX, snapshot.OffsetY, snapshot.OffsetZ, dim);

                double preFloorWorldY = anchored.Y;
                double chunkAnchorY = dim.selectionTrackingOriginalPos != null ? dim.selectionTrackingOriginalPos.Y : double.NaN;
                double preFloorWorldX = anchored.X;
                double preFloorWorldZ = anchored.Z;
                double dimCurrentPosX = dim?.CurrentPos?.X ?? double.NaN;
                double dimCurrentPosY = dim?.CurrentPos?.Y ?? double.NaN;
                double dimCurrentPosZ = dim?.CurrentPos?.Z ?? double.NaN;

                int flooredX = (int)Math.Floor(anchored.X);
                int flooredY = (int)Math.Floor(anchored.Y);
                int flooredZ = (int)Math.Floor(anchored.Z);
                var worldRounded = new BlockPos(flooredX, flooredY, flooredZ, 0);
                float shipYaw = dim?.CurrentPos?.Yaw ?? 0f;
                StashSubBlockFrac(anchored, flooredX, flooredY, flooredZ, shipYaw);
                posField.SetValue(renderer, worldRounded);

                EmitTraceRow(capi, renderer, worldPosRef, worldRounded, wasRewritten: true, ship, pathTaken: "dim_currentpos", 
                    shipPosY: shipPosY, shipPosX: shipPosX, shipPosZ: shipPosZ, preFloorWorldY: preFloorWorldY, chunkAnchorY: chunkAnchorY, 
                    preFloorWorldX: preFloorWorldX, preFloorWorldZ: preFloorWorldZ,
                    dimCurrentPosX: dimCurrentPosX, dimCurrentPosY: dimCurrentPosY, dimCurrentPosZ: dimCurrentPosZ);
                return worldPosRef;
            }
        }

        /// <summary>
        /// Sends one diagnostic row only while RendererFrameAnchorTrace is active. The distance is
        /// a full 3D Euclidean distance from the local player's entity to the written world
        /// position, and it stays NaN when there is no player entity. Exceptions are swallowed, so
        /// a failing trace does not propagate out of the render call.
        /// </summary>
        private static void EmitTraceRow(ICoreClientAPI capi, object renderer,
            BlockPos offsetPos, BlockPos worldPos, bool wasRewritten, EntityChunkyShip? ship,
            string pathTaken = "miss",
            double shipPosY = double.NaN, double smoothingOffsetY = double.NaN, double preFloorWorldY = double.NaN, double chunkAnchorY = double.NaN,
            double shipPosX = double.NaN, double shipPosZ = double.NaN, double smoothingOffsetX = double.NaN, double smoothingOffsetZ = double.NaN,
            double preFloorWorldX = double.NaN, double preFloorWorldZ = double.NaN,
            double dimCurrentPosX = double.NaN, double dimCurrentPosY = double.NaN, double dimCurrentPosZ = double.NaN)
        {
            if (!RendererFrameAnchorTrace.IsActive) return;
            try
            {
                double playerDistanceXZ = double.NaN;
                EntityPlayer? player = capi.World.Player?.Entity;
                if (player != null)
                {
                    double dx = worldPos.X - player.Pos.X;
                    double dy = worldPos.InternalY - player.Pos.Y;
                    double dz = worldPos.Z - player.Pos.Z;
                    playerDistanceXZ = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                }
                long offsetHash = offsetPos.GetHashCode();
                string blockTypeTag = renderer.GetType().Name;
                long shipEntityId = ship != null ? ship.EntityId : -1L;
                long frameId = ClientRenderFrameCounter.Counter;
                RendererFrameAnchorTrace.EmitFrameAnchor(blockTypeTag, offsetHash, beOffsetPos: offsetPos, beWorldPos: worldPos,
                    wasRewritten: wasRewritten, cameraDistance: playerDistanceXZ,
                    shipId: shipEntityId, renderFrameId: frameId, pathTaken: pathTaken,
                    shipPosY: shipPosY, smoothingOffsetY: smoothingOffsetY, preFloorWorldY: preFloorWorldY, chunkAnchorY: chunkAnchorY,
                    shipPosX: shipPosX, shipPosZ: shipPosZ, smoothingOffsetX: smoothingOffsetX, smoothingOffsetZ: smoothingOffsetZ,
                    preFloorWorldX: preFloorWorldX, preFloorWorldZ: preFloorWorldZ,
                    dimCurrentPosX: dimCurrentPosX, dimCurrentPosY: dimCurrentPosY, dimCurrentPosZ: dimCurrentPosZ);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The fraction stash is cleared first, even when there is nothing to restore, so a later
        /// ApplyPendingFracAndRotate outside a capture changes nothing. A null originalPos, which
        /// is what CapturePos returns when it left the field alone, leaves the field as it is.
        /// </summary>
        public static void RestorePos(object renderer, FieldInfo posField, BlockPos originalPos)
        {
            ClearSubBlockFracStash();
            if (subBlockCameraPos != null) subBlockCameraPos = null;
            if (renderer == null || posField == null || originalPos == null) return;
            posField.SetValue(renderer, originalPos);
        }

        /// <summary>
        /// Runs capture, then body, then restore; the finally block puts the original position back
        /// and clears the stash even when the body throws. A null from CapturePos reaches
        /// RestorePos, which then only clears the stash.
        /// </summary>
        public static void WrapRenderFrameReflective(ICoreClientAPI capi, object renderer,
            FieldInfo posField, Action body)
        {
            if (body == null) return;
            BlockPos? originalPos = CapturePos(capi, renderer, posField);
            try
            {
                body();
            }
            finally
            {
                RestorePos(renderer, posField, originalPos!);
            }
        }

        /// <summary>
        /// A setter-based variant without the snapshot cache, smoothing or fraction stash: the
        /// position is converted with the ship's dimension alone and floored. The body still runs
        /// with the position unchanged when the id is below the minimum, no ship or dimension is
        /// found, or setPos is null.
        /// </summary>
        public static void WrapRenderFrame(ICoreClientAPI capi, BlockPos pos,
            Action<BlockPos>? setPos, Action body)
        {
            if (body == null) return;

            int subId = Dimensions.SubDimensionIdForPos(pos.X, pos.Z);
            if (subId < MinSubDimensionId) { body(); return; }

            if (!BlockPosShipResolver.TryGetShipBySubDimId(capi.World, subId, out EntityChunkyShip? ship) ||
                ship?.Dimension == null ||
                setPos == null)
            {
                body();
                return;
            }

            Vec3d worldPos = MiniDimCoords.OffsetToWorld(pos.X, pos.InternalY, pos.Z, ship.Dimension);
            var worldPosInt = new BlockPos((int)Math.Floor(worldPos.X), (int)Math.Floor(worldPos.Y), (int)Math.Floor(worldPos.Z), 0);

            // The finally block calls setPos(pos) to restore the original object after the body,
            // even when the body throws.
            setPos(worldPosInt);
            try
            {
                body();
            }
            finally
            {
                setPos(pos);
            }
        }

        /// <summary>
        /// ThreadStatic gives each thread its own stash, so a value stashed by CapturePos is seen
        /// only by ApplyPendingFracAndRotate on the same thread, and a new thread starts with no
        /// stash.
        /// </summary>
        [ThreadStatic]
        private static double pendingSubBlockFracX;

        [ThreadStatic]
        private static double pendingSubBlockFracY;

        [ThreadStatic]
        private static double pendingSubBlockFracZ;

        [ThreadStatic]
        private static bool pendingSubBlockFracHasValue;

        [ThreadStatic]
        private static float pendingShipYaw;

        /// <summary>
        /// Diagnostic counters for stashes made, matrices adjusted, and matrix calls made without a
        /// stash. Unlike the stash, they are shared across threads, and only
        /// ResetSubBlockFracCounters sets them back to zero.
        /// </summary>
        public static long FracStashes;

        public static long ApplyPendingFracHits;

        public static long SkippedNoStashHits;

        /// <summary>
        /// Records, for each axis, the part lost to flooring (the coordinate minus its floor)
        /// together with the ship yaw, and marks the stash valid until it is cleared.
        /// </summary>
        internal static void StashSubBlockFrac(Vec3d worldVec, int flooredX, int flooredY, int flooredZ, float shipYaw)
        {
            pendingSubBlockFracX = worldVec.X - flooredX;
            pendingSubBlockFracY = worldVec.Y - flooredY;
            pendingSubBlockFracZ = worldVec.Z - flooredZ;
            pendingShipYaw = shipYaw;
            pendingSubBlockFracHasValue = true;
            FracStashes++;
        }

        /// <summary>
        /// Only the flag is reset; the old values stay in place but are ignored.
        /// </summary>
        internal static void ClearSubBlockFracStash() => pendingSubBlockFracHasValue = false;

        /// <summary>
        /// Applies the stash to the given matrix in place: it translates by the fraction first and
        /// then rotates about Y by the yaw, so the rotation is about the shifted origin. The stash
        /// is not consumed, so every call between capture and restore gets it. A null matrix
        /// returns null, and with no stash the matrix is returned unchanged.
        /// </summary>
        public static Matrixf ApplyPendingFracAndRotate(Matrixf m)
        {
            if (m == null) return null!;
            if (pendingSubBlockFracHasValue)
            {
                ApplyPendingFracHits++;
                m.Translate(pendingSubBlockFracX, pendingSubBlockFracY, pendingSubBlockFracZ);
                m.RotateY(pendingShipYaw);
            }
            else
            {
                SkippedNoStashHits++;
            }
            return m;
        }

        public static void ResetSubBlockFracCounters()
        {
            FracStashes = 0L;
            ApplyPendingFracHits = 0L;
            SkippedNoStashHits = 0L;
        }
    }
}
