using System;
using System.Linq;
using ProtoBuf;

namespace Seamarks.Beacon;

/// <summary>Identity for one beacon position.</summary>
[ProtoContract]
public class BeaconPosRef
{
    [ProtoMember(1)] public int X;
    [ProtoMember(2)] public int Y;
    [ProtoMember(3)] public int Z;
    [ProtoMember(4)] public int Dimension;

    public static BeaconPosRef From(Vintagestory.API.MathTools.BlockPos pos)
    {
        return new BeaconPosRef
        {
            X = pos.X,
            Y = pos.Y,
            Z = pos.Z,
            Dimension = pos.dimension
        };
    }

    public Vintagestory.API.MathTools.BlockPos ToBlockPos()
    {
        // Dimension has to be carried too, or the same X, Y, Z in another dimension would be
        // mistaken for the same beacon.
        return new Vintagestory.API.MathTools.BlockPos(X, Y, Z, Dimension);
    }
}

/// <summary>Beacon positions that no longer burn.</summary>
[ProtoContract]
public class BeaconRemovePacket
{
    [ProtoMember(1)] public BeaconPosRef[] Positions = Array.Empty<BeaconPosRef>();
}

/// <summary>
/// Whether a player is gazing.
/// </summary>
[ProtoContract]
public class BeaconGazeStatePacket
{
    [ProtoMember(1)] public bool Gazing;
}

/// <summary>
/// The whole known beacon set.
/// </summary>
[ProtoContract]
public class BeaconFullSyncPacket
{
    [ProtoMember(1)] public BeaconInfo[] Beacons = Array.Empty<BeaconInfo>();
}

/// <summary>
/// Server-config values the client has to mirror: the range bonus and
/// fall-off start of each tier.
/// </summary>
[ProtoContract]
public class BeaconTuningPacket
{
    [ProtoMember(1)] public float[] RangeBonusByTier = Array.Empty<float>();
    [ProtoMember(2)] public float[] FalloffStartFractionByTier = Array.Empty<float>();

    /// <summary>
    /// Arrays are indexed by tier number, in ByTier order.
    /// </summary>
    public static BeaconTuningPacket FromCurrent()
    {
        return new BeaconTuningPacket
        {
            RangeBonusByTier = BeaconArchetypeData.ByTier.Select(a => a.BaseIntensityRangeBonus).ToArray(),
            FalloffStartFractionByTier = BeaconArchetypeData.ByTier.Select(a => a.FalloffStartFraction).ToArray()
        };
    }

    /// <summary>
    /// Replaces the shared archetype values with the server's.
    /// </summary>
    public void ApplyToArchetypes()
    {
        // Assumes both arrays are at least as long as ByTier; a shorter packet would throw here.
        for (int i = 0; i < BeaconArchetypeData.ByTier.Length; ++i)
        {
            BeaconArchetypeData archetype = BeaconArchetypeData.ByTier[i];
            // Only range bonus and fall-off come from the server; fuel values keep their local
            // settings.
            BeaconArchetypeData.ApplyTuning(
                (BeaconTier)i,
                RangeBonusByTier[i],
                FalloffStartFractionByTier[i],
                archetype.FuelHoursPerLitre,
                archetype.MaxFuelHours,
                archetype.FuelBurnTimeMultiplier);
        }
    }
}
