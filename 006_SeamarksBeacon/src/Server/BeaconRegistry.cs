using System;
using System.Collections.Generic;
using Vintagestory.API.MathTools;

namespace Seamarks.Beacon.Server;

/// <summary>
/// Server-side authoritative store of placed beacons. Keyed by block position.
/// Visibility/placement subsystems hook into the events.
/// </summary>
public sealed class BeaconRegistry
{
    /// <summary>
    /// Keyed by BlockPos value equality, so a second Upsert at the same position replaces the
    /// earlier beacon rather than adding one.
    /// </summary>
    private readonly Dictionary<BlockPos, BeaconInfo> beacons = new Dictionary<BlockPos, BeaconInfo>();

    public IReadOnlyDictionary<BlockPos, BeaconInfo> All => beacons;

    public event Action<BeaconInfo> BeaconAddedOrChanged;
    public event Action<BlockPos> BeaconRemoved;

    public void Upsert(BeaconInfo info)
    {
        beacons[info.Pos] = info;
        // Raised on every Upsert, including a reload of an unchanged beacon, so handlers must
        // tolerate repeats.
        BeaconAddedOrChanged?.Invoke(info);
    }

    public void Remove(BlockPos pos)
    {
        // Fires BeaconRemoved only when an entry actually existed; removing an unknown position is
        // a silent no-op.
        if (beacons.Remove(pos))
        {
            BeaconRemoved?.Invoke(pos);
        }
    }

    public bool TryGet(BlockPos pos, out BeaconInfo info) => beacons.TryGetValue(pos, out info);
}
