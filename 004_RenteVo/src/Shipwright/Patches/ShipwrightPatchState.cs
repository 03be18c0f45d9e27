using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Thread-local state shared between patches. Thread-local so that
    /// patches running on different threads don't see each other's state.
    /// <see cref="Clear"/> resets the per-entity fields so stale refs from
    /// a previous entity can't survive into the next.
    /// </summary>
    internal static class ShipwrightPatchState
    {
        /// <summary>
        /// Because these fields are [ThreadStatic], the initializers below run only on the first
        /// thread to touch the class. On every other thread the doubles start at 0, not NaN, until
        /// Clear runs.
        /// </summary>
        [ThreadStatic] public static Vintagestory.API.Common.Entities.Entity? CurrentEntity;
        [ThreadStatic] public static List<EntityChunkyShip>? NearbyShips;

        /// <summary>
        /// Pivot of the ship the current entity is standing on; null when
        /// not standing on a ship.
        /// </summary>
        [ThreadStatic] public static Vec3d? StandingOnShipPivot;

        /// <summary>
        /// Chunky ship the current entity is standing on; null when not
        /// standing on a ship.
        /// </summary>
        [ThreadStatic] public static EntityChunkyShip? StandingOnShip;

        /// <summary>
        /// Ship deck top Y for the current entity. NaN when not standing
        /// on a ship.
        /// </summary>
        [ThreadStatic] public static double StandingOnDeckTopY = double.NaN;

        /// <summary>
        /// Foot Y of the current entity captured at the start of the tick.
        /// NaN when not standing on a ship.
        /// </summary>
        [ThreadStatic] public static double PlayerYAtTickStart = double.NaN;

        /// <summary>
        /// Whether an entity was standing on a chunky ship in the previous
        /// tick, keyed by EntityID. Not cleared by <see cref="Clear"/>.
        /// </summary>
        public static readonly ConcurrentDictionary<long, bool> WasOnDeckPrevTick = new();

        /// <summary>
        /// This must run before each entity is processed, or the fields still hold refs from the
        /// previous entity on this thread.
        /// </summary>
        public static void Clear()
        {
            CurrentEntity = null;
            NearbyShips = null;
            StandingOnShipPivot = null;
            StandingOnShip = null;
            StandingOnDeckTopY = double.NaN;
            PlayerYAtTickStart = double.NaN;
            // NOTE: WasOnDeckPrevTick is NOT cleared per-tick; it persists
            // across ticks.
        }
    }
}
