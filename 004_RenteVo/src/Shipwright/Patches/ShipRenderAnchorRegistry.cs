using System;
using System.Collections.Generic;
using HarmonyLib;
using RenteVo.Shipwright.Behaviors;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Maps a sub-dimension id to the ship whose deck lives there. The dictionaries are plain and
/// unlocked, so every caller must be on the same thread as the render path that reads them.
/// </summary>
public static class ShipRenderAnchorRegistry
{
    private static readonly Dictionary<int, EntityChunkyShip> bySubDimId = new Dictionary<int, EntityChunkyShip>();
    // Sibling cache for the ship's visual-smoothing behavior, keyed by
    // subDimId. Filled lazily by LookupSmoothing (one GetBehavior<T>() per
    // subDimId rather than per render tick) and evicted alongside the
    // bySubDimId entry on Unregister.
    private static readonly Dictionary<int, EntityBehaviorShipVisualSmoothing> bySmoothingBehavior = new Dictionary<int, EntityBehaviorShipVisualSmoothing>();

    public static void Register(int subDimId, EntityChunkyShip ship)
    {
        // Overwrites any earlier entry for the id. A stale smoothing cache entry for the same id
        // is not cleared here, only in Unregister.
        bySubDimId[subDimId] = ship;
    }

    public static void Unregister(int subDimId)
    {
        // Invalidate the smoothing-behavior lookup cache too, so the next
        // render tick against this subDimId re-enters LookupSmoothing's slow
        // path (a recycled subDimId may belong to a different ship).
        bySubDimId.Remove(subDimId);
        // Both maps must be evicted together. Otherwise LookupSmoothing would keep returning the
        // old ship's behavior, because it checks the cache before bySubDimId.
        bySmoothingBehavior.Remove(subDimId);
    }

    /// <summary>
    /// Hot path — do not log here. Returns null if no ship is registered for
    /// the given subDimId.
    /// </summary>
    public static EntityChunkyShip Lookup(int subDimId)
    {
        if (!bySubDimId.TryGetValue(subDimId, out EntityChunkyShip ship))
        {
            return null;
        }

        return ship;
    }

    /// <summary>
    /// Hot path. Resolves the <see cref="EntityBehaviorShipVisualSmoothing"/>
    /// behavior of the ship registered for the given subDimId. Uses the
    /// on-demand <see cref="bySmoothingBehavior"/> cache to avoid a per-tick
    /// GetBehavior<T>() call; Register does NOT pre-populate it. Returns null
    /// when no ship is registered or the ship has no smoothing behavior;
    /// callers treat null as "use the ship entity's own position".
    /// </summary>
    /// <param name="subDimId">Sub-dimension id as returned by
    /// Dimensions.SubDimensionIdForPos for the ship's deck-cell block
    /// positions.</param>
    public static EntityBehaviorShipVisualSmoothing LookupSmoothing(int subDimId)
    {
        // A cached null is a hit too, so a ship without the behavior costs one GetBehavior call
        // per id, not one per tick.
        if (bySmoothingBehavior.TryGetValue(subDimId, out EntityBehaviorShipVisualSmoothing cached))
        {
            return cached;
        }

        if (!bySubDimId.TryGetValue(subDimId, out EntityChunkyShip entity) || entity == null)
        {
            return null;
        }

        // On-demand lookup + cache. Single GetBehavior<T> call per subDimId
        // until Unregister evicts it.
        EntityBehaviorShipVisualSmoothing behavior = entity.GetBehavior<EntityBehaviorShipVisualSmoothing>();
        // Null is stored as well, so "no smoothing behavior" is remembered until Unregister.
        bySmoothingBehavior[subDimId] = behavior;
        return behavior;
    }
}
