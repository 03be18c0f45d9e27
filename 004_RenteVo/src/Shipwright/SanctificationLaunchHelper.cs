using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Commands;
using RenteVo.Shipwright.Fixtures;
using RenteVo.Shipwright.Util;
using RenteVo.Systems;
using System;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright
{
    /// <summary>
    /// Standalone helper that wraps the post-ritual ship-launch pipeline.
    /// When a player completes the Sanctification ritual at a shipyard zone,
    /// this class lifts the zone's interior onto a freshly-spawned
    /// <c>EntityChunkyShip</c> in a new pocket mini-dimension and returns the
    /// message that should be sent to the player.
    /// </summary>
    public static class SanctificationLaunchHelper
    {
        /// <summary>
        /// Synthesizes the bounding Cuboid from a protected zone's stored
        /// centroid + half-extents:
        ///
        ///   X1 = buildMinX, X2 = buildMaxX + 1   (half-open)
        ///   Y1 = centroidY - halfY, Y2 = centroidY + halfY + 1   (half-open)
        ///   Z1 = buildMinZ, Z2 = buildMaxZ + 1   (half-open)
        ///
        /// The +1 fields are computed so the half-open Cuboid {X1..X2-1,
        /// Y1..Y2-1, Z1..Z2-1} matches the inclusive corner pair of the zone.
        /// </summary>
        public static Cuboidi ZoneToCuboidi(ProtectedZone zone)
        {
            return new Cuboidi(
                zone.BuildMinX,
                zone.CentroidY - zone.HalfExtentY,
                zone.BuildMinZ,
                zone.BuildMaxX + 1,
                zone.CentroidY + zone.HalfExtentY + 1,
                zone.BuildMaxZ + 1
            );
        }

        /// <summary>
        /// Spawn a fresh pocket mini-dimension labeled with the next sub-dim
        /// ID, lift the shipyard zone's interior blocks + block entities into
        /// it via <see cref="Util.SchematicLifter.Lift"/>, spawn an
        /// <c>EntityChunkyShip</c> sourced from that sub-dim, record a launch
        /// baseline, stamp persistent hull markers, awaken any placed
        /// fixtures, and bow the ship along the resolved deck-local forward
        /// axis.
        ///
        /// Returns a human-readable status string ready to send to the
        /// player. Errors are reported inline so the caller can show one
        /// consolidated chat line.
        /// </summary>
        public static string LaunchFromZone(
            ICoreServerAPI sapi,
            ProtectedZone zone,
            IServerPlayer triggeringPlayer)
        {
            // The triggering player may be null. It is only used for the log line, which falls
            // back to "?".
            if (sapi == null || zone == null)
            {
                return "Internal error: null sapi or zone passed to LaunchFromZone.";
            }

            // 1) Synthesize the source bounding box from the zone's stored
            //    metadata. The fields are absolute world coords. Convert to a
            //    Cuboidi for the SchematicLifter's API.
            Cuboidi sourceAABB = ZoneToCuboidi(zone);
            BlockPos absMin = new BlockPos(sourceAABB.X1, sourceAABB.Y1, sourceAABB.Z1, 0);
            // The lifter takes inclusive corners, so the half-open upper bounds are stepped back
            // by one.
            BlockPos absMax = new BlockPos(sourceAABB.X2 - 1, sourceAABB.Y2 - 1, sourceAABB.Z2 - 1, 0);

            // 2) Volume-conflict pre-flight. Bail early if another ship
            //    already occupies the source volume.
            EntityChunkyShip overlap = ShipLaunchCommand.FindOverlappingShip(sapi, sourceAABB);
            // The overlap check runs before a sub-dim ID is allocated or any dimension is created.
            // A rejected launch therefore consumes no ID and leaves no dimension behind.
            if (overlap != null)
            {
                return $"Shipyard volume already overlaps EntityChunkyShip " +
                       $"#{overlap.EntityId} at " +
                       $"({overlap.Pos.X:F1}, {overlap.Pos.Y:F1}, {overlap.Pos.Z:F1}). " +
                       $"Move that ship before sanctifying another.";
            }

            // 3) Compute hull-bottom + spawn position, clamped to the
            //    source volume's vertical range.
            int hullBottomLocalY = ShipLaunchCommand.ComputeHullBottomLocalY(sapi, -1, sourceAABB);
            // Sea level plus one is the first block above the water surface; the hull bottom is
            // aligned to it so the keel sits in the top water layer.
            double waterlineWorldY = ((IWorldAccessor)sapi.World).SeaLevel + 1;
            // Subtracting the hull bottom's local Y puts that layer at the waterline. Example: sea
            // level 110 and hullBottomLocalY 2 give waterline 111 and an intended spawn Y of 109.
            double intendedSpawnY = waterlineWorldY - hullBottomLocalY;
            double minSpawnY = sourceAABB.Y1 - hullBottomLocalY;
            double maxSpawnY = sourceAABB.Y2;
            // The clamp keeps the ship within reach of the source volume. With Y1 = 100 and hull
            // bottom 2 the lower bound is 98. With Y2 = 121 the spawn Y can never rise above 121,
            // whatever the sea level.
            double clampedSpawnY = Math.Max(minSpawnY, Math.Min(maxSpawnY, intendedSpawnY));

            // X and Z come from the source minimum corner, so the ship spawns over the same
            // horizontal footprint it was built on.
            Vec3d spawnPos = new Vec3d(absMin.X, clampedSpawnY, absMin.Z);

            // 4) Allocate a fresh sub-dim ID. Same shared allocator the
            //    /launchship command uses, so the two entry points never
            //    collide.
            int freshSubDimId = ShipLaunchCommand.GetOrCreateAllocator(sapi).Next();

            // 5) Spawn the MiniDimension labeled with that ID.
            IMiniDimension fresh = MiniDimensionFactory.CreateMiniDimensionWithId(
                sapi, spawnPos, freshSubDimId);

            // 6) Lift source blocks + block entities into the sub-dim.
            SchematicLiftResult liftResult = SchematicLifter.Lift(
                sapi.World, absMin, absMax, fresh, clearSource: true);
            Cuboidi localAABB = liftResult.LocalBoundingBox;

            // 7) Spawn the ship + record launch baseline.
            EntityChunkyShip newShip = MiniDimensionFactory.SpawnShipForDimension(sapi, fresh);
            // The launch baseline is recorded straight after spawning, before markers, bow or
            // fixtures change the ship.
            newShip.RecordLaunch();

            // 8) Stamp persistent hull markers on the lifted blocks.
            int markersStamped = HullMarkerStamper.StampLiftedHull(fresh, localAABB);

            // 9) Scan the lifted hull for fixtures and resolve the bow
            //    direction by precedence (wheel > sails > corner).
            (int? yawFacing,
             int? sailFacing,
             int? oarFacing) fixtures = AwakenItemsOutcome.ScanRepresentativeFixtureFronts(
                fresh, localAABB);
            // The oar facing is not passed here. Only the wheel, the sail and the zone's corner
            // bow decide the direction.
            BowDirection resolvedBow = ShipFrontResolver.Resolve(
                fixtures.yawFacing,
                fixtures.sailFacing,
                zone.BowFacing);
            EntityBehaviorShipController.SetForwardBow(newShip, resolvedBow);

            // 10) Awaken placed dormant fixtures.
            int activatedCount = AwakenItemsOutcome.AwakenPlacedDormants(sapi, fresh, localAABB);

            // 11) Stamp the lifted block count onto the ship's watched attributes.
            ITreeAttribute watchedAttrs = newShip.WatchedAttributes;
            // This records the count of blocks actually copied by the lift, not the zone's nominal
            // volume.
            watchedAttrs.SetInt("sanctifiedBlockCount", liftResult.BlocksCopied);

            // 12) Build the player-facing message.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("The Sanctification holds! Your ship sails.");
            sb.AppendLine(
                $"  Launched ship #{newShip.EntityId} from zone #{zone.Id} " +
                $"(centroid {zone.CentroidX}, {zone.CentroidY}, {zone.CentroidZ})."
            );
            sb.AppendLine(
                $"  Spawn pos: ({spawnPos.X:F1}, {spawnPos.Y:F1}, {spawnPos.Z:F1}) " +
                $"sub-dim id: {freshSubDimId}."
            );
            sb.AppendLine(
                $"  Lifted: {liftResult.BlocksCopied} blocks, " +
                $"{liftResult.BlockEntitiesCopied} block-entities. " +
                $"Hull markers stamped: {markersStamped}. " +
                $"Fixtures awakened: {activatedCount}."
            );
            // This text counts oars as a fixture source, but the bow passed to Resolve never uses
            // the oar facing. The reason shown can differ from what actually set the bow.
            string bowReason =
                fixtures.yawFacing != null || fixtures.sailFacing != null || fixtures.oarFacing != null
                    ? "a placed fixture (wheel > sails > oars)"
                    : zone.BowFacing != default(BowDirection)
                        ? "the corner totems"
                        : "default (no fixture, no corner bow)";
            sb.AppendLine(
                $"  Front (bow) faces {resolvedBow} — set by {bowReason}."
            );

            string message = sb.ToString();
            ((ICoreAPI)sapi).Logger.Notification(
                $"[RenteVo] Sanctification launch: zone={zone.Id} " +
                $"ship={newShip.EntityId} player={triggeringPlayer?.PlayerName ?? "?"} " +
                $"blocks={liftResult.BlocksCopied}"
            );

            // Errors are returned as text rather than thrown, so the caller always has a single
            // line to send to the player.
            return message;
        }
    }
}
