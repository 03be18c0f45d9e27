using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using RenteVo.Commands;
using RenteVo.Shipwright.Behaviors;

namespace RenteVo.Shipwright.Commands;

/// <summary>
/// Sustained velocity drive for shipwright playtest commands.
///
/// Every server tick it re-applies a chosen velocity through
/// <see cref="EntityBehaviorShipTerrainCollision.ProposeMotion"/>. If the ship
/// has no terrain-collision behavior, it writes the position directly.
///
/// Useful when:
///   - The ship is grounded / in the void / otherwise unable to react to a
///     bare <c>Pos.Y</c> set or one-shot <c>Motion</c> assignment.
///   - You want to isolate "does the engine produce a translational push at
///     all?" from broader rescue/pose-fix logic.
///
/// Velocity is oriented to ship-local axes (forward/strafe) and rotated into
/// world XZ using the ship's current yaw every tick, so the helm stays
/// consistent if the hull turns mid-drive (relevant when terrain collision
/// resolution adjusts yaw or the player helm updates yaw over time).
///
/// Per-ship state stored in a static dict; if a second call sets a new throttle,
/// the old listener is replaced. The ship's own physics are still running;
/// terrain collision, buoyancy, and player helm continue to act in parallel.
///
/// Caps (<see cref="MaxComponentBlocksPerSecond"/>) bound the throttle on
/// each axis individually. The magnitude of
/// <c>sqrt(v_forward² + v_strafe²)</c> can therefore reach about
/// ±14 b/s in the most extreme oblique case.
/// </summary>
public static class ShipThrottleCommand
{
    /// <summary>
    /// Per-component cap in blocks/second. Each axis (forward, strafe) is
    /// clamped independently to ±this value; the combined-vector magnitude
    /// can be up to 1.414 times larger.
    /// </summary>
    private const float MaxComponentBlocksPerSecond = 10f;

    /// <summary>
    /// Squared radius (64 blocks) in which the auto-target pass searches for a
    /// ship when the caller omits a shipid argument. Skipped if the caller
    /// passes a shipid directly.
    /// </summary>
    private const double NearestShipRangeSquared = 4096.0;

    public static TextCommandResult HandleThrottle(TextCommandCallingArgs args)
    {
        if (!ShipCommandCaller.TryResolve(args, out var sapi, out var callerPlayer))
            return TestOutput.Error(
                "Could not resolve server API for this caller (player entity not ready, "
                + "or console support not initialized).");

        float forward, strafe;

        // Without a float forward value the command never registers a listener. Strafe is optional
        // and parsed afterwards.
        if (args.ArgCount >= 1 && args[0] is float fwd)
            forward = fwd;
        else
            return TestOutput.Error("Usage: /ra ship throttle <forward> [strafe]. "
                + $"Both in blocks/sec, capped at ±{MaxComponentBlocksPerSecond}. "
                + "Forward is along the bow (ship-local +Z); strafe is perpendicular "
                + "(ship-local +X = right of bow). Example: /ra ship throttle 0.5 0.0");

        // Strafe default 0.0 -- matches "forward only" as the most common
        // case for shipwright tests.
        strafe = 0f;
        if (args.ArgCount >= 2 && args[1] is float str) strafe = str;

        // Each axis is checked on its own, so (10, 10) is accepted and gives a combined speed of
        // about 14.1 b/s.
        if (System.Math.Abs(forward) > MaxComponentBlocksPerSecond)
            return TestOutput.Error(
                $"forward {forward} exceeds the ±{MaxComponentBlocksPerSecond} b/s cap. "
                + "Use /ra ship rescue if a ship has wandered out of recovery range.");
        if (System.Math.Abs(strafe) > MaxComponentBlocksPerSecond)
            return TestOutput.Error(
                $"strafe {strafe} exceeds the ±{MaxComponentBlocksPerSecond} b/s cap.");

        // Optional trailing <shipid>. Without it, the ship resolves to the
        // one nearest the calling player. Console callers can't search for
        // their own nearest ship; they must pass an explicit shipid.
        EntityChunkyShip? target;
        // An empty string id falls through to the nearest-ship search, the same as leaving the
        // argument out.
        if (args.ArgCount >= 3 && args[2] is string rawId && rawId.Length > 0)
        {
            if (!Shipwright.Util.ShipIdResolver.TryResolve(rawId, out var explicitSid, out var idError))
                return TestOutput.Error(idError);

            var explicitEntity = sapi.World.GetEntityById(explicitSid);
            if (explicitEntity == null)
                return TestOutput.Error($"No entity found with id {explicitSid}.");

            if (explicitEntity is not EntityChunkyShip explicitShip)
                return TestOutput.Error($"Entity #{explicitSid} is not an EntityChunkyShip "
                    + $"(actual type: {explicitEntity.GetType().Name}).");

            target = explicitShip;
        }
        else if (callerPlayer != null)
        {
            // The player's entity is assumed non-null here because TryResolve succeeded for a
            // player caller.
            var found = FindNearestShip(sapi, callerPlayer.Entity!.Pos.XYZ);
            if (found == null)
                return TestOutput.Error(
                    "No EntityChunkyShip found within 64 blocks of you. "
                    + "Move closer or use /ra ship list to see currently-loaded ships.");
            target = found;
        }
        else
        {
            return TestOutput.Error(
                "Non-player callers (server console) must pass an explicit <shipid>. "
                + "Find ids via /ra ship list.");
        }

        long shipId = target.EntityId;

        // Replace any prior throttle for this ship -- one driver per ship.
        UnregisterIfActive(shipId);

        var active = new ActiveThrottle
        {
            VForward = forward,
            VStrafe = strafe,
            Sapi = sapi,
        };

        active.ListenerId = sapi.Event.RegisterGameTickListener(dt =>
        {
            // The closure captures this particular entry, so a replaced throttle's listener, once
            // unregistered, cannot act on the newer entry's values.
            OnTick(active, shipId, dt);
        }, 0);

        // The listener id is set before the entry is published, so any unregister path that finds
        // the entry always has a valid id.
        _active[shipId] = active;

        return TestOutput.Success(
            $"Shipwright: throttle set on ship #{shipId} -- "
            + $"forward={forward:F2} b/s, strafe={strafe:F2} b/s (ship-local axes). "
            + "Persists until /ra ship stop (or new throttle replaces it). "
            + $"/ra ship info {shipId} to inspect pose.");
    }

