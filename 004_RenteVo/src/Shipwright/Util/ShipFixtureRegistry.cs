using System.Collections.Generic;

namespace RenteVo.Shipwright.Util;

/// <summary>
/// Process-wide registry of live <c>BlockEntityFixtureAnchor</c> BEs by ship id.
/// </summary>
public static class ShipFixtureRegistry
{
    /// <summary>
    /// Keyed by ship id; each list holds distinct anchors in registration order. Not synchronized,
    /// so callers must stay on one thread.
    /// </summary>
    private static readonly Dictionary<int, List<Fixtures.BlockEntityFixtureAnchor>> _anchors = new Dictionary<int, List<Fixtures.BlockEntityFixtureAnchor>>();

    /// <summary>
    /// Shared empty result for unknown ids; callers get it as read-only and must not cast it back
    /// to a List and add to it.
    /// </summary>
    private static readonly List<Fixtures.BlockEntityFixtureAnchor> _empty = new List<Fixtures.BlockEntityFixtureAnchor>();

    /// <summary>
    /// Registers a fixture anchor BE under a ship id. Ids of 0 or less and
    /// null anchors are ignored; an anchor is registered only once.
    /// </summary>
    public static void RegisterAnchor(int subDimensionId, Fixtures.BlockEntityFixtureAnchor anchor)
    {
        if (subDimensionId <= 0 || anchor == null) return;
        if (!_anchors.TryGetValue(subDimensionId, out var list))
        {
            list = new List<Fixtures.BlockEntityFixtureAnchor>();
            _anchors[subDimensionId] = list;
        }
        // Contains is a linear reference check, so repeated registration of the same BE is
        // harmless but costs O(anchors per ship).
        if (!list.Contains(anchor))
            list.Add(anchor);
    }

    /// <summary>
    /// Removes a fixture anchor BE from a ship id; drops the ship's entry once
    /// it has no anchors left.
    /// </summary>
    public static void UnregisterAnchor(int subDimensionId, Fixtures.BlockEntityFixtureAnchor anchor)
    {
        if (subDimensionId <= 0 || anchor == null) return;
        if (!_anchors.TryGetValue(subDimensionId, out var list)) return;
        list.Remove(anchor);
        // Dropping the empty list keeps GetAnchors returning the shared empty list rather than a
        // stale empty one.
        if (list.Count == 0) _anchors.Remove(subDimensionId);
    }

    /// <summary>
    /// Look up ALL fixture anchor BEs currently registered for a given
    /// ship id. Returns an empty list if none are registered.
    /// </summary>
    public static IReadOnlyList<Fixtures.BlockEntityFixtureAnchor> GetAnchors(int subDimensionId)
    {
        // Returns the live list, not a copy; registering or unregistering while a caller
        // enumerates it will throw.
        return _anchors.TryGetValue(subDimensionId, out var list) ? list : _empty;
    }
}
