/*
 * Holds a beacon's beam settings (count, widths, colors and heading) and its mechanical-drive
 * state, saves them to tree attributes and copies them into BeaconInfo through Contribute. Each
 * setter clamps its input and calls MarkStateChanged on the beacon. The drive counts as active
 * when the manual toggle is on or when the power network in the block below turns fast enough.
 * While the beacon burns on the server, a listener checks once a second and marks the state
 * changed only when that active flag flips. The per-beam arrays use -1 to mean "not set", and
 * Contribute passes them only when at least one slot is set.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent.Mechanics;

namespace Seamarks.Beacon;

public class BEBehaviorBeaconBeam : BEBehaviorBeacon, IBeaconInfoContributor, IBeaconBurnListener
{
    /// <summary>
    /// These limits feed the setters' clamps; the beam numbers passed to SetBeamWidth and
    /// SetBeamColor are 1-based and run up to MaxBeamCount.
    /// </summary>
    public const int MinBeamCount = 1, MaxBeamCount = 3;
    public const float MinBeamWidthDeg = 4f, MaxBeamWidthDeg = 90f;

    private const float MechanicalSpeedThreshold = 0.001f;
    /// <summary>
    /// The heading snaps to eighths of a full turn, that is 45 degrees.
    /// </summary>
    private const float HeadingStepRad = MathF.PI / 4f;

    public int BeamCount => beamCount;
    public float BeamWidthDeg => beamWidthDeg;
    public float HeadingRad => headingRad;

    /// <summary>
    /// The sign of the speed is ignored, so a shaft turning either way above the threshold counts
    /// as driving the beam.
    /// </summary>
    public bool IsMechanicallyActive =>
        manualMechanicalOverride || MathF.Abs(ShaftBelowSpeed()) > MechanicalSpeedThreshold;

    private int beamCount = 1;
    private float beamWidthDeg = 16f;
    private float headingRad = 0f;

    /// <summary>
    /// Slots are 0-based per beam; a value of -1 means that beam uses the default color.
    /// </summary>
    private readonly int[] beamRGBs = new int[MaxBeamCount];
    /// <summary>
    /// A slot holding NotSet, or any value of 0 or less as HasWidthOverride checks it, means that
    /// beam uses beamWidthDeg.
    /// </summary>
    private readonly float[] beamWidthsDeg = new float[MaxBeamCount];
    private const float NotSet = -1f;

    private bool manualMechanicalOverride;
    /// <summary>
    /// Holds the last drive state that triggered MarkStateChanged, and the tick compares against it
    /// to find a start or a stop.
    /// </summary>
    private bool lastPushedMechanicallyActive;

    /// <summary>
    /// Zero means no tick listener is registered.
    /// </summary>
    private long mechListenerId;

    public BEBehaviorBeaconBeam(BlockEntity blockentity) : base(blockentity)
    {
        // A new behavior starts with no overrides; FromTreeAttributes later overwrites every slot.
        System.Array.Fill(beamRGBs, -1);
        System.Array.Fill(beamWidthsDeg, NotSet);
    }

    private float ShaftBelowSpeed()
    {
        // A missing API, block entity below, behavior or network each falls through to a speed of
        // 0.
        float? speed = Api?.World.BlockAccessor.GetBlockEntity(Pos.DownCopy())
            ?.GetBehavior<BEBehaviorMPBase>()?.Network?.Speed;
        return speed ?? 0f;
    }

    public void Contribute(BeaconInfo info)
    {
        info.HeadingRad = headingRad;
        info.MechanicalActive = IsMechanicallyActive;
        info.BeamCount = beamCount;
        info.BeamWidthDeg = beamWidthDeg;
        // The arrays are cloned so BeaconInfo never shares this behavior's arrays; null tells the
        // consumer there is no per-beam override at all.
        info.BeamColors = HasOverride(beamRGBs, -1) ? (int[])beamRGBs.Clone() : null;
        info.BeamWidthsDeg = HasWidthOverride() ? (float[])beamWidthsDeg.Clone() : null;
    }

    private static bool HasOverride(int[] slots, int unset)
    {
        foreach (int c in slots) if (c != unset) return true;
        return false;
    }

    private bool HasWidthOverride()
    {
        // The test is w > 0 rather than w != NotSet, so any non-positive width counts as unset.
        foreach (float w in beamWidthsDeg) if (w > 0f) return true;
        return false;
    }

    public int SetBeamCount(int count)
    {
        // For example 5 becomes 3 and 0 becomes 1. The per-beam slots beyond the new count are
        // kept as they are.
        beamCount = GameMath.Clamp(count, MinBeamCount, MaxBeamCount);
        Beacon.MarkStateChanged();
        return beamCount;
    }

    public float SetAllBeamWidths(float deg)
    {
        beamWidthDeg = GameMath.Clamp(deg, MinBeamWidthDeg, MaxBeamWidthDeg);
        // Clearing every per-beam width makes the new uniform width apply to all beams.
        System.Array.Fill(beamWidthsDeg, NotSet);
        Beacon.MarkStateChanged();
        return beamWidthDeg;
    }

    public float SetBeamWidth(int beamNumber, float deg)
    {
        // Out-of-range beam numbers clamp, so 0 writes slot 0 and 7 writes slot 2.
        int i = GameMath.Clamp(beamNumber, 1, MaxBeamCount) - 1;
        beamWidthsDeg[i] = GameMath.Clamp(deg, MinBeamWidthDeg, MaxBeamWidthDeg);
        Beacon.MarkStateChanged();
        return beamWidthsDeg[i];
    }

    public int SetBeamColor(int beamNumber, int packed)
    {
        int i = GameMath.Clamp(beamNumber, 1, MaxBeamCount) - 1;
        // A negative value clears the override to -1; otherwise only the low 24 bits are kept, so
        // 0x7F123456 is stored as 0x123456.
        beamRGBs[i] = packed < 0 ? -1 : (packed & 0xFFFFFF);
        Beacon.MarkStateChanged();
        return beamRGBs[i];
    }

    public void OnBurnStateChanged(bool burning)
    {
        // Tick listeners run only on the server; the client ignores burn changes here.
        if (Api?.Side != EnumAppSide.Server) return;

        // The baseline is taken just before the listener starts, so a shaft already turning at
        // ignition doesn't cause an extra state push on the first tick.
        if (burning && mechListenerId == 0)
            lastPushedMechanicallyActive = IsMechanicallyActive;

        ReconcileListener(ref mechListenerId, burning, CheckMechanicalStateChanged);
    }


    public void SetHeadingFacingPlayer(IPlayer byPlayer)
    {
        double dx = byPlayer.Entity.Pos.X - Pos.X;
        double dz = byPlayer.Entity.Pos.Z - Pos.Z;
        // Atan2(dx, dz) measures the angle from +Z toward +X, and dividing by the step and
        // rounding snaps it. For example dx=1, dz=0.2 gives 1.373 rad, which is 1.75 steps,
        // rounded to 2 steps, or π/2.
        headingRad = MathF.Round((float)System.Math.Atan2(dx, dz) / HeadingStepRad)
                     * HeadingStepRad;
        Beacon.MarkStateChanged();
    }


    public void ToggleMechanical()
    {
        manualMechanicalOverride = !manualMechanicalOverride;
        // Re-baselining here stops the tick listener from pushing the same change a second time.
        lastPushedMechanicallyActive = IsMechanicallyActive;
        Beacon.MarkStateChanged();
    }

    // While burning, pushes a state update whenever the mechanical drive starts or stops.
    private void CheckMechanicalStateChanged(float dt)
    {
        bool now = IsMechanicallyActive;
        if (now == lastPushedMechanicallyActive) return;
        lastPushedMechanicallyActive = now;
        Beacon.MarkStateChanged();
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        tree.SetFloat("headingRad", headingRad);
        // Only the manual override is saved under this key; the state that comes from the shaft is
        // always recomputed.
        tree.SetBool("mechanicalActive", manualMechanicalOverride);
        tree.SetInt("beamCount", beamCount);
        tree.SetFloat("beamWidthDeg", beamWidthDeg);
        for (int i = 0; i < beamRGBs.Length; i++)
            tree.SetInt("beamColor" + i, beamRGBs[i]);
        for (int i = 0; i < beamWidthsDeg.Length; i++)
            tree.SetFloat("beamWidth" + i, beamWidthsDeg[i]);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        headingRad = tree.GetFloat("headingRad", 0f);
        manualMechanicalOverride = tree.GetBool("mechanicalActive", false);
        // The count isn't clamped on load; the defaults match the field initializers.
        beamCount = tree.GetInt("beamCount", 1);
        beamWidthDeg = tree.GetFloat("beamWidthDeg", 16f);
        for (int i = 0; i < beamRGBs.Length; i++)
            beamRGBs[i] = tree.GetInt("beamColor" + i, -1);
        for (int i = 0; i < beamWidthsDeg.Length; i++)
            beamWidthsDeg[i] = tree.GetFloat("beamWidth" + i, NotSet);
    }
}
