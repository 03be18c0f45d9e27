using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Seamarks.Beacon.Client;

/// <summary>
/// Client-side gaze watcher. Polls the local player's view against all
/// known beacons every 100ms; when the gaze test flips, sends a
/// <see cref="BeaconGazeStatePacket"/> to the server.
/// </summary>
/// <remarks>
/// The gaze test is a cone from the eye + line-of-sight via a ray march (so walls
/// between the player and beacon kill the gaze).
/// <para>
/// Stop is debounced: the verdict must test false for several consecutive polls
/// before the gaze-stop is sent.
/// </para>
/// </remarks>
public sealed partial class BeaconGazeWatcher : IDisposable
{
    private const int PollIntervalMs = 100;
    private const float GazeRangeFraction = 0.25f;
    /// <summary>
    /// Gaze range is a quarter of 30 blocks, i.e. 7.5 blocks.
    /// </summary>
    private const float GazeRangeBlocks = 30f * GazeRangeFraction;

    /// <summary>Consecutive negative results before broadcasting gaze-stop.</summary>
    private const int StopDebounceTicks = 3;

    private readonly ICoreClientAPI capi;
    private readonly BeaconClient client;
    private readonly IClientNetworkChannel channel;
    private readonly long listenerId;
    /// <summary>
    /// Last state sent to the server; a packet goes out only when this changes.
    /// </summary>
    private bool wasGazing;
    /// <summary>
    /// Count of negative polls in a row while gazing, reset by any positive poll.
    /// </summary>
    private int notGazingStreak;

    public BeaconGazeWatcher(ICoreClientAPI capi, BeaconClient client)
    {
        this.capi = capi;
        this.client = client;
        this.channel = capi.Network.GetChannel("seamarks");

        listenerId = capi.Event.RegisterGameTickListener(CheckGaze, PollIntervalMs);
    }

    private void CheckGaze(float dt)
    {
        bool isLooking = IsLookingAtLitLantern();

        if (isLooking)
        {
            notGazingStreak = 0;

            // Already gazing and still gazing: nothing to send.
            if (wasGazing)
            {
                return;
            }
        }
        else
        {
            // Not gazing before or now: nothing to send, and the streak stays untouched.
            if (!wasGazing)
            {
                return;
            }

            // Require a few consecutive negatives before sending gaze-stop — smooths
            // over single-tick mouse jitter at the cone edge.
            if (++notGazingStreak < StopDebounceTicks)
            {
                return;
            }
        }

        // Reached only on a real flip: an immediate start, or a stop after StopDebounceTicks
        // negatives in a row.
        wasGazing = isLooking;

        // Update the client-local gaze state BEFORE the network packet, so the change
        // takes effect on this frame rather than waiting for the server round trip.
        BeaconGaze.SetGazing(capi.World.Player?.Entity, isLooking);

        // Sent only on transitions, so at most one packet per flip rather than one per 100 ms
        // poll.
        channel.SendPacket(new BeaconGazeStatePacket { Gazing = isLooking });
    }

