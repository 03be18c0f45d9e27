using System;
using System.Collections.Generic;
using System.Text;
using RenteVo.Commands;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands;

/// <summary>
/// <c>/ra ship raytest &lt;shipid&gt; [maxRange=10]</c> — diagnostic for the
/// ray-walker hypothesis that <c>IBlockAccessor.GetBlock(BlockPos, layer)</c> on a
/// mini-dim sub-accessor reads air where
/// <c>IBlockAccessor.GetBlockOrNull(int X, int Y, int Z, layer)</c> finds blocks.
///
/// <para>Performs a single-ray DDA walk through the ship's local-frame voxel array,
/// and for each cell tested records two values:</para>
/// <list type="bullet">
///   <item><description><b>(prod)</b> what <c>ShipLocalRayWalker.WalkShipLocal</c> reads
///     today: <c>dim.GetBlock(new BlockPos(cx, cy, cz), 2)</c>.</description></item>
///   <item><description><b>(fix)</b> what the corrected path would return:
///     <c>dim.GetBlockOrNull(cx, InternalY, cz, 2)</c> with sub-dim-origin translation.</description></item>
/// </list>
/// <para>The command aggregates the count of non-air cells each path returns. If
/// hypothesis 1 is right, the corrected path will report many non-air cells while
/// the production path reports zero, even when the player's raycast lands on a
/// visible hull block. If the counts agree, the bug is somewhere else entirely.</para>
///
/// <para>Output also echoes the inputs (ship pose, eye, ray dir, world-to-local
/// translation, dim CurPos, dim origin) so a tester can sanity-check the transform
/// against what they expect.</para>
/// </summary>
public static class ShipRayTestCommand
{
    /// <summary>Maximum cells the DDA will step before forcing loop exit. Picked so
    /// a long, near-vertical ray doesn't dominate runtime — the count comparison is
    /// the diagnostic, not full-coverage equivalence.</summary>
    private const int MaxCellsToRecord = 24;

