/*
 * Decides whether an oar can reach liquid by casting a fan of downward-slanting rays from the
 * oar's world position in each of four horizontal directions. ProbeBestReach turns the oar cell
 * into world space, either through the host ship's mini-dimension transform or directly when there
 * is no ship. It then visits the directions in the order ProbeOrder gives and passes each one to
 * SweepConeForWater, which walks the rays through world blocks. The result keeps the highest reach
 * found, with its direction and ray index. An optional StringBuilder collects a step-by-step log,
 * and a static counter caps how many out-of-range warnings are ever logged.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Util;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Fixtures;

public static class OarWaterProbe
{
    public const int MaxBladeReachCells = 6;
    /// <summary>
    /// The cone runs from 35° to 75° below horizontal, split into five evenly spaced rays 10°
    /// apart: 35, 45, 55, 65 and 75°.
    /// </summary>
    public const double ConeMinDegrees = 35.0;
    public const double ConeMaxDegrees = 75.0;
    public const int ConeRayCount = 5;

    /// <summary>
    /// Uses the same angle formula as SweepConeForWater. A negative index gives 0, and indices
    /// above 4 are clamped to 4; for example, index 2 gives f = 0.5, so 55°, about 0.96 rad.
    /// </summary>
    public static double RayAngleRadians(int rayIndex)
    {
        if (rayIndex < 0) return 0;
        double f = GameMath.Clamp(rayIndex, 0, ConeRayCount - 1) / (double)(ConeRayCount - 1);
        return (ConeMinDegrees + f * (ConeMaxDegrees - ConeMinDegrees)) * Math.PI / 180.0;
    }

    /// <summary>
    /// Horizontal neighbour offsets in the ship's local grid. The index into this array is the
    /// direction index stored in the result and accepted as dirHint.
    /// </summary>
    public static readonly (int DirX, int DirZ, string Label)[] OutwardOffsets =
    {
        ( 1,  0, "+X local"),
        (-1,  0, "-X local"),
        ( 0,  1, "+Z local (as-built forward)"),
        ( 0, -1, "-Z local (as-built aft)"),
    };

    /// <summary>
    /// A world Y beyond ±30000 is taken as a broken transform rather than a real position.
    /// </summary>
    public const double SaneWorldYLimit = 30000.0;
    /// <summary>
    /// Static and shared by every call, so at most five warnings are logged for the lifetime of the
    /// type.
    /// </summary>
    private static int _saneYWarnBudget = 5;

    /// <summary>
    /// Returns Dry when the block accessor or pos is null. A result only replaces the current best
    /// on a strictly higher reach, so on a tie the direction probed earlier wins.
    /// </summary>
    public static OarWaterProbeResult ProbeBestReach(ICoreAPI api, BlockPos pos, EntityChunkyShip hostShip, int dirHint = -1, StringBuilder trace = null)
    {
        IBlockAccessor ba = api?.World?.BlockAccessor;
        if (ba == null || pos == null) return OarWaterProbeResult.Dry;
        // The hint is honoured only when no trace is requested and it indexes OutwardOffsets. With
        // a trace, every direction is probed so the log is complete.
        int hint = trace == null && dirHint >= 0 && dirHint < OutwardOffsets.Length ? dirHint : -1;
        var best = OarWaterProbeResult.Dry;
        // Maps cells where this ship's hull displaced fluid to the block id that was there, so
        // water hidden by the hull still counts as wet.
        IReadOnlyDictionary<BlockPos, int> carvedSet = hostShip?.GetBehavior<EntityBehaviorShipFluidDisplacement>()?.AppliedSet;

        if (hostShip != null && hostShip.Dimension != null)
        {
            // Converts the oar cell centre from the ship's dimension, using InternalY, into world
            // coordinates.
            Vec3d oarWorldPos = MiniDimCoords.OffsetToWorld(
                pos.X + 0.5, pos.InternalY + 0.5, pos.Z + 0.5,
                hostShip.Dimension, hostShip.Pos);
            if (Math.Abs(oarWorldPos.Y) > SaneWorldYLimit)
            {
                string msg =
                    $"oar water probe transform is out of range: " +
                    $"pos=({pos.X},{pos.Y},{pos.Z}) dim={pos.dimension} " +
                    $"internalY={pos.InternalY} -> worldY={oarWorldPos.Y:F1}. " +
                    "This is a coordinate-space bug, not a ship pose; the probe is reporting DRY because every read lands outside the map.";
                if (trace != null)
                    trace.AppendLine($"  ABORT: {msg}");
                // Warns only while the shared budget lasts, then stays silent for all later
                // out-of-range calls.
                if (_saneYWarnBudget > 0 && api.Logger != null)
                {
                    _saneYWarnBudget--;
                    ModLog.Warn(api.Logger, msg);
                }
                return OarWaterProbeResult.Dry;
            }
            if (trace != null)
            {
                trace.AppendLine($"  oarWorldPos=({oarWorldPos.X:F2},{oarWorldPos.Y:F2},{oarWorldPos.Z:F2})");
                trace.AppendLine($"  ship.Pos=({hostShip.Pos.X:F2},{hostShip.Pos.Y:F2},{hostShip.Pos.Z:F2}) " +
                                  $"yaw={hostShip.Pos.Yaw * GameMath.RAD2DEG:F1}deg");
            }
            for (int i = 0; i < OutwardOffsets.Length; i++)
            {
                int dirIdx = ProbeOrder(i, hint);
                var (dx, dz, dirLabel) = OutwardOffsets[dirIdx];
                // Transforms the neighbouring cell centre and subtracts the oar centre, which
                // builds the ship's yaw into the outward direction. Only X and Z are kept and then
                // normalised.
                Vec3d targetBlock = MiniDimCoords.OffsetToWorld(
                    pos.X + 0.5 + dx, pos.InternalY + 0.5, pos.Z + 0.5 + dz,
                    hostShip.Dimension, hostShip.Pos);
                double wx = targetBlock.X - oarWorldPos.X;
                double wz = targetBlock.Z - oarWorldPos.Z;
                double wmag = Math.Sqrt(wx * wx + wz * wz);
                if (trace != null)
                    trace.AppendLine(
                        $"Dir {dirLabel}: worldOutward=({wx:F3},0,{wz:F3}) len={wmag:F3}");
                // When the transformed step has almost no horizontal length, there is no usable
                // outward direction, so that direction is skipped.
                if (wmag < 0.001)
                {
                    trace?.AppendLine("  SKIPPED (degenerate transform).");
                    continue;
                }
                var worldOutward = new Vec3d(wx / wmag, 0.0, wz / wmag);
                var (reach, rayIdx) = SweepConeForWater(api, oarWorldPos, worldOutward, carvedSet, trace);
                if (reach > best.Reach) best = new OarWaterProbeResult(reach, dirIdx, rayIdx);
                // With a hint, iteration 0 is the hinted direction. If that direction is already
                // wet, the remaining ones are not probed.
                if (hint >= 0 && i == 0 && best.IsWet)
                {
                    if (trace == null) break;
                    trace.AppendLine("  (early-out: hinted direction is wet)");
                    break;
                }
            }
        }
        else
        {
            // With no host ship, pos is used as world coordinates as given, and the offsets are
            // used unrotated as world directions.
            Vec3d oarWorldPos = new Vec3d(pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5);
            trace?.AppendLine($"  oarWorldPos=({oarWorldPos.X:F2},{oarWorldPos.Y:F2},{oarWorldPos.Z:F2}) " +
                              $"[dim-0 fallback — no hostShip]");
            for (int i = 0; i < OutwardOffsets.Length; i++)
            {
                int dirIdx = ProbeOrder(i, hint);
                var (dx, dz, _) = OutwardOffsets[dirIdx];
                var worldOutward = new Vec3d(dx, 0.0, dz);
                trace?.AppendLine(
                    $"Dir {(dx != 0 ? (dx > 0 ? "+X" : "-X") : (dz > 0 ? "+Z" : "-Z"))} world: " +
                    $"worldOutward=({worldOutward.X:F3},0,{worldOutward.Z:F3})");
                var (reach, rayIdx) = SweepConeForWater(api, oarWorldPos, worldOutward, carvedSet, trace);
                if (reach > best.Reach) best = new OarWaterProbeResult(reach, dirIdx, rayIdx);
                if (hint >= 0 && i == 0 && best.IsWet)
                {
                    if (trace == null) break;
                    trace.AppendLine("  (early-out: hinted direction is wet)");
                    break;
                }
            }
        }
        if (trace != null)
            trace.AppendLine($"  >> bestReach = {best.Reach} dir={best.DirIndex} ray={best.RayIndex} " +
                              $"({(best.IsWet ? "FUNCTIONAL" : "DRY")})");
        return best;
    }

    /// <summary>
    /// Each ray points outward by cos θ and downward by sin θ, and is sampled every 0.5 blocks from
    /// t = 0.5 to 6.0. A ray stops at a null block, a liquid block, liquid in the fluid layer under
    /// a solid block, hull-carved liquid, or a block whose top face is solid. The reach is ceil(t)
    /// at the liquid hit, so a hit at t = 2.5 gives 3. Returns (-1, -1) when no ray finds liquid.
    /// </summary>
    private static (int Reach, int RayIndex) SweepConeForWater(ICoreAPI api, Vec3d oarWorldPos,
        Vec3d outwardHorizontalDir, IReadOnlyDictionary<BlockPos, int> carvedByHost, StringBuilder trace)
    {
        IBlockAccessor ba = api?.World?.BlockAccessor;
        if (ba == null) return (-1, -1);
        int bestReach = -1;
        int bestRay = -1;
        // The int.MinValue sentinel makes sure the first sample of a ray never matches a previous
        // cell.
        BlockPos lastCell = new BlockPos(int.MinValue, int.MinValue, int.MinValue);
        BlockPos scratch = new BlockPos(0, 0, 0);
        for (int rayIdx = 0; rayIdx < ConeRayCount; rayIdx++)
        {
            double f = rayIdx / (double)(ConeRayCount - 1);
            double thetaDeg = ConeMinDegrees + f * (ConeMaxDegrees - ConeMinDegrees);
            double theta = thetaDeg * Math.PI / 180.0;
            double cosT = Math.Cos(theta);
            double sinT = Math.Sin(theta);
            // For θ = 35° and outward (1,0,0), this gives (0.819, -0.574, 0), a unit vector
            // because the outward direction is normalised.
            double dx = outwardHorizontalDir.X * cosT;
            double dy = -sinT;
            double dz = outwardHorizontalDir.Z * cosT;

            if (trace != null)
                trace.AppendLine($"  ray θ={thetaDeg:F0}° dir=({dx:F3},{dy:F3},{dz:F3})");

            // Resets per ray so that cell de-duplication does not carry over from the previous
            // ray.
            lastCell.Set(int.MinValue, int.MinValue, int.MinValue);

            bool hitSolid = false;
            const double step = 0.5;
            const int maxKeep = 6;
            for (double t = step; t <= maxKeep; t += step)
            {
                double wx = oarWorldPos.X + dx * t;
                double wy = oarWorldPos.Y + dy * t;
                double wz = oarWorldPos.Z + dz * t;
                int cellX = (int)Math.Floor(wx);
                int cellY = (int)Math.Floor(wy);
                int cellZ = (int)Math.Floor(wz);
                // Skips only repeated consecutive samples in the same cell, since lastCell holds
                // just the previous one.
                if (cellX == lastCell.X && cellY == lastCell.Y && cellZ == lastCell.Z)
                    continue;
                lastCell.Set(cellX, cellY, cellZ);
                scratch.Set(cellX, cellY, cellZ);
                // Samples are read in dimension 0, the main world where the water is, not in the
                // ship's dimension.
                scratch.SetDimension(0);
                Block block = api.World.BlockAccessor.GetBlock(scratch);
                // A null block ends the ray without recording any reach.
                if (block == null)
                {
                    if (trace != null)
                        trace.AppendLine($"    step={t:F1} cell=({cellX},{cellY},{cellZ}) -> NULL BLOCK (chunk unloaded?)");
                    hitSolid = true;
                    break;
                }
                string blockCode = block.Code?.ToString() ?? "<no-code>";
                if (block.IsLiquid())
                {
                    int wetReach = (int)Math.Ceiling(t);
                    if (wetReach > bestReach) { bestReach = wetReach; bestRay = rayIdx; }
                    if (trace != null)
                        trace.AppendLine($"    step={t:F1} cell=({cellX},{cellY},{cellZ}) -> WATER ({blockCode}) reach={wetReach}");
                    hitSolid = true;
                    break;
                }
                // For a non-air block, the fluid layer is checked too, which catches water sharing
                // a cell with another block.
                if (block.BlockId != 0)
                {
                    Block waterAtBackup = api.World.BlockAccessor.GetBlock(scratch, BlockLayersAccess.Fluid);
                    if (waterAtBackup != null && waterAtBackup.IsLiquid())
                    {
                        int waterReach = (int)Math.Ceiling(t);
                        if (waterReach > bestReach) { bestReach = waterReach; bestRay = rayIdx; }
                        if (trace != null)
                            trace.AppendLine($"    step={t:F1} cell=({cellX},{cellY},{cellZ}) -> WATER (" +
                                              $"{waterAtBackup.Code}) under {blockCode} reach={waterReach}");
                        hitSolid = true;
                        break;
                    }
                }
                // Catches cells this ship's hull has displaced: the stored id is what occupied the
                // cell before, and it counts as water if it was liquid.
                if (carvedByHost != null && carvedByHost.TryGetValue(scratch, out int carvedId) && carvedId != 0)
                {
                    Block carvedBlock = api.World.BlockAccessor.GetBlock(carvedId);
                    if (carvedBlock != null && carvedBlock.IsLiquid())
                    {
                        int carvedReach = (int)Math.Ceiling(t);
                        if (carvedReach > bestReach) { bestReach = carvedReach; bestRay = rayIdx; }
                        if (trace != null)
                            trace.AppendLine($"    step={t:F1} cell=({cellX},{cellY},{cellZ}) -> WATER " +
                                              $"(carved by own hull; was {carvedBlock.Code}) " +
                                              $"reach={carvedReach}");
                        hitSolid = true;
                        break;
                    }
                }
                // A block with a solid top face stops the ray. Blocks without one are passed
                // through.
                if (block.SideSolid[BlockFacing.UP.Index])
                {
                    if (trace != null)
                        trace.AppendLine($"    step={t:F1} cell=({cellX},{cellY},{cellZ}) -> BLOCKED ({blockCode})");
                    hitSolid = true;
                    break;
                }
                if (trace != null)
                    trace.AppendLine($"    step={t:F1} cell=({cellX},{cellY},{cellZ}) -> passthru ({blockCode})");
            }
            if (!hitSolid && trace != null)
                trace.AppendLine($"    (no water found within {6} cells)");
        }
        return (bestReach, bestRay);
    }

    /// <summary>
    /// Maps iteration n to a direction index so the hinted direction comes first and the others
    /// follow in ascending order, skipping the hint. For example, hint 2 gives 2, 0, 1, 3.
    /// </summary>
    internal static int ProbeOrder(int n, int hint)
    {
        if (hint < 0) return n;
        if (n == 0) return hint;
        if (n - 1 >= hint) return n;
        return n - 1;
    }
}
