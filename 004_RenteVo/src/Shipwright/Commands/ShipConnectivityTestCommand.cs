/*
 * Runs a read-only connectivity diagnostic on one loaded ship and returns the report as command
 * output. The handler checks the caller, the ship id, the ship entity and its mini-dimension, then
 * picks search bounds. It reaches two helper types only through reflection: the result of the
 * surface builder's Build(dim, bounds) is passed into the checker's FindOrphans(envelope, dim), so
 * Build must succeed before the orphan walk can run. A single StringBuilder collects every line,
 * and each exit after the header is built writes that text to the server log before returning it
 * as success or error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using RenteVo.Commands;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// <c>/ra ship test-connectivity &lt;shipid&gt;</c>.
    ///
    /// <para>For a given loaded ship, reports the hull's surface envelope and
    /// which solid voxels are orphaned, i.e. no longer 6-connected to a
    /// hull-marker.</para>
    ///
    /// <para>Resolves the ship's metadata + mini-dimension, then looks up
    /// <c>HullSurfaceIntegrator.Build</c> and <c>HullConnectivityChecker.FindOrphans</c>
    /// by reflection, invokes them, and formats the orphan list compactly.</para>
    ///
    /// <para>Read-only. Does NOT trigger any break-shed event.</para>
    /// </summary>
    public static class ShipConnectivityTestCommand
    {
        /// <summary>
        /// Returns an error at the first failed precondition, in this order: non-player caller, no
        /// server API, missing token, unresolvable id, no entity, wrong entity type, no
        /// mini-dimension. No report text is built until all of them pass.
        /// </summary>
        public static TextCommandResult HandleTestConnectivity(TextCommandCallingArgs args)
        {
            var player = args.Caller.Player as IServerPlayer;
            if (player == null)
            {
                return TestOutput.Error("This command must be run by an in-game player.");
            }
            var sapi = player.Entity?.Api as ICoreServerAPI;
            if (sapi == null)
            {
                return TestOutput.Error("Could not resolve server API.");
            }
            // The pattern match both tests the type and binds the token, so a non-string first
            // argument gets the same usage message as a missing one.
            if (args.ArgCount < 1 || !(args[0] is string shipIdToken))
            {
                return TestOutput.Error(
                    "Usage: /ra ship test-connectivity <shipid>. " +
                    "Use /ra ship list to find loaded ship ids.");
            }

            long shipId;
            string shipError;
            if (!ShipIdResolver.TryResolve(shipIdToken, out shipId, out shipError))
            {
                return TestOutput.Error(shipError);
            }

            Vintagestory.API.Common.Entities.Entity entity = sapi.World.GetEntityById(shipId);
            if (entity == null)
            {
                return TestOutput.Error(
                    $"No entity found with id {shipId}. " +
                    "Use /ra ship list to see currently-loaded ships.");
            }

            EntityChunkyShip ship = entity as EntityChunkyShip;
            if (ship == null)
            {
                return TestOutput.Error(
                    $"Entity #{shipId} is not an EntityChunkyShip " +
                    $"(actual type: {entity.GetType().Name}). " +
                    "/ra ship test-connectivity is shipwright-only.");
            }

            // Every later step reads voxels from the mini-dimension, so a ship without one stops
            // here.
            IMiniDimension dim = ship.Dimension;
            if (dim == null)
            {
                return TestOutput.Error(
                    $"Ship #{shipId} has no associated mini-dimension. " +
                    "Run /ra ship verify-persistence <id> first.");
            }

            // Search bounds: ship's HullBounds when available (cuboidi of the
            // hull voxels in mini-dim local-array space). Otherwise fall back to
            // a fixed window around the origin.
            EntityBehaviorShipPhysics physics = ship.GetBehavior<EntityBehaviorShipPhysics>();
            // HullBounds is used as-is when the physics behavior exists and has a value; the flag
            // records which source was used so the report can name it.
            Cuboidi bounds;
            bool usedHullBounds;
            if (physics != null && physics.HullBounds != null)
            {
                bounds = physics.HullBounds;
                usedHullBounds = true;
            }
            else
            {
                // The fallback window runs from -32 to 33 on x and z and from -16 to 17 on y, in
                // mini-dim local coordinates.
                bounds = new Cuboidi(-32, -16, -32, 33, 17, 33);
                usedHullBounds = false;
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(
                $"Shipwright connectivity diagnostic for ship #{ship.EntityId}:");

            // The default of -1 means a sub-dim of -1 in the report signals that the "dim" watched
            // attribute is absent.
            int subDim = ship.WatchedAttributes.GetInt("dim", -1);
            sb.AppendLine(
                $"  Position: ({ship.Pos.X:F2}, {ship.Pos.Y:F2}, {ship.Pos.Z:F2}) " +
                $"yaw={(ship.Pos.Yaw * GameMath.RAD2DEG):F1}deg sub-dim={subDim}");
            sb.AppendLine(
                $"  Search bounds: ({bounds.X1},{bounds.Y1},{bounds.Z1}) -> " +
                $"({bounds.X2},{bounds.Y2},{bounds.Z2}) " +
                $"[{(usedHullBounds ? "from M2 HullBounds" : "fallback fixed window")}]");
            // Casting to long before multiplying keeps large boxes from overflowing int; for
            // example, 2048 x 1024 x 2048 cells is 2^32, which is beyond int range.
            sb.AppendLine(
                $"  Bounded volume: {((long)bounds.SizeX*(long)bounds.SizeY*bounds.SizeZ):N0} cells");

            // ----- Surface envelope -----
            Type integratorType = ShipReflectionHelpers.ResolveType(
                  "RenteVo.Shipwright.Util.HullSurfaceIntegrator")
                ?? ShipReflectionHelpers.ResolveType(
                  "Vintagestory.Mods.Shipwright.Util.HullSurfaceIntegrator");

            // The type is looked up under two namespaces and the first non-null result wins. If
            // neither resolves, the partial report is returned as a success rather than an error.
            if (integratorType == null)
            {
                sb.AppendLine(
                    "  Shard A: HullSurfaceIntegrator NOT FOUND. " +
                    "Connectivity walk requires Shard A's surface envelope. " +
                    "Once Shard A lands (Util/HullSurfaceIntegrator.cs), this " +
                    "command will produce a full report.");
                sb.Append(
                    "  Hint: check /ra ship verify-chisel-integrity for a " +
                    "Shard-A-independent walk of the same hull.");
                // Each early exit takes one snapshot of the builder, so the server log and the
                // command result carry identical text.
                string outputA = sb.ToString();
                CommandLogHelper.DumpToServerLog(
                    sapi, "ship/test-connectivity", outputA);
                return TestOutput.Success(outputA);
            }

            object surfaceEnvelope;
            try
            {
                // Build gets the dimension and bounds in that order as an object array. Only
                // InvalidOperationException is caught here, so any other exception type propagates
                // out of the handler.
                surfaceEnvelope = ShipReflectionHelpers.InvokeStatic(
                    integratorType, "Build", new object[] { dim, bounds });
            }
            catch (InvalidOperationException ex)
            {
                sb.AppendLine(
                    $"  Shard A: HullSurfaceIntegrator.Build threw: {ex.Message}");
                string outputA = sb.ToString();
                CommandLogHelper.DumpToServerLog(
                    sapi, "ship/test-connectivity", outputA);
                return TestOutput.Error(outputA);
            }

            // A null envelope ends the run before the orphan walk, because FindOrphans takes the
            // envelope as its input.
            if (surfaceEnvelope == null)
            {
                sb.AppendLine(
                    "  Shard A: HullSurfaceIntegrator.Build returned null. " +
                    "Empty hull, or Shard A's signature differs from spec (expected " +
                    "`Build(IMiniDimension, Cuboidi)`).");
                string outputA = sb.ToString();
                CommandLogHelper.DumpToServerLog(
                    sapi, "ship/test-connectivity", outputA);
                return TestOutput.Success(outputA);
            }

            // The six face collections are read by name through reflection; FormatCount renders
            // any negative count as "?".
            int faceMinusXCount = ShipReflectionHelpers.ReadCollectionCount(surfaceEnvelope, "FaceMinusX");
            int facePlusXCount = ShipReflectionHelpers.ReadCollectionCount(surfaceEnvelope, "FacePlusX");
            int faceMinusYCount = ShipReflectionHelpers.ReadCollectionCount(surfaceEnvelope, "FaceMinusY");
            int facePlusYCount = ShipReflectionHelpers.ReadCollectionCount(surfaceEnvelope, "FacePlusY");
            int faceMinusZCount = ShipReflectionHelpers.ReadCollectionCount(surfaceEnvelope, "FaceMinusZ");
            int facePlusZCount = ShipReflectionHelpers.ReadCollectionCount(surfaceEnvelope, "FacePlusZ");
            object svcObj = ShipReflectionHelpers.ReadProperty(surfaceEnvelope, "SolidVoxelCount");
            object cbeObj = ShipReflectionHelpers.ReadProperty(surfaceEnvelope, "ChiselBeCount");
            // The value is unboxed only when it came back as a boxed int; anything else becomes
            // -1, which the report prints as "?".
            int solidVoxels = svcObj is int ? (int)svcObj : -1;
            int chiselBeCount = cbeObj is int ? (int)cbeObj : -1;

            sb.AppendLine(
                $"  Surface envelope: -X={FormatCount(faceMinusXCount)} +X={FormatCount(facePlusXCount)} " +
                $"-Y={FormatCount(faceMinusYCount)} +Y={FormatCount(facePlusYCount)} " +
                $"-Z={FormatCount(faceMinusZCount)} +Z={FormatCount(facePlusZCount)}");
            sb.AppendLine(
                $"  Solid voxel count: {(solidVoxels >= 0 ? solidVoxels.ToString("N0") : "?")}; " +
                $"chisel BEs: {(chiselBeCount >= 0 ? chiselBeCount.ToString("N0") : "?")}");

            // ----- Orphan walk -----
            Type checkerType = ShipReflectionHelpers.ResolveType(
                  "RenteVo.Shipwright.Util.HullConnectivityChecker")
                ?? ShipReflectionHelpers.ResolveType(
                  "Vintagestory.Mods.Shipwright.Util.HullConnectivityChecker");

            // Without the checker, the surface-envelope lines already appended are still returned
            // as a success.
            if (checkerType == null)
            {
                sb.Append(
                    "  Shard C: HullConnectivityChecker NOT FOUND (gated on " +
                    "M5.4 ship persistence; M5.5 Shard C blocked until then). " +
                    "Surface envelope reported above; orphan walk is skipped. " +
                    "Once Shard C lands, re-run this command for the full diagnostic.");
                string output = sb.ToString();
                CommandLogHelper.DumpToServerLog(
                    sapi, "ship/test-connectivity", output);
                return TestOutput.Success(output);
            }

            object orphanListObj;
            try
            {
                // FindOrphans takes the envelope built above plus the dimension, in that order.
                orphanListObj = ShipReflectionHelpers.InvokeStatic(
                    checkerType, "FindOrphans", new object[] { surfaceEnvelope, dim });
            }
            catch (InvalidOperationException ex)
            {
                sb.AppendLine(
                    $"  Shard C: HullConnectivityChecker.FindOrphans threw: {ex.Message}");
                string output = sb.ToString();
                CommandLogHelper.DumpToServerLog(
                    sapi, "ship/test-connectivity", output);
                return TestOutput.Error(output);
            }

            // Any IEnumerable is accepted, not only a typed list; a result that cannot be
            // enumerated is reported as an error.
            IEnumerable orphanList = orphanListObj as IEnumerable;
            if (orphanList == null)
            {
                sb.Append(
                    "  Shard C: FindOrphans returned an unexpected non-collection. " +
                    "Spec calls for IReadOnlyList<Vec3i>; check Shard C's signature.");
                string output = sb.ToString();
                CommandLogHelper.DumpToServerLog(
                    sapi, "ship/test-connectivity", output);
                return TestOutput.Error(output);
            }

            List<Vec3i> orphans = new List<Vec3i>();
            // Each item is normalized to Vec3i. Actual Vec3i instances are kept directly, and
            // other objects are kept only when they expose int X, Y and Z properties. Nulls and
            // items missing any of those are dropped, so the count below covers only convertible
            // items.
            foreach (object item in orphanList)
            {
                Vec3i v = item as Vec3i;
                if (v != null)
                {
                    orphans.Add(v);
                    continue;
                }
                if (item != null)
                {
                    int? x = ReadIntProperty(item, "X");
                    int? y = ReadIntProperty(item, "Y");
                    int? z = ReadIntProperty(item, "Z");
                    if (x.HasValue && y.HasValue && z.HasValue)
                    {
                        orphans.Add(new Vec3i(x.Value, y.Value, z.Value));
                    }
                }
            }

            sb.AppendLine($"  Orphan voxel count: {orphans.Count}");
            if (orphans.Count == 0)
            {
                sb.Append(
                    "  PASS: every solid voxel is 6-connected to a hull-marker. " +
                    "No orphans would be shed if a break event fired now.");
            }
            else
            {
                sb.AppendLine("  Orphan locations (mini-dim local-array coords):");
                // Up to 50 orphans are listed in full. Beyond that, only the first ten and the
                // last ten are printed, and the omitted count is Count - 20. For 120 orphans that
                // gives indices 0-9, then "100 entries omitted", then 110-119, each keeping its
                // original index.
                if (orphans.Count <= 50)
                {
                    for (int i = 0; i < orphans.Count; i++)
                    {
                        AppendOrphanLine(sb, i, orphans[i]);
                    }
                }
                else
                {
                    for (int i = 0; i < 10; i++)
                    {
                        AppendOrphanLine(sb, i, orphans[i]);
                    }
                    sb.AppendLine($"    ... ({orphans.Count - 20} entries omitted) ...");
                    for (int i = orphans.Count - 10; i < orphans.Count; i++)
                    {
                        AppendOrphanLine(sb, i, orphans[i]);
                    }
                }
                sb.Append(
                    "  Hint: this is a read-only diagnostic. Orphans will only " +
                    "be shed on actual block-break events (or via " +
                    "/ra ship break-deck which fires the BlockBrokenOnShip " +
                    "event when Shard C / integration is wired).");
            }

            // The full report is mirrored to the server log before returning, the same as every
            // earlier exit.
            string outputBody = sb.ToString();
            CommandLogHelper.DumpToServerLog(
                sapi, "ship/test-connectivity", outputBody);
            return TestOutput.Success(outputBody);
        }

        // ------------------------------------------------------------------ helpers

        private static string FormatCount(int n)
        {
            // Negative values mark counts that could not be read. Other values get group
            // separators from the current culture, so 12345 prints as 12,345 in an English
            // culture.
            return n < 0 ? "?" : n.ToString("N0");
        }

        private static void AppendOrphanLine(StringBuilder sb, int index, Vec3i v)
        {
            // The index is zero-padded to three digits (7 prints as 007, while 1234 prints in
            // full), and each coordinate is right-aligned in four characters.
            sb.AppendLine($"    [{index,3:D3}] ({v.X,4},{v.Y,4},{v.Z,4})");
        }

        private static int? ReadIntProperty(object instance, string propertyName)
        {
            object v = ShipReflectionHelpers.ReadProperty(instance, propertyName);
            // Returns null whenever the read value is not a boxed int, which lets the caller drop
            // that item.
            return v is int ? (int)v : null;
        }
    }
}
