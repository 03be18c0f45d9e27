using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using RenteVo.Commands;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// In-game verification of beehive swarming on a ship.
    ///
    /// For every BlockEntityBeehive inside the ship's hull bounds, the
    /// command resets the scan gates (`cooldownUntilTotalHours` and
    /// `scanIteration`), invokes the private OnScanForEmptySkep four times
    /// back-to-back and prints a pre/post snapshot of the hive state
    /// followed by a one-line verdict:
    ///   * POPULATE FIRED   -- cooldown was pushed far into the future;
    ///   * NEW TARGET SET   -- skepToPop went from null to a position;
    ///   * SCAN FOUND NOTHING -- no flowers, hives or empty skeps counted.
    ///
    /// Usage:
    /// 1.  /ra ship list                            -> get a ship id.
    /// 2.  /ra ship beehive-force-scan &lt;id&gt;         -> fires the scan 4x per hive.
    /// 3.  If a new target was set, advance the reported number of game
    ///     hours via /time add, then re-run the command.
    /// </summary>
    public static class ShipBeehiveForceScanCommand
    {
        // Gate bypass
        private static readonly FieldInfo F_Cooldown = AccessTools.Field(typeof(BlockEntityBeehive), "cooldownUntilTotalHours");

        /// <summary>
        /// Set to 0 before every scan burst; together with the cooldown reset this makes each
        /// invocation a fresh attempt regardless of where the hive's own scan cycle stood.
        /// </summary>
        private static readonly FieldInfo F_ScanIteration = AccessTools.Field(typeof(BlockEntityBeehive), "scanIteration");

        // Counters
        private static readonly FieldInfo F_QFlowers = AccessTools.Field(typeof(BlockEntityBeehive), "quantityNearbyFlowers");
        /// <summary>
        /// Counters below are read-only diagnostics; any of them may fail to bind without blocking
        /// the command, and Snapshot then reports -1, NaN or null for that field.
        /// </summary>
        private static readonly FieldInfo F_QHives = AccessTools.Field(typeof(BlockEntityBeehive), "quantityNearbyHives");
        private static readonly FieldInfo F_PopSize = AccessTools.Field(typeof(BlockEntityBeehive), "hivePopSize");
        private static readonly FieldInfo F_EmptySkeps = AccessTools.Field(typeof(BlockEntityBeehive), "emptySkeps");
        /// <summary>
        /// Read back as BlockPos; null before and a position after is what the NEW TARGET SET
        /// verdict keys on.
        /// </summary>
        private static readonly FieldInfo F_SkepToPop = AccessTools.Field(typeof(BlockEntityBeehive), "skepToPop");

        // Activity telemetry for the trace dump
        private static readonly FieldInfo F_Activity = AccessTools.Field(typeof(BlockEntityBeehive), "activityLevel");

        // Scan method -- private.
        private static readonly MethodInfo M_OnScanForEmptySkep = AccessTools.Method(typeof(BlockEntityBeehive), "OnScanForEmptySkep");

        /// <summary>
        /// Captures the hive state between scan fires so the summary line
        /// can tell whether the scan selected a target or populated.
        ///
        /// <c>popSize</c> is typed <c>object</c> because
        /// <c>FieldInfo.GetValue</c> returns a boxed value; null means the
        /// field could not be bound.
        /// </summary>
        private struct HiveSnapshot
        {
            /// <summary>
            /// NaN when the activity field did not bind, so the printed value reads "NaN" instead
            /// of a misleading zero.
            /// </summary>
            public float activity;
            public int qF, qH, emptySkepsCount;
            /// <summary>
            /// Kept boxed so the printed value needs no knowledge of the field's declared type.
            /// </summary>
            public object popSize;           // boxed value or null
            public BlockPos skepToPop;
            public double cooldown;
        }

        /// <summary>
        /// Entry point for /ra ship beehive-force-scan.  Looks up a ship by id
        /// and force-scans every beehive inside its hull bounds, capturing
        /// pre/post state to the chat and the server-log dump.
        /// </summary>
        public static TextCommandResult HandleForceScan(TextCommandCallingArgs args)
        {
            IServerPlayer player = args.Caller.Player as IServerPlayer;
            if (player == null)
            {
                return TestOutput.Error("This command must be run by an in-game player.");
            }

            ICoreServerAPI sapi = player.Entity?.Api as ICoreServerAPI;
            if (sapi == null)
            {
                return TestOutput.Error("Could not resolve server API.");
            }

            // The id arrives as a raw token and is resolved by ShipIdResolver, so anything it
            // accepts works here, not only a bare numeric id.
            if (args.ArgCount < 1 || !(args[0] is string idToken))
            {
                return TestOutput.Error("Usage: /ra ship beehive-force-scan <shipid>. " +
                    "Use /ra ship list to find ship ids.");
            }

            if (!ShipIdResolver.TryResolve(idToken, out long shipId, out string resolveMsg))
            {
                return TestOutput.Error(resolveMsg);
            }

            Entity ent = sapi.World.GetEntityById(shipId);
            if (!(ent is EntityChunkyShip ship))
            {
                return TestOutput.Error(
                    $"Entity #{shipId} is not an EntityChunkyShip or not loaded. " +
                    "Use /ra ship list to find ship ids.");
            }

            IMiniDimension dim = ship.Dimension;
            if (dim == null)
            {
                return TestOutput.Error(
                    $"Ship #{shipId} has no associated mini-dimension.");
            }

            // The reflection bindings are required for the scan; if the game
            // renamed them, say so up-front.
            if (M_OnScanForEmptySkep == null ||
                F_Cooldown == null ||
                F_ScanIteration == null)
            {
                // Only the scan method and the two gate fields are required; a missing counter
                // field only degrades the snapshot, so it is not checked here.
                return TestOutput.Error(
                    "Beehive reflection failed at type-init (VS rename?). " +
                    "Force-scan unavailable; check session log for the " +
                    "field names in the current VS version.");
            }

            var sb = new StringBuilder();
            double totalHours = sapi.World.Calendar.TotalHours;
            sb.AppendLine($"Force-scan for ship #{shipId}:");
            sb.AppendLine($"  Calendar.TotalHours = {totalHours:F4}");

            // Hull bounds come from the ship behavior.
            var physics = ship.GetBehavior<EntityBehaviorShipPhysics>();
            var hull = physics?.HullBounds;
            // Without the physics behavior or its hull bounds, a fixed 32 x 16 x 32 box from the
            // local origin is scanned instead; hives outside it are not reached.
            int minX = hull?.MinX ?? 0,
                minY = hull?.MinY ?? 0,
                minZ = hull?.MinZ ?? 0;
            int maxX = hull?.MaxX ?? 32,
                maxY = hull?.MaxY ?? 16,
                maxZ = hull?.MaxZ ?? 32;

            int beesFound = 0;
            var pos = new BlockPos(0, 0, 0, 0);
            var seen = new HashSet<long>();
            // Upper bounds are exclusive, so a hull with MaxX = 32 covers local x 0..31.
            for (int x = minX; x < maxX; x++)
            {
                for (int y = minY; y < maxY; y++)
                {
                    for (int z = minZ; z < maxZ; z++)
                    {
                        pos.Set(x, y, z);
                        // Local coordinates become mini-dimension offset coordinates before
                        // lookup; dimension 1 is set after the adjustment so the lookup reads the
                        // sub-dimension's blocks.
                        dim.AdjustPosForSubDimension(pos);
                        pos.SetDimension(1);
                        var be = dim.GetBlockEntity(pos) as BlockEntityBeehive;
                        if (be == null) continue;

                        // Spatial-hash key on the block entity's own position, so a hive is
                        // scanned at most once even if several loop cells resolve to it. Distinct
                        // positions can in principle collide and then a second hive would be
                        // skipped.
                        long key = (long)be.Pos.X * 73856093 ^
                                   (long)be.Pos.Y * 19349663 ^
                                   (long)be.Pos.Z * 83492791;
                        if (!seen.Add(key)) continue;

                        beesFound++;
                        // totalHours is sampled once before the loop, so every hive's cooldown
                        // delta is measured against the same instant.
                        ForceScanOneHive(sb, be, sapi, totalHours);
                    }
                }
            }

            if (beesFound == 0)
            {
                sb.AppendLine("  (No BlockEntityBeehive found on this ship.)");
            }
            else
            {
                sb.AppendLine();
                sb.AppendLine($"-- Summary: {beesFound} beehive(s) force-scanned. --");
            }

            string dumpText = sb.ToString().TrimEnd();
            CommandLogHelper.DumpToServerLog(sapi, "ship/beehive-force-scan", dumpText);
            return TestOutput.Success(dumpText);
        }

        /// <summary>
        /// Force-scan one BlockEntityBeehive: snapshot, reset the scan gates,
        /// invoke OnScanForEmptySkep four times, snapshot again and append a
        /// verdict line.
        /// </summary>
        private static void ForceScanOneHive(StringBuilder sb, BlockEntityBeehive hive, ICoreServerAPI sapi, double totalHours)
        {
            var injectPos = hive.Pos;
            // Inverts the sub-dimension layout for display only: each sub-dimension occupies a
            // 16384-block cell starting at 8192, with the low 12 bits of the id choosing the X
            // cell and the rest the Z cell. Example: subDimId 4097 gives localSubId 1 and sgc 1,
            // so X offset is 8192 + 16384 = 24576 and Z offset is 24576.
            int subDimId = Dimensions.SubDimensionIdForPos(injectPos.X, injectPos.Z);
            int localSubId = subDimId % 4096;
            int sgc = subDimId / 4096;
            int localX = injectPos.X - (8192 + localSubId * 16384);
            // Y is offset by a fixed 8192, independent of the sub-dimension id.
            int localY = injectPos.Y - 8192;
            int localZ = injectPos.Z - (8192 + sgc * 16384);
            sb.AppendLine();
            sb.AppendLine($"BE @ offset ({injectPos.X}, {injectPos.Y}, {injectPos.Z}) local ({localX}, {localY}, {localZ})");

            // Snapshot the pre-state so the dump shows before/after.
            var pre = Snapshot(hive);
            sb.AppendLine(
                $"  pre:  activityLevel={pre.activity:F2}  qF={pre.qF}  qH={pre.qH}  " +
                $"emptySkeps={pre.emptySkepsCount}  hivePopSize={pre.popSize}  " +
                $"skepToPop={DescribeSkep(pre.skepToPop)}  " +
                $"cooldown=({pre.cooldown - totalHours:+0.00;-0.00}h)");

            // Reset the scan gates so the scan is a fresh attempt.
            try
            {
                // The literals must match the field types exactly (double and int);
                // FieldInfo.SetValue does not convert, so 0 for the cooldown would throw
                // ArgumentException.
                F_Cooldown.SetValue(hive, 0.0);
                F_ScanIteration.SetValue(hive, 0);
            }
            catch (Exception ex)
            {
                sb.AppendLine($"  ERROR: failed to reset gates: {ex.Message}");
                // On a failed reset the scan is not attempted and no post-state is printed for
                // this hive; the outer loop still continues with the next hive.
                return;
            }

            try
            {
                // Four back-to-back calls; a single call may only advance the scan one step, so
                // one call alone may not reach target selection or populate.
                for (int i = 0; i < 4; i++)
                {
                    // The single float argument is the tick delta; 0 is passed because the call is
                    // not tied to real elapsed time.
                    M_OnScanForEmptySkep.Invoke(hive, new object[] { 0f });
                }
            }
            catch (TargetInvocationException tie)
            {
                sb.AppendLine($"  ERROR: scan invocation threw: {tie.InnerException?.GetType().Name}: {tie.InnerException?.Message}");
                return;
            }
            catch (Exception ex)
            {
                sb.AppendLine($"  ERROR: scan invocation failed: {ex.GetType().Name}: {ex.Message}");
                return;
            }

            var post = Snapshot(hive);
            sb.AppendLine(
                $"  post: activityLevel={post.activity:F2}  qF={post.qF}  qH={post.qH}  " +
                $"emptySkeps={post.emptySkepsCount}  hivePopSize={post.popSize}  " +
                $"skepToPop={DescribeSkep(post.skepToPop)}  " +
                $"cooldown=({post.cooldown - totalHours:+0.00;-0.00}h)");

            // A cooldown pushed far past now means the populate branch ran;
            // skepToPop going from null to a position means a target was chosen.
            bool populateFired = post.cooldown > totalHours + 40.0;
            // Only a null-to-set transition counts; a target that already existed before the scan
            // is not reported as new.
            bool newTarget = post.skepToPop != null && pre.skepToPop == null;

            // Verdicts are exclusive and checked in order: populate wins over new target, and
            // either suppresses the nothing-found line.
            if (populateFired)
            {
                sb.AppendLine("  -> POPULATE FIRED (cooldown set to now+~48h). Check the world for a newly-converted populated skep.");
                return;
            }

            if (newTarget)
            {
                sb.AppendLine(
                    $"  -> NEW TARGET SET (skepToPop={DescribeSkep(post.skepToPop)}). " +
                    $"Advance ~{TryGetPopHiveAfter(hive)} game-hours via /time add, " +
                    "then re-run force-scan to fire the populate.");
                return;
            }

            // With no verdict matched and some counter non-zero, no verdict line is printed; -1
            // from an unbound counter also prevents this branch.
            if (post.qF == 0 && post.qH == 0 && post.emptySkepsCount == 0)
            {
                sb.AppendLine(
                    "  -> SCAN FOUND NOTHING. Check that flowers / hives / empty " +
                    "skeps are within (Pos +/- 8 horizontal, Pos -7..+4 vertical).");
            }
        }

        private static HiveSnapshot Snapshot(BlockEntityBeehive hive)
        {
            return new HiveSnapshot
            {
                activity = F_Activity != null ? (float)F_Activity.GetValue(hive) : float.NaN,
                // If a counter field does not resolve, report -1.
                qF = F_QFlowers != null ? (int)F_QFlowers.GetValue(hive) : -1,
                qH = F_QHives != null ? (int)F_QHives.GetValue(hive) : -1,
                popSize = F_PopSize != null ? F_PopSize.GetValue(hive) : null,
                emptySkepsCount = F_EmptySkeps != null ? ((F_EmptySkeps.GetValue(hive) as System.Collections.ICollection)?.Count ?? -1) : -1,
                skepToPop = F_SkepToPop != null ? F_SkepToPop.GetValue(hive) as BlockPos : null,
                cooldown = F_Cooldown != null ? (double)F_Cooldown.GetValue(hive) : double.NaN
            };
        }

        /// <summary>
        /// Reads the hive's popHiveAfterHours for the "advance time" hint;
        /// falls back to the default range if the field is unavailable.
        /// </summary>
        private static string TryGetPopHiveAfter(BlockEntityBeehive hive)
        {
            // Looked up per call rather than cached; it only feeds the hint text, so a missing
            // field falls back to the fixed range string.
            FieldInfo field = AccessTools.Field(typeof(BlockEntityBeehive), "popHiveAfterHours");
            if (field == null)
            {
                return "192-216";
            }

            try
            {
                float hours = (float)field.GetValue(hive);
                return hours.ToString("F0");
            }
            catch
            {
                return "192-216";
            }
        }

        private static string DescribeSkep(BlockPos p)
        {
            if (p == null)
            {
                return "null";
            }

            return $"({p.X}, {p.Y}, {p.Z})";
        }
    }

    public static class ShipBreakDeckCommand
    {
        public static TextCommandResult HandleBreakDeck(TextCommandCallingArgs args)
        {
            IServerPlayer player = args.Caller.Player as IServerPlayer;
            if (player == null)
            {
                return TestOutput.Error("This command must be run by an in-game player.");
            }

            ICoreServerAPI sapi = player.Entity?.Api as ICoreServerAPI;
            if (sapi == null)
            {
                return TestOutput.Error("Could not resolve server API.");
            }

            // Coordinates must already be parsed as int by the command's argument parsers; any
            // other type is treated as a usage error.
            if (args.ArgCount < 4
                || !(args[0] is string idToken)
                || !(args[1] is int localX)
                || !(args[2] is int localY)
                || !(args[3] is int localZ))
            {
                return TestOutput.Error(
                    "Usage: /ra ship break-deck <shipid> <localx> <localy> <localz>. " +
                    "Example: /ra ship break-deck 12345 0 0 0 (breaks the keel block at the rotation pivot). " +
                    "Use /ra ship list to find ship ids.");
            }

            // Resolve the token into a numeric id before the GetEntityById.
            if (!ShipIdResolver.TryResolve(idToken, out long shipId, out string resolveMsg))
            {
                return TestOutput.Error(resolveMsg);
            }

            Entity ent = sapi.World.GetEntityById(shipId);
            if (ent == null)
            {
                return TestOutput.Error(
                    $"No entity found with id {shipId}. " +
                    "Use /ra ship list to see currently-loaded ships.");
            }

            if (!(ent is EntityChunkyShip ship))
            {
                return TestOutput.Error(
                    $"Entity #{shipId} is not an EntityChunkyShip " +
                    $"(actual type: {ent.GetType().Name}). " +
                    "/ra ship break-deck is shipwright-only.");
            }

            IMiniDimension dim = ship.Dimension;
            if (dim == null)
            {
                return TestOutput.Error(
                    $"Ship #{shipId} has no associated mini-dimension. " +
                    "Run /ra ship verify-persistence <id> to check Shard A's load-time binding.");
            }

            // Translate local coords to mini-dim offset coords via the
            // mini-dimension's AdjustPosForSubDimension helper.
            var world = new BlockPos(0);
            world.X = localX;
            world.Y = localY;
            world.Z = localZ;
            // Dimension 0 before the adjustment and dimension 1 after it, as in the beehive scan, so
            // the read and the break reach the sub-dimension's cell.
            world.SetDimension(0);
            dim.AdjustPosForSubDimension(world);
            world.SetDimension(1);

            // Only break non-air blocks.
            Block oldBlock = dim.GetBlockOrNull(world.X, world.InternalY, world.Z, 1);
            // Block id 0 is air; breaking it would report success for a no-op.
            if (oldBlock == null || oldBlock.BlockId == 0)
            {
                return TestOutput.Error(
                    $"Cannot break: cell at local ({localX}, {localY}, {localZ}) " +
                    "is already empty. /ra ship break-deck is a no-op on air. " +
                    "Use /ra ship place-test to seed a block first if testing the place + break round-trip.");
            }

            // Block entity and its behaviors are captured before SetBlock, since the break removes
            // them.
            BlockEntity oldBe = dim.GetBlockEntity(world);
            string oldCode = oldBlock.Code?.ToString() ?? "<null code>";
            string oldBeType = oldBe == null ? "<none>" : oldBe.GetType().Name;

            // Hull-marker check, pre-break.
            bool wasHullMarked = false;
            if (oldBe != null)
            {
                foreach (var b in oldBe.Behaviors ?? new List<BlockEntityBehavior>())
                {
                    // Matched by type name so no compile-time reference to that behavior type is
                    // needed.
                    if (b.GetType().Name == "BEBehaviorHullMarker")
                    {
                        wasHullMarked = true;
                        break;
                    }
                }
            }

            // Break directly through the mini-dimension's block accessor;
            // no player-permission gates apply on this path.
            dim.SetBlock(0, world);

            var physics = ship.GetBehavior<EntityBehaviorShipPhysics>();
            if (physics != null)
            {
                // Mark the hull bounds stale so the physics behavior
                // recomputes them.
                try
                {
                    // Clearing this private flag asks the physics behavior to recompute hull
                    // bounds on its next tick; if the field is renamed the refresh silently does
                    // not happen and the report still says scheduled.
                    var physicsType = physics.GetType();
                    var initField = physicsType.GetField(
                        "_hullBoundsInitialized",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    initField?.SetValue(physics, false);
                }
                catch
                {
                    // Best-effort refresh; ignore failures.
                }
            }

            // Fire BlockBrokenOnShip if the ship exposes it.
            var localCoord = new BlockPos(localX, localY, localZ, 0);
            string eventResult = TryFireBlockBrokenOnShip(ship, localCoord);

            int subDimId = ship.WatchedAttributes.GetInt("dim", -1);

            var sb = new StringBuilder();
            sb.AppendLine($"Shipwright: broke block on ship #{ship.EntityId} (sub-dim {subDimId}).");
            sb.AppendLine($"  Local coords: ({localX}, {localY}, {localZ})");
            sb.AppendLine($"  Offset coords (post-AdjustPosForSubDimension): " +
                $"({world.X}, {world.Y}, {world.Z}) dim={world.dimension} InternalY={world.InternalY}");
            sb.AppendLine($"  Pre-break block: {oldCode}");
            sb.AppendLine($"  Pre-break BE: {oldBeType}");
            sb.AppendLine($"  Was hull-marked: {(wasHullMarked ? "YES (would be refused for a player while underway)" : "no (player addition or pre-Shard-C launch)")}");
            sb.AppendLine($"  M2 hull-bounds refresh: {(physics != null ? "scheduled (next tick)" : "M2 behavior not attached -- skipped")}");
            sb.AppendLine($"  BlockBrokenOnShip event: {eventResult}");
            sb.Append(
                "  Hint: run /ra ship test-connectivity " + ship.EntityId +
                " to inspect the post-break connectivity graph. " +
                "Orphans (if any) will be reported but NOT shed -- " +
                "that's read-only diagnostic.");

            string dumpText = sb.ToString();
            CommandLogHelper.DumpToServerLog(sapi, "ship/break-deck", dumpText);
            return TestOutput.Success(dumpText);
        }

        /// <summary>
        /// Raises the ship's BlockBrokenOnShip hook if present, first as a
        /// public method, then as an event/delegate field; otherwise reports
        /// that it is not available.
        /// </summary>
        private static string TryFireBlockBrokenOnShip(EntityChunkyShip ship, BlockPos localCoord)
        {
            try
            {
                // The method lookup is tried first; only when no public method with a single
                // BlockPos parameter exists does the field lookup run.
                var method = ship.GetType().GetMethod(
                    "BlockBrokenOnShip",
                    BindingFlags.Public | BindingFlags.Instance,
                    null,
                    new[] { typeof(BlockPos) },
                    null);
                if (method != null)
                {
                    method.Invoke(ship, new object[] { localCoord });
                    return "raised via method";
                }
            }
            catch (Exception ex)
            {
                return "method invocation failed: " + ex.Message;
            }

            try
            {
                var evtField = ship.GetType().GetField(
                    "BlockBrokenOnShip",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (evtField != null)
                {
                    var del = evtField.GetValue(ship) as Delegate;
                    if (del != null)
                    {
                        // DynamicInvoke runs every subscriber in the invocation list; the first
                        // one to throw aborts the rest and is reported as a failure.
                        del.DynamicInvoke(new object[] { localCoord });
                        return "raised via event";
                    }
                    return "no subscribers (event delegate is null)";
                }
            }
            catch (Exception ex)
            {
                return "event invocation failed: " + ex.Message;
            }

            return "not available (M5.5 integration hasn't landed the BlockBrokenOnShip event yet)";
        }
    }
}