    public static TextCommandResult HandleRayTest(TextCommandCallingArgs args)
    {
        if (args.Caller.Player is not IServerPlayer splayer)
            return TestOutput.Error("This command must be run by an in-game player.");

        var sapi = splayer.Entity?.Api as ICoreServerAPI;
        if (sapi is null)
            return TestOutput.Error("Could not resolve server API.");

        if (args.ArgCount < 1 || args[0] is not string shipIdStr)
            return TestOutput.Error(
                "Usage: /ra ship raytest <shipid> [maxRange=10]. " +
                "Aim at the ship's hull, then run. Use /ra ship list to find ship ids.");

        // Default 10 so the predicted hull-top voxel near the player's avatar is
        // in range. Clamped down to 100 to keep the DDA bounded.
        float maxRange = 10f;
        // A non-float second argument is ignored silently and the default stays; the range is then
        // forced into 0.1..100.
        if (args.ArgCount >= 2 && args[1] is float fVal) maxRange = fVal;
        if (maxRange <= 0.1f) maxRange = 0.1f;
        if (maxRange > 100f) maxRange = 100f;

        if (!ShipIdResolver.TryResolve(shipIdStr, out long id, out string err))
            return TestOutput.Error(err);

        var entity = sapi.World.GetEntityById(id);
        if (entity is null)
            return TestOutput.Error($"No entity found with id {id}. Use /ra ship list to see loaded ships.");
        if (entity is not EntityChunkyShip ship)
            return TestOutput.Error(
                $"Entity #{id} is not an EntityChunkyShip (actual: {entity.GetType().Name}).");

        var dim = ship.Dimension;
        if (dim is null)
            return TestOutput.Error(
                $"Ship #{id} has no associated mini-dimension. Spawn-path bug; report it.");

        // Synthesize the same inputs BlockSelection would give.
        var pos = splayer.Entity.Pos;
        var eyeWorld = new Vec3d(
            pos.X + splayer.Entity.LocalEyePos.X,
            pos.Y + splayer.Entity.LocalEyePos.Y,
            pos.Z + splayer.Entity.LocalEyePos.Z);
        var look = pos.GetViewVector();
        // The view vector is scaled by maxRange so ray end = eye + rayDir; the transformed
        // difference dx/dy/dz is the local ray direction.
        var rayDir = new Vec3d(look.X * maxRange, look.Y * maxRange, look.Z * maxRange);

        var sb = new StringBuilder();
        AppendInputsHeader(sb, ship, dim, eyeWorld, rayDir, maxRange);

        // Reproduce ShipwrightBlockSelectionPatch's proximity gate verbatim. The
        // production walker only runs when this list contains the target ship —
        // so if the target ship is far from the player (or the proximity bucket
        // grid scans look somewhere unexpected), the production query is dead
        // code, the cheap fast-path returns air, and the raycast falls through
        // to the mini-dim's own tile entities + chunk vanilla-raycast which
        // hit non-Shipwright blocks like WhithergateActualBlock.
        var nearbyShips = RenteVo.Shipwright.Patches.ShipwrightProximity.FindNearbyShips(
            sapi.World, eyeWorld.X, eyeWorld.Z);
        // A null list is treated as the target not being near, so the header still prints and the
        // walk still runs.
        bool targetInProximity = nearbyShips is not null && nearbyShips.Contains(ship);
        sb.AppendLine($"  Proximity: nearby_count={nearbyShips?.Count ?? 0}  " +
                      $"target_in_proximity={(targetInProximity ? "YES" : "NO -- production walker would skip this ship")}");
        sb.AppendLine();

        var rayEnd = new Vec3d(eyeWorld.X + rayDir.X, eyeWorld.Y + rayDir.Y, eyeWorld.Z + rayDir.Z);

        // ── Transform ─────────────────────────────────────────────────
        var localOrigin = MiniDimCoords.WorldToLocal(eyeWorld, dim);
        var localEnd    = MiniDimCoords.WorldToLocal(rayEnd,    dim);
        double dx = localEnd.X - localOrigin.X;
        double dy = localEnd.Y - localOrigin.Y;
        double dz = localEnd.Z - localOrigin.Z;
        AppendTransformBlock(sb, localOrigin, dx, dy, dz);

        // ── Sub-dim origin probe ──────────────────────────────────────
        // Walker uses AdjustPosForSubDimension to absorb the +8192 + per-
        // subDimensionId multiplier offset. Print the probe result so the tester
        // can confirm origin = (8192 + subDimId*16384, 0, 8192 + flatId*16384).
        var probePos = new BlockPos(0);
        // The probe starts at the local origin in dimension 0 so whatever AdjustPosForSubDimension
        // adds is the pure sub-dim offset, reused below for every cell.
        probePos.X = 0; probePos.Y = 0; probePos.Z = 0;
        probePos.SetDimension(0);
        dim.AdjustPosForSubDimension(probePos);
        int origX = probePos.X;
        int origY = probePos.Y;
        int origZ = probePos.Z;
        sb.AppendLine($"  SubOffset probe: ({origX}, {origY}, {origZ})");
        sb.AppendLine($"    (X/Z carry the +8192 origin shift + per-subDimensionId multiplier; Y typically 0.)");
        sb.AppendLine();

        // ── DDA setup ─────────────────────────────────────────────────
        var dimOrigin = dim.CurrentPos;
        double oxD = localOrigin.X - dimOrigin.X;
        double oyD = localOrigin.Y - dimOrigin.Y;
        double ozD = localOrigin.Z - dimOrigin.Z;

        // Floor rather than a cast so negative local coordinates land in the cell below;
        // (int)(-0.5) would give 0 instead of -1.
        int cellX = (int)System.Math.Floor(oxD) + origX;
        int cellY = (int)System.Math.Floor(oyD) + origY;
        int cellZ = (int)System.Math.Floor(ozD) + origZ;

        // A zero component gets step 0, which NextBoundaryT and tDelta both turn into infinity, so
        // that axis is never chosen to advance.
        int stepX = dx > 0 ? 1 : dx < 0 ? -1 : 0;
        int stepY = dy > 0 ? 1 : dy < 0 ? -1 : 0;
        int stepZ = dz > 0 ? 1 : dz < 0 ? -1 : 0;

        // Seeds the first boundary crossing per axis in the sub-offset frame, so origin and cell
        // index must both carry the probe offset or tMax is skewed by a whole cell count.
        double tMaxX = NextBoundaryT(oxD + origX, cellX, stepX, dx);
        double tMaxY = NextBoundaryT(oyD + origY, cellY, stepY, dy);
        double tMaxZ = NextBoundaryT(ozD + origZ, cellZ, stepZ, dz);

        // t is measured in units of the whole local ray, not blocks: with dx = 4, crossing one
        // cell on X costs 0.25 of the ray.
        double tDeltaX = stepX != 0 ? System.Math.Abs(1.0 / dx) : double.PositiveInfinity;
        double tDeltaY = stepY != 0 ? System.Math.Abs(1.0 / dy) : double.PositiveInfinity;
        double tDeltaZ = stepZ != 0 ? System.Math.Abs(1.0 / dz) : double.PositiveInfinity;

        // rayLen is in blocks while tMax runs from 0 to 1 over the ray, so the exit test below
        // compares different units; with maxRange 10 the walk usually ends at the cell cap rather
        // than at the ray end.
        double rayLen = System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
        sb.AppendLine($"  DDA seed: cell=({cellX},{cellY},{cellZ})  step=({stepX},{stepY},{stepZ})  rayLen={rayLen:F3}");
        sb.AppendLine();

        // ── DDA loop, both paths per cell ─────────────────────────────
        var rows = new List<CellRow>();
        var probe = new BlockPos(0);
        int prodNonAir = 0;
        int fixNonAir = 0;
        int divergent = 0;
        bool rayExhaust = false;

        for (int iter = 0; iter < MaxCellsToRecord; iter++)
        {
            probe.X = cellX; probe.Y = cellY; probe.Z = cellZ;
            // The prod read gets dimension 1 set on the position, matching the per-cell read the
            // walker does; the fix read below takes raw ints plus InternalY instead of the
            // position object.
            probe.SetDimension(1);

            // Path A (production): WalkShipLocal style
            var prodBlock = dim.GetBlock(probe, 2);
            int prodId = prodBlock.Id;
            string prodCode = prodBlock.Code?.ToShortString() ?? "(null)";

            // Path B (corrected): absoluteY = localY + origY, internalY = absoluteY - DefaultSubMapHeightOffset
            var fixBlock = dim.GetBlockOrNull(probe.X, probe.InternalY, probe.Z, 2);
            // GetBlockOrNull can return null, which is counted as air (id 0) so both paths compare
            // on the same scale.
            int fixId = fixBlock?.Id ?? 0;
            string fixCode = fixBlock?.Code?.ToShortString() ?? "(null)";

            if (prodId != 0) prodNonAir++;
            if (fixId != 0)  fixNonAir++;
            // Divergence counts any id mismatch, including cells where prod is non-air and fix is
            // air, so it is not by itself a one-way signal.
            if (prodId != fixId) divergent++;

            rows.Add(new CellRow
            {
                Iter = iter, CellX = cellX, CellY = cellY, CellZ = cellZ,
                InternalY = probe.InternalY,
                ProdId = prodId, ProdCode = prodCode,
                FixId = fixId, FixCode = fixCode,
            });

            // Advance to next cell. If both candidate boundary ts exceed the ray
            // length, we're done.
            double nextT = System.Math.Min(tMaxX, System.Math.Min(tMaxY, tMaxZ));
            // Stops before stepping, so the last recorded cell is the one holding the ray end; a
            // cell is always recorded on the first pass even for a zero-length ray.
            if (nextT > rayLen) { rayExhaust = true; break; }

            // Pick smallest next-t to step.
            if (tMaxX <= tMaxY && tMaxX <= tMaxZ)
            {
                cellX += stepX;
                tMaxX += tDeltaX;
            }
            else if (tMaxY <= tMaxZ)
            {
                cellY += stepY;
                tMaxY += tDeltaY;
            }
            else
            {
                cellZ += stepZ;
                tMaxZ += tDeltaZ;
            }
        }

        AppendCellTable(sb, rows);
        sb.AppendLine();
        sb.AppendLine($"  Summary: cells_walked={rows.Count}{(rayExhaust ? " (ran past ray end)" : " (hit cap)")}");
        sb.AppendLine($"           prod_non_air_cells={prodNonAir}  fix_non_air_cells={fixNonAir}  divergent={divergent}");

        // Reported only when the fix path sees strictly more non-air cells; a tie with divergence
        // prints no verdict.
        if (divergent > 0 && fixNonAir > prodNonAir)
        {
            sb.AppendLine();
            sb.AppendLine("  HYPOTHESIS 1 CONFIRMED: dim.GetBlock(BlockPos, layer) is reading air");
            sb.AppendLine("  where dim.GetBlockOrNull(int X, int InternalY, int Z, layer) finds hull");
            sb.AppendLine("  blocks. ShipLocalRayWalker.WalkShipLocal needs to switch its per-cell read.");
        }
        else if (prodNonAir == 0 && fixNonAir == 0)
        {
            sb.AppendLine();
            sb.AppendLine("  Both paths returned air for every cell. The ray didn't intersect the");
            sb.AppendLine("  hull's voxels at all -- check ship pose / aim / proximity (above).");
            sb.AppendLine("  Try aiming directly at a deck block from close range.");
        }

        var output = sb.ToString();
        CommandLogHelper.DumpToServerLog(sapi, "ship/raytest", output);
        return TestOutput.Success(output);
    }