    public static TextCommandResult HandleStop(TextCommandCallingArgs args)
    {
        if (!ShipCommandCaller.TryResolve(args, out var sapi, out var callerPlayer))
            return TestOutput.Error(
                "Could not resolve server API for this caller (player entity not ready, "
                + "or console support not initialized).");

        EntityChunkyShip? target;
        if (args.ArgCount >= 1 && args[0] is string rawId && rawId.Length > 0)
        {
            if (!Shipwright.Util.ShipIdResolver.TryResolve(rawId, out var sid, out var idError))
                return TestOutput.Error(idError);

            var explicitEntity = sapi.World.GetEntityById(sid);
            if (explicitEntity == null)
                return TestOutput.Error($"No entity found with id {sid}.");

            if (explicitEntity is not EntityChunkyShip explicitShip)
                return TestOutput.Error($"Entity #{sid} is not an EntityChunkyShip "
                    + $"(actual type: {explicitEntity.GetType().Name}).");

            target = explicitShip;
        }
        else if (callerPlayer != null)
        {
            var found = FindNearestShip(sapi, callerPlayer.Entity!.Pos.XYZ);
            if (found == null)
                return TestOutput.Error(
                    "No EntityChunkyShip found within 64 blocks of you. "
                    + "Move closer or use /ra ship list to see currently-loaded ships.");
            target = found;
        }
        else
        {
            return TestOutput.Error(
                "Non-player callers (server console) must pass an explicit <shipid>. "
                + "Find ids via /ra ship list.");
        }

        long stopId = target.EntityId;
        bool throttleRemoved = UnregisterIfActive(stopId);
        // Stop also clears the spin driver, so one command halts every registered driver for the
        // ship except the yaw oscillator.
        bool spinRemoved = ShipSpinCommand.UnregisterIfActive(stopId);

        // Stop is the single halt contract: no terrain resolution, no hull
        // realignment, no rescue. Motion is zeroed; if an issue remains it
        // shows up on the next physics tick rather than being masked by
        // terrain-clearance operations this command shouldn't perform.
        target.Pos.Motion.X = 0;
        target.Pos.Motion.Y = 0;
        target.Pos.Motion.Z = 0;

        string label = (throttleRemoved && spinRemoved) ? "throttle + spin cleared" :
                       throttleRemoved ? "throttle cleared, spin was inactive" :
                       spinRemoved ? "spin cleared, throttle was inactive" :
                       "no active drivers";

        return TestOutput.Success(
            $"Shipwright: stopped ship #{stopId} -- {label}, Motion zeroed. "
            + "Buoyancy / terrain forces may re-introduce motion next tick. "
            + "Note: /ra ship test-yaw stop is separate (oscillator predates the unified halt).");
    }

