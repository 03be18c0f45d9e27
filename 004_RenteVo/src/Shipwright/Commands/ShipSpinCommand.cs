// ============================================================================
// /ra ship spin <rate_deg_per_sec> [shipid]
//
// SP-host calibration tool for ship visual smoothing. Continuously applies
// a yaw step of rate_rad_per_sec * dt_sec on every game tick so the operator
// can independently verify the smoothing client's shortest-arc dYaw match
// (RenteVo/Shipwright/Behaviors/EntityBehaviorShipVisualSmoothing.cs)
// against a known constant-rate yaw commanded server-side.
//
// This command does NOT auto-unregister. It persists until either:
//   (a) /ra ship stop is run for that shipid (UnregisterIfActive),
//   (b) the ship is despawned (the listener unregisters itself and the
//       registry entry is removed in the listener's own null-entity branch).
//
// Sign convention: positive rate_deg_per_sec increases EntityPos.Yaw.
// Negate the value if the visible direction feels backward.
// ============================================================================

using System;
using System.Collections.Generic;
using RenteVo.Commands;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// <c>/ra ship spin &lt;rate_deg_per_sec&gt; [shipid]</c>: continuously rotates
    /// a ship around its vertical axis at a constant rate. Persists until stop.
    /// </summary>
    public static class ShipSpinCommand
    {
        /// <summary>
        /// Cap in both directions; at 180 deg/sec a full circle takes 2 seconds.
        /// </summary>
        private const float MaxRateDegPerSec = 180f;
        private const double NearestShipRangeSquared = 64.0 * 64.0;

        // One entry per spinning ship, one instance per server.
        // Stores: shipId -> (rateRadPerSec, listener id).
        private static readonly Dictionary<long, ActiveSpin> _active =
            new Dictionary<long, ActiveSpin>();

        private sealed class ActiveSpin
        {
            public double RateRadPerSec;
            public long ListenerId;
            public ICoreServerAPI Sapi;
        }

        public static TextCommandResult HandleSpin(TextCommandCallingArgs args)
        {
            ICoreServerAPI sapi;
            IServerPlayer sp;
            if (!ShipCommandCaller.TryResolve(args, out sapi, out sp))
                return TestOutput.Error(
                    "Could not resolve server API for this caller (player entity " +
                    "not ready, or console support not initialized).");

            // The spin rate must arrive already parsed as a float; a missing or non-float first
            // arg prints usage.
            if (!(args.ArgCount >= 1 && args[0] is float rateDeg))
                return TestOutput.Error(
                    "Usage: /ra ship spin <rate_deg_per_sec>. " +
                    $"Capped at +/-{MaxRateDegPerSec} deg/sec. " +
                    "Positive rotates one way, negative the other (sign convention " +
                    "follows EntityPos.Yaw radians; flip if it feels backward). " +
                    "Example: /ra ship spin 30  (full circle every 12 seconds).");
            if (rateDeg > MaxRateDegPerSec || rateDeg < -MaxRateDegPerSec)
                return TestOutput.Error(
                    $"rate_deg_per_sec {rateDeg} exceeds the +/-{MaxRateDegPerSec} cap. " +
                    $"180 deg/sec is already faster than the EntityChunkyShip yaw-delta " +
                    $"tracker's shortest-arc wrap window can usefully resolve.");

            EntityChunkyShip ship;
            if (args.ArgCount >= 2 && args[1] is string idOrJunk &&
                !string.IsNullOrEmpty(idOrJunk))
            {
                if (!ShipIdResolver.TryResolve(idOrJunk, out long resolvedId, out string err))
                    return TestOutput.Error(err);
                var e = sapi.World.GetEntityById(resolvedId);
                if (e == null)
                    return TestOutput.Error($"No entity found with id {resolvedId}.");
                if (!(e is EntityChunkyShip anyway))
                    return TestOutput.Error(
                        $"Entity #{resolvedId} is not an EntityChunkyShip " +
                        $"(actual type: {e.GetType().Name}).");
                ship = anyway;
            }
            else if (sp != null)
            {
                // Only players reach this branch; console callers with no id are refused below.
                ship = FindNearestShip(sapi, sp.Entity.Pos.XYZ);
                if (ship == null)
                    return TestOutput.Error(
                        "No EntityChunkyShip found within 64 blocks of you. " +
                        "Move closer or use /ra ship list to see currently-loaded ships.");
            }
            else
            {
                return TestOutput.Error(
                    "Non-player callers (server console) must pass an explicit " +
                    "<shipid>. Find ids via /ra ship list.");
            }

            long shipId = ship.EntityId;

            // Replace any prior spin on this ship.
            UnregisterIfActive(shipId);

            double rateRad = rateDeg * GameMath.DEG2RAD;
            var entry = new ActiveSpin
            {
                RateRadPerSec = rateRad,
                Sapi = sapi
            };
            // Listener is registered before storing the entry so ListenerId is set when stop or a
            // later spin looks it up; interval 0 asks for every tick.
            entry.ListenerId = sapi.Event.RegisterGameTickListener(
                dt => OnTick(entry, shipId, dt), 0, 0);
            _active[shipId] = entry;

            string cycle;
            // Example: 30 deg/sec gives 360/30 = 12.0s; rates at or below 0.001 are reported as
            // frozen to avoid a huge or infinite period.
            if (Math.Abs(rateDeg) > 1e-3f)
            {
                float sec = 360.0f / Math.Abs(rateDeg);
                cycle = $"full circle every {sec:F1}s";
            }
            else
            {
                cycle = "yaw frozen";
            }
            return TestOutput.Success(
                $"Shipwright: spin set on ship #{shipId} -- {rateDeg:F1} deg/sec ({cycle}). " +
                "Persists until /ra ship stop. Combine with /ra ship throttle <forward> to circle. " +
                "Conflicts with /ra ship test-yaw -- stop the oscillator first.");
        }

        // ---------- Per-tick step ----------

        private static void OnTick(ActiveSpin entry, long shipId, float dt)
        {
            // A missing ship means it despawned or unloaded; the listener removes itself and its
            // registry entry so no tick fires against a stale id.
            var ship = entry.Sapi.World.GetEntityById(shipId) as EntityChunkyShip;
            if (ship == null)
            {
                try { entry.Sapi.Event.UnregisterGameTickListener(entry.ListenerId); }
                catch { /* already detached */ }
                _active.Remove(shipId);
                return;
            }
            // Step scales with the real tick length, so the rate holds even if ticks vary.
            // Example: 30 deg/sec is about 0.5236 rad/sec; a 0.05 s tick adds about 0.0262 rad.
            float deltaYaw = (float)(entry.RateRadPerSec * dt);
            // With the collision behavior present the yaw goes through ProposeMotion with zero
            // translation; only without it is Pos.Yaw written directly.
            var motion = ship.GetBehavior<EntityBehaviorShipTerrainCollision>();
            if (motion != null)
                motion.ProposeMotion(0, 0, 0, deltaYaw);
            else
                ship.Pos.Yaw += deltaYaw;
        }

        // Internal hook so /ra ship stop can also release spins.
        internal static bool UnregisterIfActive(long shipId)
        {
            // Returns false when nothing is spinning, so callers can tell whether a spin was
            // released.
            if (!_active.TryGetValue(shipId, out var entry) || entry == null) return false;
            try { entry.Sapi.Event.UnregisterGameTickListener(entry.ListenerId); }
            catch { /* shouldn't throw, defensive */ }
            _active.Remove(shipId);
            return true;
        }

        // ---------- Nearest-ship helper (mirrors AnchorCommand.FindNearestShip) ----------

        private static EntityChunkyShip FindNearestShip(ICoreServerAPI sapi, Vec3d worldPos)
        {
            var loaded = sapi.World.LoadedEntities;
            EntityChunkyShip best = null;
            double bestDistSq = double.MaxValue;
            foreach (var kv in loaded)
            {
                var entry = kv.Value;
                if (!(entry is EntityChunkyShip s)) continue;
                double dx = s.Pos.X - worldPos.X;
                double dy = s.Pos.Y - worldPos.Y;
                double dz = s.Pos.Z - worldPos.Z;
                double d = dx * dx + dy * dy + dz * dz;
                // Strict greater-than: a ship exactly at 64 blocks is still in range; ties keep
                // the first one iterated.
                if (d > NearestShipRangeSquared) continue;
                if (d < bestDistSq) { best = s; bestDistSq = d; }
            }
            return best;
        }
    }
}
