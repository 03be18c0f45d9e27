/*
 * Turns a rowing cadence phase into oar sweep and dip angles, and maps directions onto indices of
 * OarWaterProbe.OutwardOffsets. Callers get cardinal indices for the boat's forward direction and
 * for the oar's outward side, combine them with SideSign, then pass that sign and the current
 * phase to Pose.
 */
using System;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Fixtures;

public static class OarStrokeAnimator
{
    public const float SweepAmplitudeRadians = 35f * (float)Math.PI / 180f;

    public const float DipAmplitudeRadians = 20f * (float)Math.PI / 180f;

    public const double RecoveryFraction = 0.76;

    public const float PivotHeightBlocks = 0.5f;

    public const double MinHorizontalMagnitude = 1e-6;

    /// <summary>
    /// Takes the offset that DormantAssemblyData.RotatePlacementOffset returns for (1, 0) at this
    /// rotation and raises it 0.5 blocks, the same value as PivotHeightBlocks.
    /// </summary>
    public static Vec3d Pivot(int placementRotation)
    {
        var (argRotX, argRotZ) = RenteVo.Idol.DormantAssemblyData.RotatePlacementOffset(1, 0, placementRotation);
        return new Vec3d(argRotX, 0.5, argRotZ);
    }

    /// <summary>
    /// Snaps the vector to its larger horizontal axis, with X winning ties, so (0.7, y, -0.7) gives
    /// the +X entry. Returns -1 when both X and Z are under MinHorizontalMagnitude, or when the
    /// table has no matching entry.
    /// </summary>
    public static int HorizontalCardinalIndex(Vec3d axis)
    {
        double absX = Math.Abs(axis.X);
        double absZ = Math.Abs(axis.Z);
        if (absX < MinHorizontalMagnitude && absZ < MinHorizontalMagnitude) return -1;
        return absX >= absZ
            ? IndexOfCardinal(axis.X >= 0 ? 1 : -1, 0)
            : IndexOfCardinal(0, axis.Z >= 0 ? 1 : -1);
    }

    public static int ForwardCardinalIndex(RenteVo.Systems.BowDirection bow) => bow switch
    {
        RenteVo.Systems.BowDirection.North => IndexOfCardinal(0, -1),
        RenteVo.Systems.BowDirection.East => IndexOfCardinal(1, 0),
        RenteVo.Systems.BowDirection.West => IndexOfCardinal(-1, 0),
        _ => IndexOfCardinal(0, 1),
    };

    /// <summary>
    /// Returns the sign of the vertical cross product of the two offsets. Forward (0, -1) with oar
    /// (1, 0) gives 0*0 - (-1)*1 = 1, oar (-1, 0) gives -1, and parallel directions give 0, which
    /// Pose treats as rest.
    /// </summary>
    public static int SideSign(int forwardDirIndex, int oarDirIndex)
    {
        if (!IsValidCardinal(forwardDirIndex) || !IsValidCardinal(oarDirIndex)) return 0;
        var (fx, fz, _) = OarWaterProbe.OutwardOffsets[forwardDirIndex];
        var (ox, oz, _) = OarWaterProbe.OutwardOffsets[oarDirIndex];
        return Math.Sign(fx * oz - fz * ox);
    }

    public static OarStrokePose Pose(double phase, int sideSign)
    {
        if (sideSign == 0 || phase < 0.0 || phase >= 1.0) return OarStrokePose.Rest;

        float sweepMax = -SweepAmplitudeRadians * sideSign;

        if (OarCadence.IsInDrive(phase))
        {
            // The drive eases the sweep from 0 to sweepMax with no dip: phase about 0.68 gives u =
            // 0 and 0.92 gives u = 1.
            double u = (phase - 0.6799999999999999) / 0.24;
            return new OarStrokePose((float)(sweepMax * Smoothstep(u)), 0f);
        }

        // Outside the drive, recovery runs from 0.92 across the wrap back to 0.68. Phase 0.92
        // gives v = 0, phase 0 gives 0.08 / 0.76 ≈ 0.105, and 0.68 gives v = 1, so the sweep
        // returns to 0 while the dip arches to its peak at v = 0.5.
        double v = phase >= 0.9199999999999999
            ? (phase - 0.9199999999999999) / RecoveryFraction
            : (phase + 0.08000000000000007) / RecoveryFraction;

        return new OarStrokePose(
            (float)(sweepMax * (1.0 - Smoothstep(v))),
            (float)(DipAmplitudeRadians * Math.Sin(Math.PI * v)));
    }

    private static double Smoothstep(double x)
    {
        if (x <= 0.0) return 0.0;
        if (x >= 1.0) return 1.0;
        return x * x * (3.0 - 2.0 * x);
    }

    private static int IndexOfCardinal(int dx, int dz)
    {
        for (int i = 0; i < OarWaterProbe.OutwardOffsets.Length; i++)
        {
            var (ox, oz, _) = OarWaterProbe.OutwardOffsets[i];
            if (ox == dx && oz == dz) return i;
        }
        return -1;
    }

    private static bool IsValidCardinal(int dirIndex)
        => dirIndex >= 0 && dirIndex < OarWaterProbe.OutwardOffsets.Length;
}