    private static void OnTick(ActiveThrottle entry, long shipId, float dt)
    {
        var entity = entry.Sapi.World.GetEntityById(shipId);
        // Any id that no longer resolves to an EntityChunkyShip ends the drive by itself; without
        // this the listener would keep firing for a missing entity every tick.
        if (entity is not EntityChunkyShip ship)
        {
            // Ship unloaded or gone -- drop the listener and the entry.
            try
            {
                entry.Sapi.Event.UnregisterGameTickListener(entry.ListenerId);
            }
            catch
            {
                // Force-terminated session occasionally throws here.
            }
            // The entry is removed even when unregistering threw, so a later stop reports
            // "throttle was inactive" instead of holding on to a dead listener.
            _active.Remove(shipId);
            return;
        }

        // Orient ship-local forward/strafe into world XZ using current yaw
        // (positive forward = bow direction).
        float yaw = ship.Pos.Yaw;
        double cosYaw = GameMath.Cos(yaw);
        double sinYaw = GameMath.Sin(yaw);
        // The yaw is read fresh every tick, so a hull turned by collision resolution or the helm
        // keeps being pushed along its current bow rather than the heading it had when the
        // throttle was set.
        double vxWorld = cosYaw * entry.VStrafe + sinYaw * entry.VForward;
        // Ship-local to world rotation by yaw: forward maps to (sin, cos) and strafe to (cos,
        // -sin). Example: yaw = 0 with forward 2 gives (0, 2) per second along +Z; yaw = π/2 gives
        // (2, 0) along +X.
        double vzWorld = -sinYaw * entry.VStrafe + cosYaw * entry.VForward;

        // Velocity is scaled by the tick's dt, so the displacement stays in blocks per second
        // whatever the tick interval. Example: 0.5 b/s with dt = 0.05 gives 0.025 blocks this
        // tick.
        double dx = vxWorld * dt;
        double dz = vzWorld * dt;

        // Route through terrain collision when available; otherwise move
        // the position directly.
        var collision = ship.GetBehavior<EntityBehaviorShipTerrainCollision>();
        if (collision != null)
        {
            // Only horizontal displacement is proposed; Y stays 0, so buoyancy and terrain still
            // own the vertical axis. The method returns here so the ship is never moved twice in
            // one tick.
            collision.ProposeMotion(dx, 0, dz, 0f);
            return;
        }

        // The fallback writes position directly and bypasses any collision check, so a ship
        // without the behavior can pass through terrain.
        ship.Pos.X += dx;
        ship.Pos.Z += dz;
    }

    /// <summary>Unregister this ship's throttle listener if one is active.
    /// The caller decides what message to show -- this just cleans up.
    /// Called by both <see cref="HandleThrottle"/> (prior-state clear) and
    /// <see cref="HandleStop"/> (terminal clear).</summary>
    private static bool UnregisterIfActive(long shipId)
    {
        // Returns true only when an entry was actually removed. HandleStop uses this to build its
        // status label.
        if (!_active.TryGetValue(shipId, out var entry)) return false;
        if (entry == null) return false;
        try
        {
            entry.Sapi.Event.UnregisterGameTickListener(entry.ListenerId);
        }
        catch
        {
            // See comment in OnTick re. force-terminated session throws.
        }
        _active.Remove(shipId);
        return true;
    }

    /// <summary>
    /// Search all currently-loaded entities for the nearest
    /// <see cref="EntityChunkyShip"/> to <paramref name="worldPos"/>, searching
    /// within <see cref="NearestShipRangeSquared"/>. Returns null if none.
    /// </summary>
    private static EntityChunkyShip? FindNearestShip(ICoreServerAPI sapi, Vec3d worldPos)
    {
        EntityChunkyShip? best = null;
        double bestDistSq = double.MaxValue;

        // Scans every loaded entity, so the cost grows with the world's entity count and not with
        // the search radius.
        foreach (var kvp in sapi.World.LoadedEntities)
        {
            if (kvp.Value is not EntityChunkyShip ship) continue;
            double dx = ship.Pos.X - worldPos.X;
            double dy = ship.Pos.Y - worldPos.Y;
            double dz = ship.Pos.Z - worldPos.Z;
            double distSq = dx * dx + dy * dy + dz * dz;
            // The comparison uses squared distance against 4096 (64²), which avoids a square root.
            // The distance is full 3D, so a ship 64 blocks straight below is still out of range.
            if (distSq > NearestShipRangeSquared) continue;
            if (distSq < bestDistSq)
            {
                best = ship;
                bestDistSq = distSq;
            }
        }

        return best;
    }

    private sealed class ActiveThrottle
    {
        /// <summary>
        /// These are fixed when the command runs and read every tick. A new throttle replaces the
        /// whole entry rather than changing these values.
        /// </summary>
        public double VForward;
        public double VStrafe;
        public long ListenerId;
        public ICoreServerAPI Sapi = null!;
    }

    /// <summary>
    /// The dictionary is static and keyed by entity id, so entries outlive any single command call.
    /// It is touched only from command handlers and tick listeners.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<long, ActiveThrottle> _active
        = new();
}
