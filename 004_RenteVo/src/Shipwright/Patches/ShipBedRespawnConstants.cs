using System.Collections.Concurrent;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Keys and constants for the ship-bed respawn attribute tree, plus the
/// per-player mount-start register.
/// </summary>
internal static class ShipBedRespawnConstants
{
    internal const string RespawnTreeKey = "raBedRespawn";
    internal const string KeySubDimId = "subDimId";
    internal const string KeyLocalX = "localX";
    internal const string KeyLocalY = "localY";
    internal const string KeyLocalZ = "localZ";
    internal const string KeyFacing = "facing";
    internal const string KeySetAtCalendar = "setAtCalendar";
    /// <summary>
    /// Sub-dim ids at or above this count as mini-dimensions; the audio and animation patches
    /// compare against this value.
    /// </summary>
    internal const int MiniDimSubIdThreshold = 1000000;
    internal const int OriginShift = 8192;
    internal const int SubDimStride = 16384;

    /// <summary>
    /// Keyed by player uid, and concurrent so access from several threads is allowed.
    /// </summary>
    internal static readonly ConcurrentDictionary<string, double> MountStartByPlayerUid = new();
}
