using System;
using HarmonyLib;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Common;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches
{
    // Postfix on GameMain.RayTraceForSelection so the vanilla
    // block-break + block-place paths produce block selections for
    // EntityChunkyShip mini-dims near the ray. Each nearby ship is walked
    // in ship-local space and the closest hit replaces the vanilla
    // selection when it is nearer than the existing one.
    [HarmonyPatch(typeof(GameMain), nameof(GameMain.RayTraceForSelection),
        new Type[]
        {
            typeof(IWorldIntersectionSupplier),
            typeof(Ray),
            typeof(BlockSelection),
            typeof(EntitySelection),
            typeof(BlockFilter),
            typeof(EntityFilter),
        },
        new ArgumentType[]
        {
            ArgumentType.Normal,
            ArgumentType.Normal,
            ArgumentType.Ref,
            ArgumentType.Ref,
            ArgumentType.Normal,
            ArgumentType.Normal,
        })]
    public static class RayTraceForSelectionShipPatch
    {
        // Per-thread counters: each thread that runs the postfix keeps its own totals, and the
        // diagnostics log reads the calling thread's copy.
        [ThreadStatic] public static long ShipHitsTakenThisProcess;
        [ThreadStatic] public static long TotalInvocations;

        // Lerped-pose sample reads, and how many of them hit a buffer
        // underrun and fell back to the authoritative pos. Helps
        // distinguish networking-induced flicker (expected, low rate)
        // from behavior-absence flicker.
        [ThreadStatic] public static long ShardESampleReads;
        [ThreadStatic] public static long ShardESampleUnderruns;

        // Clears only the smoothing-sample counters; TotalInvocations and ShipHitsTakenThisProcess
        // keep accumulating.
        public static void ResetDiagnostics()
        {
            ShardESampleReads = 0;
            ShardESampleUnderruns = 0;
        }

        // Runs after vanilla has filled blockSelection and entitySelection, so it can only replace
        // or clear them, never stop vanilla's own trace.
        [HarmonyPostfix]
        public static void Postfix(
            GameMain __instance,
            IWorldIntersectionSupplier supplier,
            Ray ray,
            ref BlockSelection blockSelection,
            ref EntitySelection entitySelection,
            BlockFilter bfilter,
            EntityFilter efilter)
        {
            TotalInvocations++;
            IWorldAccessor world = __instance.World;
            // Counted before this guard, so TotalInvocations includes calls that return early with
            // no world.
            if (world == null) return;

            // Step 1: find ships near the ray.
            var nearbyShips = ShipwrightProximity.FindNearbyShips(world, ray.origin.X, ray.origin.Z);
            if (nearbyShips == null || nearbyShips.Count == 0)
            {
                return; // No ships in radius; vanilla result stands.
            }

            // Step 2: only candidate to beat is the existing overworld
            // result's distance from ray origin. Ships farther than
            // this can't produce a closer hit.
            double existingDistanceSq = double.MaxValue;
            // A null vanilla selection leaves the bound at double.MaxValue, so any ship hit wins.
            if (blockSelection != null)
            {
                var existFull = blockSelection.FullPosition;
                double dx = existFull.X - ray.origin.X;
                double dy = existFull.Y - ray.origin.Y;
                double dz = existFull.Z - ray.origin.Z;
                existingDistanceSq = dx * dx + dy * dy + dz * dz;
            }

            // Step 3: ray-trace each candidate ship via ShipLocalRayWalker,
            // walking the ray in ship-local space and transforming the hit
            // back to world.
            double bestDistanceSq = double.MaxValue;
            BlockSelection bestSelection = null;
            long bestShipId = -1;
            // Keeps the nearest hit across all ships; ties keep the first ship found, because
            // equal distances are rejected below.
            for (int i = 0; i < nearbyShips.Count; i++)
            {
                var ship = nearbyShips[i];

                // When EntityBehaviorShipVisualSmoothing is attached it
                // supplies a read-only smoothed pose for the current
                // frame. The offset (lerpedPos - actualPos) is passed to
                // WalkShipLocal so the ray walk resolves against where the
                // ship is rendering rather than the authoritative pose,
                // which would otherwise make selection flicker.
                Vec3d behaviorLerpOffset = null;
                var smoothing = ship.GetBehavior<RenteVo.Shipwright.Behaviors.EntityBehaviorShipVisualSmoothing>();
                if (smoothing != null && ship.World != null)
                {
                    // Reads the same sample time the renderer uses, so the ray and the drawn ship
                    // agree within a frame.
                    if (smoothing.TryGetLerpedPos(ship.World.ElapsedMilliseconds, out var lerpedPos, out _))
                    {
                        // Counted on both branches, so underruns divided by reads gives the
                        // underrun rate.
                        ShardESampleReads++;
                        // Offset = lerpedPos - actualPos.
                        double adx = ship.Pos.X;
                        double ady = ship.Pos.Y;
                        double adz = ship.Pos.Z;
                        // Example: lerped X 100.4 against authoritative 100.0 gives an offset of
                        // 0.4, shifting the walk toward where the ship is drawn.
                        behaviorLerpOffset = new Vec3d(
                            lerpedPos.X - adx,
                            lerpedPos.Y - ady,
                            lerpedPos.Z - adz);
                    }
                    else
                    {
                        // Buffer underrun: behavior has no samples
                        // or is still filling. Pass Vec3d.Zero at
                        // WalkShipLocal (non-null) so the reach check
                        // uses the authoritative pos.
                        ShardESampleReads++;
                        ShardESampleUnderruns++;
                        // Zero rather than null keeps "smoothing present but empty" distinct from
                        // "no smoothing behaviour" when WalkShipLocal reads the offset.
                        behaviorLerpOffset = Vec3d.Zero;
                    }
                }
                // Else: no smoothing behavior on this ship; WalkShipLocal
                // gets a null offset.
                if (ShipLocalRayWalker.WalkShipLocal(
                    ray, ship, bfilter,
                    out var candidateHit, out var candidateDistSq,
                    originOffset: behaviorLerpOffset))
                {
                    if (candidateHit == null) continue;
                    // Strict comparison: at an equal distance the vanilla overworld selection is
                    // kept.
                    if (candidateDistSq >= existingDistanceSq) continue;
                    if (candidateDistSq >= bestDistanceSq) continue;
                    bestSelection = candidateHit;
                    bestDistanceSq = candidateDistSq;
                    bestShipId = ship.EntityId;
                }
            }

            if (bestSelection != null)
            {
                // Replaces the ref argument, so the caller sees the ship block as the selection.
                blockSelection = bestSelection;
                ShipHitsTakenThisProcess++;

                // Emit raycast_hit event. The selection's FullPosition is
                // in overworld coords; the trace also records the ship's
                // pose, mini-dim pose and interpolation state.
                if (ShipEventLog.IsActive)
                {
                    EmitRaycastHitTrace(world, bestSelection, bestShipId, ray, Math.Sqrt(bestDistanceSq));
                }

                // If an entity also got hit and the ship block is closer,
                // drop the entity selection so the caller targets the
                // ship block. Otherwise the entity selection stays.
                if (entitySelection != null)
                {
                    // Position plus HitPosition is used as the entity's hit point in the same
                    // frame as ray.origin, so the two squared distances are comparable.
                    Vec3d entLocal = new Vec3d(
                        entitySelection.Position.X + entitySelection.HitPosition.X,
                        entitySelection.Position.Y + entitySelection.HitPosition.Y,
                        entitySelection.Position.Z + entitySelection.HitPosition.Z);
                    double edx = entLocal.X - ray.origin.X;
                    double edy = entLocal.Y - ray.origin.Y;
                    double edz = entLocal.Z - ray.origin.Z;
                    double entDistanceSq = edx * edx + edy * edy + edz * edz;
                    // Both sides are squared, so comparing them is equivalent to comparing real
                    // distances without a square root.
                    if (bestDistanceSq < entDistanceSq)
                    {
                        // Ship block is closer. Drop entity selection so
                        // the caller proceeds with the targeted ship block
                        // (matching player's intended target).
                        entitySelection = null;
                    }
                    // Else leave entitySelection as-is; entity wins per
                    // vanilla behavior.
                }
            }
            else if (nearbyShips.Count > 0 && ShipEventLog.IsActive)
            {
                // Couldn't find a hit on any nearby ship. If shipwright
                // capture is active, emit one raycast_miss per
                // postfix call. The miss event records the world ray
                // verbatim so misses remain attributable to a specific
                // player gaze direction.
                ShipEventLog.EmitRaycastMiss(ray.origin, ray.dir, ray.dir.Length());
            }

            // Always opportunistic-log: how often are postfixes firing,
            // how many found nearby ships, how many produced hits.
            int nearbyShipCount = nearbyShips == null ? 0 : nearbyShips.Count;
            // Runs on every call that gets past the ship lookup, hit or miss; calls with no nearby
            // ships return earlier and are not logged.
            RayTraceDiagnostics.MaybeLogPostfix(
                nearbyShipCount,
                bestSelection != null ? 1 : 0,
                selectionPopulated: blockSelection != null);
        }

        // Trace emitter for raycast_hit events. Reads the hit block, the
        // ship's pose, its mini-dim pose and its interpolation state.
        private static void EmitRaycastHitTrace(
            IWorldAccessor world,
            BlockSelection hit,
            long shipId,
            Ray ray,
            double distance)
        {
            // The outer catch covers EmitRaycastHit itself; the inner catches let partial data
            // still be emitted.
            try
            {
                Vec3d hitWorldPos = hit.FullPosition;
                string hitBlockCode;
                try
                {
                    hitBlockCode = world.BlockAccessor.GetBlock(hit.Position)?.Code?.ToShortString() ?? "unknown";
                }
                catch { hitBlockCode = "unknown"; }

                string hitFaceCode = hit.Face?.Code ?? "none";
                // Renames face codes to the labels used in trace events; any other face code
                // passes through unchanged.
                if (hitFaceCode == "up") hitFaceCode = "top";
                else if (hitFaceCode == "down") hitFaceCode = "bottom";

                // NaN and -1 mark fields that could not be read, so the log tells "unavailable"
                // apart from a real zero.
                Vec3d shipPos = new Vec3d(double.NaN, double.NaN, double.NaN);
                float shipYaw = float.NaN;
                Vec3d MiniDimCoordsLocal = new Vec3d(double.NaN, double.NaN, double.NaN);
                float MiniDimCoordsyaw = float.NaN;
                float lerpedYaw = float.NaN;
                int queueCount = -1;

                try
                {
                    // Looked up again by id because only the id was carried out of the ship loop;
                    // the ship may have unloaded since then.
                    EntityChunkyShip shipEnt = world.GetEntityById(shipId) as EntityChunkyShip;
                    if (shipEnt != null)
                    {
                        shipPos = new Vec3d(shipEnt.Pos.X, shipEnt.Pos.Y, shipEnt.Pos.Z);
                        shipYaw = shipEnt.Pos.Yaw;
                        var dim = shipEnt.Dimension;
                        if (dim?.CurrentPos != null)
                        {
                            MiniDimCoordsLocal = new Vec3d(dim.CurrentPos.X, dim.CurrentPos.Y, dim.CurrentPos.Z);
                            MiniDimCoordsyaw = dim.CurrentPos.Yaw;
                        }
                        var interp = shipEnt.GetBehavior<EntityBehaviorInterpolatePosition>();
                        if (interp != null)
                        {
                            lerpedYaw = interp.currentYaw;
                            queueCount = interp.queueCount;
                        }
                    }
                }
                catch { }

                ShipEventLog.EmitRaycastHit(
                    shipId,
                    hitWorldPos,
                    hitBlockCode,
                    distance,
                    hitFaceCode,
                    shipPos,
                    shipYaw,
                    MiniDimCoordsLocal,
                    MiniDimCoordsyaw,
                    lerpedYaw,
                    queueCount);
            }
            catch
            {
                // Never let trace capture throw out of the postfix.
            }
        }
    }

    // Rate-limited per-postfix debug log.
    internal static class RayTraceDiagnostics
    {
        // Per-thread (per-client) budget. The postfix runs once per
        // selection pass, so a busy build session can pump it well past
        // the burst cap - but the patch counts every invocation, so the
        // data is never lost. The lines below are gated on RA's verbose
        // logging.
        [ThreadStatic] private static RenteVo.Util.LogBudget _postfixBudget;

        /// <summary>
        /// At most 10 lines, at least 5000 ms apart, before the budget announces itself and then
        /// suppresses.
        /// </summary>
        private const int PostfixLogBudget = 10;
        private const long PostfixLogMinIntervalMs = 5000;
        public static Vintagestory.API.Common.ILogger Logger;

        public static void MaybeLogPostfix(int shipsScanned, int shipHitsTaken, bool selectionPopulated)
        {
            if (Logger == null) return;
            // Gated on RA's verbose logging. The shared budget lets it
            // self-silence on idle passes like the rest of the stack.
            if (RenteVoModSystem.Config?.VerboseLogging != true) return;
            // Created lazily because a [ThreadStatic] field initialiser would run only on the
            // first thread.
            switch ((_postfixBudget ??= new RenteVo.Util.LogBudget(PostfixLogBudget, PostfixLogMinIntervalMs)).Next())
            {
                case RenteVo.Util.LogVerdict.Suppress: return;
                // Announce fires once, when the budget runs out, in place of a normal line.
                case RenteVo.Util.LogVerdict.Announce:
                    RenteVo.Util.ModLog.Debug(Logger,
                        $"[RA:ship/raytrace-postfix] thread={System.Environment.CurrentManagedThreadId} "
                        + $"heartbeat budget of {PostfixLogBudget} lines spent; the patch keeps "
                        + "counting. Read the live totals with /ra ship carry-counters.");
                    return;
            }
            RenteVo.Util.ModLog.Debug(Logger,
                $"[RA:ship/raytrace-postfix] thread={System.Environment.CurrentManagedThreadId} "
                + $"ships_nearby={shipsScanned} ship_hit_taken={shipHitsTaken} "
                + $"final_selection_populated={selectionPopulated} "
                + $"total_invocations={RayTraceForSelectionShipPatch.TotalInvocations} "
                + $"total_ship_hits={RayTraceForSelectionShipPatch.ShipHitsTakenThisProcess}");
        }
    }
}
