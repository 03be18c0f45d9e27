using System;
using System.Reflection;
using HarmonyLib;
using RenteVo.Shipwright.Util;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Common;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches
{
    [HarmonyPatch(typeof(CachingCollisionTester), "GenerateCollisionBoxList", new Type[] {
        typeof(IBlockAccessor),
        typeof(double), typeof(double), typeof(double),
        typeof(float), typeof(float),
        typeof(int)
    })]
    public static class CollisionTesterShipAppend
    {
        /// <summary>
        /// Per-thread reusable BlockPos for the scratch scan. Each thread keeps
        /// one scratch BlockPos created with dimension 0; the postfix mutates
        /// X/Y/Z and calls SetDimension at scan time instead of allocating a
        /// new BlockPos per ship per tick. ThreadStatic because the collision
        /// pass can run on worker threads.
        /// </summary>
        [ThreadStatic]
        private static BlockPos? _scratchBlockPos;

        /// <summary>Count of collision boxes appended by the most recent Postfix call.</summary>
        [ThreadStatic]
        public static int LastAppendCount;

        /// <summary>Total invocation count (general, regardless of fix active) - cheap diagnostic.</summary>
        [ThreadStatic]
        public static long TotalInvocations;

        // Partition-diagnostic cumulative counters. These are NOT
        // [ThreadStatic]; reading them returns cumulative values across
        // the entire session. Goal: distinguish "postfix never invoked
        // for player entity" vs "invoked but appended=0 against the
        // player's entityBox". Updated by the Postfix on EVERY invocation
        // (plain increments) so the counter values do not depend on the
        // logging throttle.
        public static long Diag_PostfixForPlayer;
        public static long Diag_PostfixForNonPlayer;
        public static long Diag_PostfixForNoEntity;
        public static long Diag_PostfixEarlyBail;          // ships list empty/null
        public static long Diag_PostfixAppendForPlayerNonZero;
        public static long Diag_PostfixAppendForPlayerZero;
        public static long Diag_PostfixAppendForNonPlayerNonZero;
        public static long Diag_PostfixAppendForNonPlayerZero;
        public static long Diag_PostfixCumulativeAppendCount; // sum of LastAppendCount across all postfixes

        // Chisel diagnostic: cumulative counts of MicroBlock encounters in
        // the scan loop. Increments once per chisel block in the scan
        // regardless of whether BlockEntityMicroBlock was found.
        public static long Diag_ChiselEncounters;
        public static long Diag_ChiselBeFound;
        public static long Diag_ChiselBeNull;
        public static long Diag_ChiselFullCubeFallback;
        public static long Diag_ChiselSlabsCumulative;


        /// <summary>
        /// Per-thread example-log counter for the chisel diagnostic.
        /// ThreadStatic because GenerateCollisionBoxList can fire on a
        /// worker thread as well as the main tick thread; each does its
        /// own example logging.
        /// </summary>
        [ThreadStatic]
        private static int _chiselDiagFireCount;
        // Small per-thread example budget; the Diag_Chisel* counters keep
        // ticking per encounter, so "chisel fired but appended nothing"
        // stays provable from /ra ship carry-counters.
        private const int _chiselDiagLogCap = 30;

        /// <summary>
        /// Player probe log budget state. ThreadStatic per-thread.
        /// Separate from _chiselDiagFireCount.
        /// </summary>
        [ThreadStatic]
        private static LogBudget? _playerGeomBudget;
        private const int PlayerGeomLogBudget = 20;
        private const long PlayerGeomLogMinIntervalMs = 1000L;

        // These hold the first appended box of the current call in world coordinates, for the
        // player probe only.
        [ThreadStatic] private static double _firstBoxX1;
        [ThreadStatic] private static double _firstBoxY1;
        [ThreadStatic] private static double _firstBoxZ1;
        [ThreadStatic] private static double _firstBoxX2;
        [ThreadStatic] private static double _firstBoxY2;
        [ThreadStatic] private static double _firstBoxZ2;
        [ThreadStatic] private static bool _firstBoxCaptured;


        // Only the plain static counters are reset for everyone. _chiselDiagFireCount is
        // ThreadStatic, so this resets it only on the calling thread, and other threads keep their
        // spent budget.
        public static void ResetPartitionDiagnostics()
        {
            Diag_PostfixForPlayer = 0;
            Diag_PostfixForNonPlayer = 0;
            Diag_PostfixForNoEntity = 0;
            Diag_PostfixEarlyBail = 0;
            Diag_PostfixAppendForPlayerNonZero = 0;
            Diag_PostfixAppendForPlayerZero = 0;
            Diag_PostfixAppendForNonPlayerNonZero = 0;
            Diag_PostfixAppendForNonPlayerZero = 0;
            Diag_PostfixCumulativeAppendCount = 0;
            Diag_ChiselEncounters = 0;
            Diag_ChiselBeFound = 0;
            Diag_ChiselBeNull = 0;
            Diag_ChiselFullCubeFallback = 0;
            Diag_ChiselSlabsCumulative = 0;
            _chiselDiagFireCount = 0;
        }

        [HarmonyPostfix]
        public static void Postfix(CachingCollisionTester __instance,
            IBlockAccessor blockAccessor,
            double motionX, double motionY, double motionZ,
            float stepHeight, float yExtra, int dimension)
        {
            TotalInvocations++;
            // LastAppendCount is reset before the early bail, so a call with no ships reports 0
            // rather than the previous call's value on this thread.
            LastAppendCount = 0;

            // The postfix applies to players as well, so player-vs-ship
            // collision (landing, walking, climbing) matches player-vs-land.

            // Cheap per-invocation classification so the partition logger
            // can show how often the postfix fires for the player vs other
            // entities, and whether the early-bail (ships list empty)
            // suppressed the player path. These run BEFORE the early-bail
            // so they capture every postfix call.
            var diagPostfixEntity = ShipwrightPatchState.CurrentEntity;
            // The classification runs before the early bail, so every call lands in exactly one of
            // NoEntity, Player or NonPlayer.
            if (diagPostfixEntity == null)
            {
                Diag_PostfixForNoEntity++;
            }
            else if (diagPostfixEntity is EntityPlayer)
            {
                Diag_PostfixForPlayer++;
            }
            else
            {
                Diag_PostfixForNonPlayer++;
            }

            var ships = ShipwrightPatchState.NearbyShips;
            if (ships == null || ships.Count == 0)
            {
                Diag_PostfixEarlyBail++;
                return;
            }

            // Player probe: reset before the AABB loop so the logging
            // block at the end sees correct values.
            _firstBoxCaptured = false;

            var entityBox = __instance.entityBox;
            // This is the swept entity box. Each axis grows only in the direction of motion, so
            // the min side takes the negative part of motion and the max side the positive part.
            // For motionX = -0.3 on a box spanning 10.0 to 10.6, the scan covers 9.7 to 10.6.
            double x0 = entityBox.X1 + Math.Min(0, motionX);
            // yExtra lowers the bottom of the swept box further, so ship blocks just below the
            // feet are also collected.
            double y0 = entityBox.Y1 + Math.Min(0, motionY) - yExtra;
            double z0 = entityBox.Z1 + Math.Min(0, motionZ);
            double x1 = entityBox.X2 + Math.Max(0, motionX);
            // The top is at least Y1 + stepHeight, so a block the entity could step onto is still
            // collected. With Y1 = 64.0, Y2 = 65.8 and stepHeight = 0.6, the top stays 65.8. With
            // a box only 0.4 tall, the top becomes 64.6.
            double y1 = Math.Max(entityBox.Y1 + stepHeight, entityBox.Y2) + Math.Max(0, motionY);
            double z1 = entityBox.Z2 + Math.Max(0, motionZ);

            // Per-thread scratch BlockPos, allocated lazily once per thread
            // and reused across all cells, ships and ticks on that thread.
            BlockPos scratch = _scratchBlockPos ??= new BlockPos(0);

            foreach (var ship in ships)
            {
                // Transform the eight corners of the swept entity box into the
                // ship's local space and scan the local cells covering them
                // (padded by one cell on each side).
                IMiniDimension dim = ship.Dimension;
                if (dim == null) continue;
                var miniDim = dim as BlockAccessorMovable;
                // Ships whose dimension is not a BlockAccessorMovable, or has no CenterOfMass, are
                // skipped entirely.
                if (miniDim == null || miniDim.CenterOfMass == null) continue;

                // AuthoritativePos is preferred when present. Otherwise the dimension's current
                // position is used for every transform of this ship.
                EntityPos shipPos = ship.AuthoritativePos ?? dim.CurrentPos;
                // The min values start at MaxValue and the max values at MinValue, so the first
                // transformed corner sets both bounds.
                double wxMin = double.MaxValue, wyMin = double.MaxValue, wzMin = double.MaxValue;
                double wxMax = double.MinValue, wyMax = double.MinValue, wzMax = double.MinValue;
                // All eight corners are transformed because the ship may be yawed, pitched or
                // rolled. A single min/max pair would not bound the rotated box.
                for (int dx = 0; dx <= 1; dx++)
                {
                    for (int dy = 0; dy <= 1; dy++)
                    {
                        for (int dz = 0; dz <= 1; dz++)
                        {
                            var world = new Vec3d(
                                dx == 0 ? x0 : x1,
                                dy == 0 ? y0 : y1,
                                dz == 0 ? z0 : z1);
                            Vec3d loc = MiniDimCoords.WorldToLocalUsing(world, dim,
                                shipPos.X, shipPos.Y, shipPos.Z,
                                shipPos.Yaw, shipPos.Pitch, shipPos.Roll);
                            if (loc.X < wxMin) wxMin = loc.X;
                            if (loc.Y < wyMin) wyMin = loc.Y;
                            if (loc.Z < wzMin) wzMin = loc.Z;
                            if (loc.X > wxMax) wxMax = loc.X;
                            if (loc.Y > wyMax) wyMax = loc.Y;
                            if (loc.Z > wzMax) wzMax = loc.Z;
                        }
                    }
                }

                var comLoc = shipPos;
                // Bounds are taken relative to the ship position, floored or ceiled outward, then
                // padded by one cell. For wxMin - X = 2.3 and wxMax - X = 4.1, the X range is 1 to
                // 6.
                int minLx = (int)Math.Floor(wxMin - comLoc.X) - 1;
                int minLy = (int)Math.Floor(wyMin - comLoc.Y) - 1;
                int minLz = (int)Math.Floor(wzMin - comLoc.Z) - 1;
                int maxLx = (int)Math.Ceiling(wxMax - comLoc.X) + 1;
                int maxLy = (int)Math.Ceiling(wyMax - comLoc.Y) + 1;
                int maxLz = (int)Math.Ceiling(wzMax - comLoc.Z) + 1;

                // The outer loop walks the Y range (ci), the middle loop walks X (cx) and the
                // inner loop walks Z (cy). The cell arguments passed below follow that same
                // mapping.
                for (int ci = minLy; ci <= maxLy; ci++)
                {
                    for (int cx = minLx; cx <= maxLx; cx++)
                    {
                        for (int cy = minLz; cy <= maxLz; cy++)
                        {
                            // The scratch position is fully rewritten for every cell, so nothing
                            // left from the previous cell or ship survives.
                            scratch.X = cx;
                            scratch.Y = ci;
                            scratch.Z = cy;
                            // The dimension is set to 0 before AdjustPosForSubDimension and to 1
                            // after it. Every cell therefore starts the adjustment from the same
                            // state before the block lookup.
                            scratch.SetDimension(0);
                            dim.AdjustPosForSubDimension(scratch);
                            scratch.SetDimension(1);
                            // The lookup uses InternalY of the adjusted position, not the raw loop
                            // value.
                            Block block = dim.GetBlockOrNull(scratch.X, scratch.InternalY, scratch.Z, BlockLayersAccess.MostSolid);
                            // Block id 0 is skipped, just like a missing block.
                            if (block == null || block.Id == 0) continue;

                            Cuboidf[] sub = block.GetCollisionBoxes(dim, scratch);

                            // Chisel diagnostic: count chisel encounters and
                            // whether a BlockEntityMicroBlock is present.
                            // Diagnostic-only - does not change what gets appended.
                            if (block is BlockMicroBlock)
                            {
                                Diag_ChiselEncounters++;
                                var beProbe = dim.GetBlockEntity(scratch) as BlockEntityMicroBlock;
                                if (beProbe != null) Diag_ChiselBeFound++;
                                else Diag_ChiselBeNull++;

                                // Detect the 1-slab full-cube fallback: a single
                                // box that is exactly {0,0,0,1,1,1}.
                                bool looksFallback = false;
                                // The fallback is counted only when exactly one box matches the
                                // unit cube within 0.001 on every face.
                                if (sub != null && sub.Length == 1)
                                {
                                    Cuboidf s0 = sub[0];
                                    looksFallback = Math.Abs(s0.X1) < 0.001f
                                                  && Math.Abs(s0.Y1) < 0.001f
                                                  && Math.Abs(s0.Z1) < 0.001f
                                                  && Math.Abs(s0.X2 - 1) < 0.001f
                                                  && Math.Abs(s0.Y2 - 1) < 0.001f
                                                  && Math.Abs(s0.Z2 - 1) < 0.001f;
                                }
                                if (looksFallback) Diag_ChiselFullCubeFallback++;

                                // A null box array counts as 0 slabs.
                                int slabCount = sub != null ? sub.Length : 0;
                                Diag_ChiselSlabsCumulative += slabCount;

                                // Example log lines, up to the per-thread budget.
                                if (
                                    RenteVoModSystem.Config.VerboseLogging &&
                                    _chiselDiagFireCount < _chiselDiagLogCap)
                                {
                                    _chiselDiagFireCount++;
                                    ILogger diagLogger = ShipwrightDiagnostics.Logger;
                                    if (diagLogger != null)
                                    {
                                        // -1 marks "no block entity" or "no array", which keeps it
                                        // apart from a real length of 0.
                                        int beLen = beProbe?.BlockIds?.Length ?? -1;
                                        string slabFmt = "n/a";
                                        if (sub != null && sub.Length > 0 && sub[0] != null)
                                        {
                                            Cuboidf s = sub[0];
                                            slabFmt = $"({s.X1:F4},{s.Y1:F4},{s.Z1:F4})-({s.X2:F4},{s.Y2:F4},{s.Z2:F4})";
                                        }
                                        int beCub = beProbe?.VoxelCuboids?.Count ?? -1;
                                        double m103Y = double.NaN;
                                        Entity ce = ShipwrightPatchState.CurrentEntity;
                                        if (ce != null) m103Y = ce.Pos.Y;
                                        diagLogger.Notification(
                                            $"[RA:ship/chisel-col #{_chiselDiagFireCount}] " +
                                            $"thread={System.Environment.CurrentManagedThreadId} " +
                                            $"localArr=({cx},{ci},{cy}) scratch=({scratch.X},{scratch.Y},{scratch.Z},dim={scratch.dimension}) " +
                                            $"block={block.Code} beFound={(beProbe != null ? "Y" : "N")} " +
                                            $"BlockIds.Length={beLen} VoxelCuboids.Count={beCub} " +
                                            $"slabs={slabCount} fullCubeFallback={looksFallback} " +
                                            $"slab[0]={slabFmt} playerY={m103Y:F3}");
                                        // The counter was already incremented, so this fires once
                                        // per thread, on the line that spends the last of the
                                        // budget.
                                        if (_chiselDiagFireCount >= _chiselDiagLogCap)
                                        {
                                            diagLogger.Notification(
                                                $"[RA:ship/chisel-col] per-thread example budget of {_chiselDiagLogCap} lines spent on thread {System.Environment.CurrentManagedThreadId}; further chisel " +
                                                "encounters are counted only in Diag_ChiselEncounters / Diag_ChiselBeFound / Diag_ChiselBeNull / Diag_ChiselFullCubeFallback / Diag_ChiselSlabsCumulative. Read them with /ra ship carry-counters.");
                                        }
                                    }
                                }
                            }

                            // The chisel diagnostic above still runs for blocks with no collision
                            // boxes. Only the append is skipped.
                            if (sub == null || sub.Length == 0) continue;

                            foreach (var slab in sub)
                            {
                                Cuboidd worldSlab = MiniDimCoords.LocalSlabWorldAabbUsing(
                                    cx, ci, cy, slab, dim,
                                    shipPos.X, shipPos.Y, shipPos.Z,
                                    shipPos.Yaw, shipPos.Pitch, shipPos.Roll);

                                // The box is stored relative to the floor of its world-space min
                                // corner. For X1 = 10.25 and X2 = 11.75, blockX is 10 and the box
                                // spans 0.25 to 1.75. A rotated slab may therefore extend past 1
                                // on any axis.
                                int blockX = (int)Math.Floor(worldSlab.X1);
                                int blockY = (int)Math.Floor(worldSlab.Y1);
                                int blockZ = (int)Math.Floor(worldSlab.Z1);

                                // The double-to-float narrowing happens only after the block
                                // origin is subtracted, so the float carries small offsets rather
                                // than full world coordinates.
                                var box = new Cuboidf(
                                    (float)(worldSlab.X1 - blockX),
                                    (float)(worldSlab.Y1 - blockY),
                                    (float)(worldSlab.Z1 - blockZ),
                                    (float)(worldSlab.X2 - blockX),
                                    (float)(worldSlab.Y2 - blockY),
                                    (float)(worldSlab.Z2 - blockZ)
                                );

                                // Appended unconditionally; the box is stored
                                // relative to the floor of its world-space min corner.
                                __instance.CollisionBoxList.Add(box, blockX, blockY, blockZ, block);
                                LastAppendCount++;

                                // First-box capture for the player probe.
                                if (!_firstBoxCaptured)
                                {
                                    _firstBoxCaptured = true;
                                    _firstBoxX1 = worldSlab.X1;
                                    _firstBoxY1 = worldSlab.Y1;
                                    _firstBoxZ1 = worldSlab.Z1;
                                    _firstBoxX2 = worldSlab.X2;
                                    _firstBoxY2 = worldSlab.Y2;
                                    _firstBoxZ2 = worldSlab.Z2;
                                }
                            }
                        }
                    }
                }
            }

            bool appendedAny = LastAppendCount > 0;

            // Fold LastAppendCount into the session-cumulative counters by
            // entity class, using the classification captured at the top.
            if (diagPostfixEntity != null)
            {
                if (diagPostfixEntity is EntityPlayer)
                {
                    if (appendedAny) Diag_PostfixAppendForPlayerNonZero++;
                    else Diag_PostfixAppendForPlayerZero++;
                }
                else
                {
                    if (appendedAny) Diag_PostfixAppendForNonPlayerNonZero++;
                    else Diag_PostfixAppendForNonPlayerZero++;
                }
            }
            Diag_PostfixCumulativeAppendCount += LastAppendCount;

            // Shipwright heartbeat (verbose-gated and throttled).
            ShipwrightDiagnostics.MaybeLogPostfix(LastAppendCount, ships.Count, __instance.CollisionBoxList.Count);

            // Player-entity probe. Only with VerboseLogging.
            if (RenteVoModSystem.Config.VerboseLogging && LastAppendCount > 0 && _firstBoxCaptured)
            {
                var probeEntity = ShipwrightPatchState.CurrentEntity;
                if (probeEntity is EntityPlayer player)
                {
                    var budget = _playerGeomBudget ??= new LogBudget(PlayerGeomLogBudget, PlayerGeomLogMinIntervalMs);
                    var verdict = budget.Next();
                    var probeLogger = ShipwrightDiagnostics.Logger;
                    // An Announce verdict writes the budget-spent note instead of a sample.
                    if (verdict == LogVerdict.Announce && probeLogger != null)
                    {
                        ModLog.Debug(probeLogger,
                            $"[RA:ship/player-geom] thread={System.Environment.CurrentManagedThreadId} " +
                            $"budget of {PlayerGeomLogBudget} lines spent; further player-geometry " +
                            "samples suppressed for this thread.");
                    }
                    else if (verdict == LogVerdict.Emit && probeLogger != null)
                    {
                        var pe = player.Pos;
                        var eb = __instance.entityBox;
                        ModLog.Debug(probeLogger,
                            $"[RA:ship/player-geom] thread={System.Environment.CurrentManagedThreadId} " +
                            $"player.Pos=({pe.X:F3},{pe.Y:F3},{pe.Z:F3}) " +
                            $"motion=({motionX:F3},{motionY:F3},{motionZ:F3}) " +
                            $"entityBox=({eb.X1:F3},{eb.Y1:F3},{eb.Z1:F3})-({eb.X2:F3},{eb.Y2:F3},{eb.Z2:F3}) " +
                            $"first_ship_box=({_firstBoxX1:F3},{_firstBoxY1:F3},{_firstBoxZ1:F3})-({_firstBoxX2:F3},{_firstBoxY2:F3},{_firstBoxZ2:F3}) " +
                            $"appended={LastAppendCount} list_total={__instance.CollisionBoxList.Count}");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Diagnostic-only helpers for the collision postfixes. No state changes
    /// here - only throttled heartbeat logging.
    /// </summary>

    internal static class ShipwrightDiagnostics
    {
        /// <summary>Throttle state for the postfix heartbeat log lines.</summary>
        [ThreadStatic]
        private static LogBudget? _postfixBudget;
        private const int PostfixLogBudget = 10;
        private const long PostfixLogMinIntervalMs = 5000L;
        /// <summary>
        /// Logger handed in by the installer so the patch can log.
        /// </summary>
        public static ILogger? Logger;

        public static void MaybeLogPostfix(int appended, int shipCount, int totalCollisionBoxes)
        {
            if (Logger == null) return;
            // Heartbeat is gated by VerboseLogging and throttled by the
            // per-thread log budget.
            if (RenteVoModSystem.Config?.VerboseLogging != true) return;
            // The budget is created lazily per thread, so each thread gets its own count of
            // heartbeat lines.
            var verdict = (_postfixBudget ??= new LogBudget(PostfixLogBudget, PostfixLogMinIntervalMs)).Next();
            if (verdict == LogVerdict.Suppress) return;
            // An Announce verdict writes the budget-spent note and returns without a heartbeat
            // line.
            if (verdict == LogVerdict.Announce)
            {
                ModLog.Debug(Logger,
                    $"[RA:ship/collision-postfix] thread={System.Environment.CurrentManagedThreadId} " +
                    $"heartbeat budget of {PostfixLogBudget} lines spent; the patch keeps " +
                    "counting. Read the live totals with /ra ship carry-counters.");
                return;
            }
            ModLog.Debug(Logger,
                $"[RA:ship/collision-postfix] thread={System.Environment.CurrentManagedThreadId} " +
                $"ships_nearby={shipCount} appended={appended} " +
                $"total_boxes_in_list={totalCollisionBoxes} " +
                $"total_invocations={CollisionTesterShipAppend.TotalInvocations}");
        }
    }

    /// <summary>
    /// Parallel Harmony Postfix for MultiCollisionTester. Subclass inheritance
    /// does NOT carry Harmony patches, so this Postfix wires the same append
    /// logic onto the multi-tester path, using the union of the tester's
    /// entity boxes as the swept box.
    /// </summary>
    [HarmonyPatch(typeof(MultiCollisionTester), "GenerateCollisionBoxList", new Type[] {
        typeof(IBlockAccessor),
        typeof(double), typeof(double), typeof(double),
        typeof(float), typeof(float),
        typeof(int)
    })]
    public static class MultiCollisionTesterShipAppend
    {
        /// <summary>Total invocation count for this Postfix - cheap diagnostic.</summary>
        public static long Diag_PostfixForMultiTester;

        /// <summary>Per-thread reusable BlockPos for the multi-tester ship scan, mirrors the CachingCollisionTester patch.</summary>
        [ThreadStatic]
        private static BlockPos? _scratchPos;

        [HarmonyPostfix]
        public static void Postfix(MultiCollisionTester __instance,
            IBlockAccessor blockAccessor,
            double motionX, double motionY, double motionZ,
            float stepHeight, float yExtra, int dimension)
        {
            Diag_PostfixForMultiTester++;

            var ships = ShipwrightPatchState.NearbyShips;
            if (ships == null || ships.Count == 0) return;
            // The box count comes from a private field read by reflection. A value of 0 or less,
            // including failure to read it, skips the append.
            int n = GetCount(__instance);
            if (n <= 0) return;

            double bx0 = double.MaxValue, by0 = double.MaxValue, bz0 = double.MaxValue;
            double bx1 = double.MinValue, by1 = double.MinValue, bz1 = double.MinValue;
            // The loop stops at whichever is smaller, the count or the array length, and null
            // boxes are skipped.
            for (int i = 0; i < n && i < __instance.entityBox.Length; i++)
            {
                var bb = __instance.entityBox[i];
                if (bb == null) continue;
                if (bb.X1 < bx0) bx0 = bb.X1;
                if (bb.Y1 < by0) by0 = bb.Y1;
                if (bb.Z1 < bz0) bz0 = bb.Z1;
                if (bb.X2 > bx1) bx1 = bb.X2;
                if (bb.Y2 > by1) by1 = bb.Y2;
                if (bb.Z2 > bz1) bz1 = bb.Z2;
            }
            // If min still exceeds max, no non-null box was read and there is nothing to sweep.
            if (bx0 > bx1) return;

            double x0 = bx0 + Math.Min(0, motionX);
            double y0 = by0 + Math.Min(0, motionY) - yExtra;
            double z0 = bz0 + Math.Min(0, motionZ);
            double x1 = bx1 + Math.Max(0, motionX);
            // This top bound uses only the union's Y2 plus upward motion; stepHeight plays no part
            // on this path.
            double y1 = by1 + Math.Max(0, motionY);
            double z1 = bz1 + Math.Max(0, motionZ);

            // Per-thread scratch; mirrors the CachingCollisionTester patch
            // above. Never a shared static across workers.
            BlockPos scratchM = _scratchPos ??= new BlockPos(0);

            foreach (var ship in ships)
            {
                // Unlike the single-tester patch, any non-null dimension is scanned here, with no
                // BlockAccessorMovable or CenterOfMass requirement.
                IMiniDimension dim = ship.Dimension;
                if (dim == null) continue;
                EntityPos shipPos = ship.AuthoritativePos ?? dim.CurrentPos;
                double wxMin = double.MaxValue, wyMin = double.MaxValue, wzMin = double.MaxValue;
                double wxMax = double.MinValue, wyMax = double.MinValue, wzMax = double.MinValue;
                for (int dx = 0; dx <= 1; dx++)
                {
                    for (int dy = 0; dy <= 1; dy++)
                    {
                        for (int dz = 0; dz <= 1; dz++)
                        {
                            var world = new Vec3d(
                                dx == 0 ? x0 : x1,
                                dy == 0 ? y0 : y1,
                                dz == 0 ? z0 : z1);
                            Vec3d loc = MiniDimCoords.WorldToLocalUsing(world, dim,
                                shipPos.X, shipPos.Y, shipPos.Z,
                                shipPos.Yaw, shipPos.Pitch, shipPos.Roll);
                            if (loc.X < wxMin) wxMin = loc.X;
                            if (loc.Y < wyMin) wyMin = loc.Y;
                            if (loc.Z < wzMin) wzMin = loc.Z;
                            if (loc.X > wxMax) wxMax = loc.X;
                            if (loc.Y > wyMax) wyMax = loc.Y;
                            if (loc.Z > wzMax) wzMax = loc.Z;
                        }
                    }
                }

                var comLoc = shipPos;
                int minLx = (int)Math.Floor(wxMin - comLoc.X) - 1;
                int minLy = (int)Math.Floor(wyMin - comLoc.Y) - 1;
                int minLz = (int)Math.Floor(wzMin - comLoc.Z) - 1;
                int maxLx = (int)Math.Ceiling(wxMax - comLoc.X) + 1;
                int maxLy = (int)Math.Ceiling(wyMax - comLoc.Y) + 1;
                int maxLz = (int)Math.Ceiling(wzMax - comLoc.Z) + 1;

                // The loop order and the cell arguments mirror the single-tester scan: Y, then X,
                // then Z.
                for (int ci = minLy; ci <= maxLy; ci++)
                    for (int cx = minLx; cx <= maxLx; cx++)
                        for (int cy = minLz; cy <= maxLz; cy++)
                        {
                            scratchM.X = cx;
                            scratchM.Y = ci;
                            scratchM.Z = cy;
                            // The same dimension 0, adjust, dimension 1 sequence as the
                            // single-tester scan is applied to every cell.
                            scratchM.SetDimension(0);
                            dim.AdjustPosForSubDimension(scratchM);
                            scratchM.SetDimension(1);
                            Block block = dim.GetBlockOrNull(scratchM.X, scratchM.InternalY, scratchM.Z, BlockLayersAccess.MostSolid);
                            if (block == null || block.Id == 0) continue;

                            var sub = block.GetCollisionBoxes(dim, scratchM);
                            if (sub == null || sub.Length == 0) continue;

                            foreach (var shp in sub)
                            {
                                Cuboidd worldSlab = MiniDimCoords.LocalSlabWorldAabbUsing(
                                    cx, ci, cy, shp, dim,
                                    shipPos.X, shipPos.Y, shipPos.Z,
                                    shipPos.Yaw, shipPos.Pitch, shipPos.Roll);
                                int blockX = (int)Math.Floor(worldSlab.X1);
                                int blockY = (int)Math.Floor(worldSlab.Y1);
                                int blockZ = (int)Math.Floor(worldSlab.Z1);
                                var shapedBox = new Cuboidf(
                                    (float)(worldSlab.X1 - blockX),
                                    (float)(worldSlab.Y1 - blockY),
                                    (float)(worldSlab.Z1 - blockZ),
                                    (float)(worldSlab.X2 - blockX),
                                    (float)(worldSlab.Y2 - blockY),
                                    (float)(worldSlab.Z2 - blockZ));

                                // Appended unconditionally.
                                __instance.CollisionBoxList.Add(shapedBox, blockX, blockY, blockZ, block);
                            }
                        }
            }
        }

        // This is resolved once at type load. If the field is absent, it stays null and GetCount
        // returns 0.
        private static readonly FieldInfo? CountField =
            typeof(MultiCollisionTester).GetField("count", BindingFlags.Instance | BindingFlags.NonPublic);

        private static int GetCount(MultiCollisionTester t)
        {
            if (CountField is null) return 0;
            // Any reflection or cast failure yields 0, which makes the postfix return without
            // appending.
            try { return (int)(CountField.GetValue(t) ?? 0); } catch { return 0; }
        }
    }

    public static class CollisionTesterPatchInstaller
    {
        private const string HarmonyId = "rentevo.shipwright.collisiontester";
        private static Harmony? harmony;

        /// <summary>
        /// Install the collision tester patches: the cache-bust patches followed by
        /// the ship collision-box append postfixes for CachingCollisionTester and
        /// MultiCollisionTester. Does nothing if already installed.
        /// </summary>
        public static void Install(ILogger? logger = null)
        {
            // A second call does nothing while an instance exists. Uninstall clears it, so Install
            // can run again afterwards.
            if (harmony is not null) return;
            harmony = new Harmony(HarmonyId);
            // The logger is published before patching, so postfixes that fire immediately can
            // already log.
            ShipwrightDiagnostics.Logger = logger;

            try
            {
                // Cache-bust patches are applied first, then the append postfixes.
                harmony.CreateClassProcessor(typeof(CollisionTesterCacheBust)).Patch();
                harmony.CreateClassProcessor(typeof(CollisionTesterCachebustPrefix)).Patch();
                harmony.CreateClassProcessor(typeof(CollisionTesterShipAppend)).Patch();
                harmony.CreateClassProcessor(typeof(MultiCollisionTesterShipAppend)).Patch();

                // Log how many methods Harmony patched so /ra ship verify can
                // distinguish "patch did not apply" from "the right code path
                // did not fire at collision-test time". The count comes from
                // GetPatchedMethods on this Harmony instance; one log line per
                // install.
                int patchedCount = 0;
                // Only methods patched under this Harmony id are counted.
                foreach (var _ in harmony.GetPatchedMethods())
                {
                    patchedCount++;
                }

                if (logger != null)
                {
                    logger.Notification(
                        "[Shipwright] CollisionTesterPatchInstaller: patched NewTick (prefix), GenerateCollisionBoxList (prefix+postfix). " +
                        $"Total Harmony patched methods (this id): {patchedCount}");
                }
            }
            catch (Exception e)
            {
                if (logger != null)
                {
                    logger.Error("[Shipwright] CollisionTesterPatchInstaller failed to apply patches: " + e.Message + "\n" + e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Uninstall the collision tester patches, so they do not leak across
        /// mod reloads.
        /// </summary>
        public static void Uninstall()
        {
            // Only this id's patches are removed, so other mods' Harmony patches stay in place.
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
