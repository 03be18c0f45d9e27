using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Seamarks.Beacon.Client;

/// <summary>
/// Client-side mirror of all known beacons, plus post-fade linger so removed lanterns fully
/// dim before disappearing. Consumed by the per-block renderer and gaze watcher.
/// </summary>
public sealed class BeaconClientRegistry
{
    /// <summary>Ignition duration from <see cref="BeamTuning.IgnitionFadeSeconds"/>,
    /// converted to ms for the client's <c>ElapsedMilliseconds</c> clock.</summary>
    private static long IgnitionFadeMs =>
        (long)MathF.Max(1f, BeamTuning.IgnitionFadeSeconds * 1000f);

    /// <summary>
    /// Injected client API; every timestamp here is read from its ElapsedMilliseconds clock, so
    /// fades share one time base.
    /// </summary>
    private readonly ICoreClientAPI capi;
    private readonly Dictionary<BlockPos, BeaconInfo> beacons = new();
    /// <summary>
    /// Start time of each lit beacon's fade-in; a beacon with no entry renders at full brightness.
    /// </summary>
    private readonly Dictionary<BlockPos, long> igniteMs = new();
    /// <summary>
    /// Beacons removed server-side but still fading out; kept apart from beacons so All never lists
    /// them.
    /// </summary>
    private readonly Dictionary<BlockPos, FadingBeacon> fadingOut = new();
    /// <summary>Per-frame output for the renderer; reused to avoid allocation.</summary>
    private readonly List<RenderBeacon> renderList = new();
    /// <summary>Scratch list for <see cref="fadingOut"/> cleanup; reused to avoid allocation.</summary>
    private readonly List<BlockPos> expiredScratch = new();

    public IReadOnlyDictionary<BlockPos, BeaconInfo> All => beacons;

    public BeaconClientRegistry(ICoreClientAPI capi)
    {
        this.capi = capi;

        IClientNetworkChannel channel = capi.Network.GetChannel("seamarks");
        channel.SetMessageHandler<BeaconInfo>(OnAdd);
        channel.SetMessageHandler<BeaconRemovePacket>(OnRemove);
        channel.SetMessageHandler<BeaconFullSyncPacket>(OnFullSync);
        channel.SetMessageHandler<BeaconTuningPacket>(OnTuning);
    }

    private void OnTuning(BeaconTuningPacket packet)
    {
        packet.ApplyToArchetypes();
    }

    private void OnAdd(BeaconInfo info)
    {
        // Only a new position gets a fresh ignition time, so repeated adds for an already-known
        // beacon don't restart its fade-in.
        if (!beacons.ContainsKey(info.Pos))
        {
            igniteMs[info.Pos] = capi.World.ElapsedMilliseconds;
        }

        // Re-added before the fade finished — keep it lit and cancel the pending removal.
        beacons[info.Pos] = info;
        // A beacon re-added mid fade-out skips its fade-in, since its position is no longer in
        // beacons and a new start time is set.
        fadingOut.Remove(info.Pos);
    }

    private void OnRemove(BeaconRemovePacket packet)
    {
        long now = capi.World.ElapsedMilliseconds;
        foreach (BeaconPosRef posRef in packet.Positions)
        {
            BlockPos pos = posRef.ToBlockPos();
            // Positions this client never knew are ignored, so duplicate or stale removals do
            // nothing.
            if (beacons.TryGetValue(pos, out BeaconInfo info))
            {
                fadingOut[pos] = new FadingBeacon(info, now);
                beacons.Remove(pos);
                igniteMs.Remove(pos);
            }
        }
    }

    private void OnFullSync(BeaconFullSyncPacket packet)
    {
        // A full sync replaces all state, including any beacons still fading out, which vanish at
        // once.
        beacons.Clear();
        igniteMs.Clear();
        fadingOut.Clear();
        // Backdating by one full fade makes synced beacons start at fade 1, e.g. now 10000 with a
        // 1000 ms fade gives start 9000.
        long synced = capi.World.ElapsedMilliseconds - IgnitionFadeMs;  // already lit on join
        foreach (BeaconInfo info in packet.Beacons)
        {
            beacons[info.Pos] = info;
            igniteMs[info.Pos] = synced;
        }
    }

    /// <summary>
    /// Beacons to render this frame. Each entry carries its current
    /// <see cref="RenderBeacon.Fade"/> for the ignition/extinguish ramps.
    /// </summary>
    public IReadOnlyList<RenderBeacon> RenderBeacons()
    {
        long now = capi.World.ElapsedMilliseconds;
        renderList.Clear();

        foreach ((BlockPos pos, BeaconInfo info) in beacons)
        {
            // Fade-in ramps linearly, e.g. 250 ms into a 1000 ms fade gives 0.25; it is clamped so
            // it never goes past 1.
            float fade = igniteMs.TryGetValue(pos, out long start)
                ? GameMath.Clamp((now - start) / (float)IgnitionFadeMs, 0f, 1f)
                : 1f;
            renderList.Add(new RenderBeacon(info, fade));
        }

        // Beacons that are gone server-side but still dimming back to unlit — drop them once their
        // fade has run its full course.
        expiredScratch.Clear();
        foreach ((BlockPos pos, FadingBeacon fading) in fadingOut)
        {
            // Fade-out mirrors the fade-in, e.g. 250 ms after removal with a 1000 ms fade gives
            // 0.75.
            float fade = 1f - (float)(now - fading.ExtinguishMs) / IgnitionFadeMs;
            if (fade <= 0f)
            {
                expiredScratch.Add(pos);
            }
            else
            {
                renderList.Add(new RenderBeacon(fading.Info, fade));
            }
        }

        // Removal waits until the loop ends, because removing from a dictionary during foreach
        // throws.
        foreach (BlockPos pos in expiredScratch)
        {
            fadingOut.Remove(pos);
        }

        return renderList;
    }

    private readonly record struct FadingBeacon(BeaconInfo Info, long ExtinguishMs);

    public readonly record struct RenderBeacon(BeaconInfo Info, float Fade);
}