    /// <summary>
    /// Compute the parametric distance along the ray to the first cell boundary on
    /// the given axis. <paramref name="origin"/> is the ray's starting coordinate in
    /// the same frame as <paramref name="cellIndex"/> (i.e. localFrame + subOffset).
    /// </summary>
    private static double NextBoundaryT(double origin, int cellIndex, int step, double dir)
    {
        // Infinity keeps an axis with no movement from ever being the minimum in the walk.
        if (step == 0) return double.PositiveInfinity;
        // Moving positive, the next boundary is the cell's upper face; moving negative it is the
        // cell's own lower face, e.g. origin 5.3 in cell 5 gives 6 forward or 5 backward.
        int nextBoundary = step > 0 ? cellIndex + 1 : cellIndex;
        return (nextBoundary - origin) / dir;
    }

    // ── Rendering helpers ──────────────────────────────────────────────

    private static void AppendInputsHeader(StringBuilder sb, EntityChunkyShip ship,
        Vintagestory.API.Common.IMiniDimension dim, Vec3d eye, Vec3d rayDir, float maxRange)
    {
        var dimPos = dim.CurrentPos;
        int subDimId = ship.WatchedAttributes.GetInt("dim", -1);
        sb.AppendLine($"Shipwright raytest: ship #{ship.EntityId} (sub-dim {subDimId})");
        sb.AppendLine($"  Ship pose:   ({ship.Pos.X:F2}, {ship.Pos.Y:F2}, {ship.Pos.Z:F2})  " +
                      $"yaw={ship.Pos.Yaw * 57.2957795f:F1}deg pitch={ship.Pos.Pitch * 57.2957795f:F1}deg " +
                      $"roll={ship.Pos.Roll * 57.2957795f:F1}deg");
        sb.AppendLine($"  Dim CurPos:  ({dimPos.X:F2}, {dimPos.Y:F2}, {dimPos.Z:F2})");
        sb.AppendLine($"  Eye:         ({eye.X:F4}, {eye.Y:F4}, {eye.Z:F4})");
        sb.AppendLine($"  Ray dir:     ({rayDir.X:F4}, {rayDir.Y:F4}, {rayDir.Z:F4})  maxRange={maxRange:F2}");
    }

