/*
 * Keeps, for each ship entity id, the last observed position and the time it last changed, and
 * uses that age to push a ship's rendered position forward. Observe seeds and refreshes this
 * state. GetExtrapolated falls back to the raw position when no state exists, and Forget drops a
 * ship's entry.
 */
using System.Collections.Concurrent;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace RenteVo.Shipwright.Util
{
    public static class ShipRenderSmoothing
    {
        private class State
        {
            public long LastUpdateMs;
            public double LastX, LastY, LastZ;
        }

        private static readonly ConcurrentDictionary<long, State> states = new ConcurrentDictionary<long, State>();

        private const double ServerTickMs = 33.3333;
        private const double MaxExtrapolationTickFraction = 1.0;

        public static void Observe(EntityChunkyShip ship, long nowMs)
        {
            var entityId = ship.EntityId;
            if (!states.TryGetValue(entityId, out var s))
            {
                states[entityId] = new State
                {
                    LastUpdateMs = nowMs,
                    LastX = ship.Pos.X,
                    LastY = ship.Pos.Y,
                    LastZ = ship.Pos.Z
                };
                return;
            }

            // The state is replaced only when the position changed, so LastUpdateMs marks the last
            // move rather than the last call.
            if (s.LastX != ship.Pos.X || s.LastY != ship.Pos.Y || s.LastZ != ship.Pos.Z)
            {
                states[entityId] = new State
                {
                    LastUpdateMs = nowMs,
                    LastX = ship.Pos.X,
                    LastY = ship.Pos.Y,
                    LastZ = ship.Pos.Z
                };
            }
        }

        public static void Forget(long shipEntityId)
        {
            states.TryRemove(shipEntityId, out _);
        }

        public static int TrackedCount => states.Count;

        public static void GetExtrapolated(EntityChunkyShip ship, long nowMs,
            out double x, out double y, out double z)
        {
            x = ship.Pos.X;
            y = ship.Pos.Y;
            z = ship.Pos.Z;

            if (!states.TryGetValue(ship.EntityId, out var s)) return;

            long dtMs = nowMs - s.LastUpdateMs;
            if (dtMs <= 0) return;

            // Example: 20 ms since the last change gives a frac of 0.6, so x = Pos.X + 0.6 ×
            // HorizontalDeltaX. After 50 ms, frac caps at 1.0.
            double frac = dtMs / ServerTickMs;
            if (frac > MaxExtrapolationTickFraction) frac = MaxExtrapolationTickFraction;

            x = ship.Pos.X + ship.HorizontalDeltaX * frac;
            y = ship.Pos.Y + ship.VerticalDeltaY * frac;
            z = ship.Pos.Z + ship.HorizontalDeltaZ * frac;
        }
    }
}