    /// <summary>
    /// Iterates all known oil lamp beacons and returns true if any one passes
    /// <see cref="Evaluate"/>. Used for both the start and stop tests in <see cref="CheckGaze"/>.
    /// </summary>
    private bool IsLookingAtLitLantern()
    {
        EntityPlayer player = capi.World.Player?.Entity;
        if (player is null)
        {
            return false;
        }

        // The registry's live dictionary is read here; beacons only fading out are never in it, so
        // they never count as gazed at.
        IReadOnlyDictionary<BlockPos, BeaconInfo> snapshot = client.Registry.All;
        if (snapshot.Count == 0)
        {
            return false;
        }

        Vec3d cameraPos = player.CameraPos;
        Vec3f viewVector = EntityPos.GetViewVector(capi.Input.MousePitch, capi.Input.MouseYaw);

        foreach (BeaconInfo info in snapshot.Values)
        {
            // Only oil lamps count toward gaze.
            if (info.Tier != BeaconTier.OilLamp)
            {
                continue;
            }

            if (Evaluate(info, cameraPos, viewVector).Verdict)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// World-frame offset from the camera to the centre of the lantern's block.
    /// </summary>
    private static Vec3d OffsetFromCamera(BlockPos pos, Vec3d camPos) => new Vec3d(
        pos.X + 0.5 - camPos.X,
        pos.Y + 0.5 - camPos.Y,
        pos.Z + 0.5 - camPos.Z
    );

    /// <summary>
    /// Diagnostic snapshot of the gaze components for the nearest known oil lamp.
    /// </summary>
    public string DescribeNearestLamp()
    {
        EntityPlayer player = capi.World.Player?.Entity;
        if (player is null)
        {
            return "No local player entity.";
        }

        // Find the nearest known OilLamp beacon.
        BeaconInfo nearest = null;
        // Starts at the maximum so the first oil lamp always becomes nearest; it stays null if
        // none exists.
        double nearestSq = double.MaxValue;
        Vec3d camPos = player.CameraPos;
        foreach (BeaconInfo info in client.Registry.All.Values)
        {
            if (info.Tier != BeaconTier.OilLamp)
            {
                continue;
            }

            Vec3d off = OffsetFromCamera(info.Pos, camPos);
            double sq = off.LengthSq();
            if (sq < nearestSq)
            {
                nearestSq = sq;
                nearest = info;
            }
        }

        if (nearest is null)
        {
            return $"No OilLamp beacon known to this client (registry has {client.Registry.All.Count} beacon(s) total - server only sends beacons within max range).";
        }

        Vec3f viewVector = EntityPos.GetViewVector(capi.Input.MousePitch, capi.Input.MouseYaw);
        GazeCheck result = Evaluate(nearest, camPos, viewVector);
        // The burning state is joined into the verdict only in this diagnostic text.
        bool isBurning = nearest.IsBurning(capi.World.Calendar.TotalHours);

        return $"Nearest OilLamp @ {nearest.Pos}: "
             + $"dist={result.DistanceBlocks:0.0}/{GazeRangeBlocks:0.#} blocks (ok={result.WithinRange}), "
             + $"angle={result.AngleDeg:0.0}/45 deg (ok={result.WithinCone}), "
             + $"lineOfSight={result.HasLineOfSight}, "
             + $"glare={result.GlarePresent} (prism={nearest.HasPrism}), "
             + $"isBurning={isBurning}, currentlyGazing={wasGazing}, "
             + $"verdict={result.Verdict && isBurning}";
    }

    /// <summary>
    /// Cosine of a quarter of pi, a 45 degree half-angle for the view cone.
    /// </summary>
    private static readonly float GazeMaxAngleCos = MathF.Cos(GameMath.PIHALF / 2);

    /// <summary>Pure gaze-component check; orchestration stays in <see cref="IsLookingAtLitLantern"/>.</summary>
    private readonly record struct GazeCheck(
        double DistanceBlocks,
        double AngleDeg,
        bool Inside,
        bool WithinRange,
        bool WithinCone,
        bool HasLineOfSight,
        bool Verdict,
        bool GlarePresent
    );

    /// <summary>
    /// Ray march from the player's camera to the lantern centre, checking
    /// for any block with a solid side in-between. Returns false on the first
    /// such hit. Samples at quarter-block steps.
    /// </summary>
    private bool HasLineOfSight(Vec3d camPos, BlockPos beaconPos)
    {
        double dx = beaconPos.X + 0.5 - camPos.X;
        double dy = beaconPos.Y + 0.5 - camPos.Y;
        double dz = beaconPos.Z + 0.5 - camPos.Z;
        double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        // A camera inside the lantern centre counts as a clear view and avoids a divide by zero in
        // t.
        if (length < 1e-6)
        {
            return true;
        }

        const double stride = 0.25;
        // Whole quarter-block steps, e.g. a length of 10 gives 40 steps.
        int steps = (int)(length / stride);

        IBlockAccessor blocks = capi.World.BlockAccessor;
        var cursor = new BlockPos(beaconPos.dimension);
        // Starting at 1 skips the camera's own cell; stopping before steps never samples the
        // target point itself.
        for (int s = 1; s < steps; s++)
        {
            double t = s * stride / length;
            cursor.Set(
                (int)Math.Floor(camPos.X + dx * t),
                (int)Math.Floor(camPos.Y + dy * t),
                (int)Math.Floor(camPos.Z + dz * t)
            );
            // Skip the lantern's own cell so it doesn't block its own gaze.
            if (cursor.X == beaconPos.X && cursor.Y == beaconPos.Y && cursor.Z == beaconPos.Z)
            {
                continue;
            }

            // Any solid side on a sampled block blocks the view, even if it doesn't face the ray.
            if (blocks.GetBlock(cursor).SideSolid.Any)
            {
                return false;
            }
        }

        return true;
    }

    public void Dispose()
    {
        // The tick listener holds a reference to this watcher and keeps polling until it is
        // unregistered.
        capi.Event.UnregisterGameTickListener(listenerId);
        GC.SuppressFinalize(this);
    }
}