    private static void AppendTransformBlock(StringBuilder sb, Vec3d localOrigin, double dx, double dy, double dz)
    {
        sb.AppendLine($"  WorldToLocal: ({localOrigin.X:F4}, {localOrigin.Y:F4}, {localOrigin.Z:F4})");
        sb.AppendLine($"  Local d:      ({dx:F4}, {dy:F4}, {dz:F4})");
    }

    private struct CellRow
    {
        public int Iter;
        public int CellX, CellY, CellZ;
        public int InternalY;
        public int ProdId;
        public string ProdCode;
        public int FixId;
        public string FixCode;
    }

    private static void AppendCellTable(StringBuilder sb, List<CellRow> rows)
    {
        sb.AppendLine("  DDA walk (prod = dim.GetBlock(BlockPos, 2);  fix = dim.GetBlockOrNull(X, InternalY, Z, 2)):");
        sb.AppendLine("   it  cellX     cellY  cellZ   InternalY  prodId  fixId  prodCode / fixCode");
        foreach (var r in rows)
        {
            // Rows where the two reads disagree get a star in the table.
            string mark = r.ProdId == r.FixId ? "  " : " *";
            sb.AppendLine($"   {r.Iter,2}  {r.CellX,8}  {r.CellY,4}  {r.CellZ,6}  " +
                          $"{r.InternalY,8}  {r.ProdId,6}  {r.FixId,5}{mark}  {r.ProdCode} / {r.FixCode}");
        }
        sb.AppendLine("   (* = production / corrected paths disagree)");
    }
}
