using HarmonyLib;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Common;

namespace RenteVo.Shipwright.Patches;

// Replaces BlockAccessorMovable.GetRenderOffset for registered ships so the
// deck blocks render at the ship's pose.
//
// Diagnostic counter pattern: `public static long X; X++` only -- no
// logging, no allocations on this per-render-tick path. ShardASampleReads /
// ShardASampleUnderruns record whether the Lerped path got a sample from the
// smoothing behavior or fell through to the ship entity's Pos.
[HarmonyPatch(typeof(BlockAccessorMovable), "GetRenderOffset")]
public static class GetRenderOffsetSubBlockPostfix
{
    /// <summary>Diagnostic: count of Prefix calls in Lerped mode that ran past the null guards.</summary>
    public static long LerpedFireCount;

    /// <summary>Diagnostic: count of Prefix calls in TickAligned mode that ran past the null guards.</summary>
    public static long TickAlignedFireCount;

    /// <summary>Diagnostic: count of Prefix calls that BAILED at the ship null guard (distinguishes "not firing" from "firing but no ship resolved").</summary>
    public static long NoShipBailCount;

    /// <summary>Diagnostic: count of behavior.TryGetLerpedPos attempts on the Lerped path (only counted when a smoothing behavior is present).</summary>
    public static long ShardASampleReads;

    /// <summary>Diagnostic: count of behavior.TryGetLerpedPos attempts that returned false, so the Prefix fell through to the ship entity's Pos.</summary>
    public static long ShardASampleUnderruns;

    /// <summary>Reset all diagnostic counters.</summary>
    public static void ResetDiagnostics()
    {
        LerpedFireCount = 0;
        TickAlignedFireCount = 0;
        NoShipBailCount = 0;
        ShardASampleReads = 0;
        ShardASampleUnderruns = 0;
    }

    /// <summary>
    /// Returning false skips vanilla GetRenderOffset entirely, so __result must be fully set on
    /// every path that returns false.
    /// </summary>
    [HarmonyPrefix]
    public static bool Prefix(BlockAccessorMovable __instance, ref FastVec3d __result)
    {
        // No ship registered for this sub-dimension (or not yet initialised):
        // let vanilla compute the offset.
        EntityChunkyShip ship = ShipRenderAnchorRegistry.Lookup(__instance.subDimensionId);
        // Ship.Api is null before the entity is initialised. Reading World or Pos then is not
        // relied on, so vanilla handles the offset.
        if (ship == null || ship.Api == null)
        {
            NoShipBailCount++;
            return true;
        }
        // Not ship-relevant; letting vanilla compute is correct.
        if (__instance.TrackSelection) { return true; }

        int subDimId = __instance.subDimensionId;
        // Undoes the slab placement encoded in the id. The column is id % 4096 and the row is id /
        // 4096, each 16384 blocks wide, plus an 8192 centring shift. For example, id 4097 gives
        // xOffset = -1*16384-8192 = -24576 and zOffset = -24576.
        double xOffset = -(subDimId % 4096) * 16384.0 - 8192.0;
        // Y has no per-id term; every slab shares the same -8192 vertical shift.
        double yOffset = -8192.0;
        double zOffset = -(subDimId / 4096) * 16384.0 - 8192.0;

        // Branch on shipwright pose mode:
        //  - TickAligned: use the mini-dimension's CurrentPos.
        //  - Lerped: sample the smoothing behavior for the interpolated pose,
        //    falling back to the ship entity's Pos when no sample is available.
        double x; double y; double z;
        if (ShipwrightPoseConfig.Mode == ShipwrightPoseConfig.PoseMode.TickAligned)
        {
            TickAlignedFireCount++;
            EntityPos cp = __instance.CurrentPos;
            x = cp.X; y = cp.Y; z = cp.Z;
        }
        else
        {
            LerpedFireCount++;
            EntityBehaviorShipVisualSmoothing smoothing = ShipRenderAnchorRegistry.LookupSmoothing(subDimId);
            // A sample is taken at the world's elapsed milliseconds; lerpedYaw is read but not
            // used, so only translation follows the smoothed pose.
            if (smoothing != null && smoothing.TryGetLerpedPos(ship.World.ElapsedMilliseconds, out Vec3d lerpedPos, out float lerpedYaw))
            {
                ShardASampleReads++;
                x = lerpedPos.X; y = lerpedPos.Y; z = lerpedPos.Z;
            }
            else
            {
                // Reads are counted only when a behavior exists, so ShardASampleUnderruns /
                // ShardASampleReads is the miss ratio for smoothed ships alone.
                if (smoothing != null)
                {
                    ShardASampleReads++;
                    ShardASampleUnderruns++;
                }
                x = ship.Pos.X; y = ship.Pos.Y; z = ship.Pos.Z;
            }
        }

        __result = new FastVec3d(xOffset + x, yOffset + y, zOffset + z);
        return false;
    }
}
