using System;

namespace RenteVo.Anchor;

/// <summary>
/// Anchor lifecycle events raised by the network registry: placed (new or reactivated), removed
/// (picked up) and destroyed (ruined).
/// </summary>
public static class AnchorEvents
{
    public static event Action<AnchorRecord> Placed;
    public static event Action<AnchorRecord> Removed;
    public static event Action<AnchorRecord> Destroyed;

    public static void RaisePlaced(AnchorRecord record) => Placed?.Invoke(record);
    public static void RaiseRemoved(AnchorRecord record) => Removed?.Invoke(record);
    public static void RaiseDestroyed(AnchorRecord record) => Destroyed?.Invoke(record);

    /// <summary>Drops every subscriber, so a reload starts with none.</summary>
    public static void Reset()
    {
        Placed = null;
        Removed = null;
        Destroyed = null;
    }
}
