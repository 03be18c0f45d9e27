/*
 * Moves a ship at a fixed velocity for a bounded time from a server command. The handler resolves
 * the caller and the ship, reads three velocity components and an optional duration, then
 * registers a game tick listener. Each tick, that listener moves the ship by velocity times
 * elapsed time and unregisters itself once the time budget is spent.
 */
using System;
using RenteVo.Commands;
using RenteVo.Shipwright.Behaviors;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands;

/// <summary>/ra ship test-translate &lt;shipid&gt; &lt;vx&gt; &lt;vy&gt; &lt;vz&gt; [duration]: carries a ship at a
/// constant velocity (blocks/sec) for a while (default 5 s, max 60 s), then stops it.</summary>
public static class ShipTranslateTestCommand
{
    private const float DefaultSeconds = 5f, MaxSeconds = 60f;

    public static TextCommandResult HandleTranslate(TextCommandCallingArgs args)
    {
        if (!ShipCommandCaller.TryResolve(args, out ICoreServerAPI sapi, out IServerPlayer player))
            return TestOutput.Error(ShipCommandCaller.ResolveFailedMessage);
        string err = ShipTestCommands.ResolveShip(sapi, args[0] as string, player, out EntityChunkyShip ship);
        if (err != null) return TestOutput.Error(err);
        float vx = (float)args[1], vy = (float)args[2], vz = (float)args[3];
        // A positive fourth argument is used, otherwise 5 s, and the result is capped at 60; for
        // example, 120 gives 60 and -3 gives 5.
        float seconds = Math.Min(MaxSeconds, args[4] is float d && d > 0 ? d : DefaultSeconds);
        long shipId = ship.EntityId;
        float remaining = seconds;
        // Declared before registering so the lambda can capture it and unregister itself with the
        // id assigned below.
        long listener = 0;
        listener = sapi.Event.RegisterGameTickListener(dt =>
        {
            // Clamping to what remains keeps the total distance at velocity × seconds; with 0.2 s
            // left and dt 0.3, only 0.2 × v is applied.
            float step = Math.Min(dt, remaining);
            remaining -= step;
            // The ship is looked up by id each tick, so a removed ship is skipped while the
            // countdown still ends the listener.
            if (sapi.World.GetEntityById(shipId) is EntityChunkyShip s && step > 0)
            {
                // Goes through terrain collision when the behavior exists; otherwise it writes the
                // position directly.
                var collision = s.GetBehavior<EntityBehaviorShipTerrainCollision>();
                if (collision != null) collision.ProposeMotion(vx * step, vy * step, vz * step, 0f);
                else { s.Pos.X += vx * step; s.Pos.Y += vy * step; s.Pos.Z += vz * step; }
            }
            if (remaining <= 0) sapi.Event.UnregisterGameTickListener(listener);
        }, 0);
        return TestOutput.Success($"Translating ship #{shipId} at ({vx:F2}, {vy:F2}, {vz:F2}) b/s for {seconds:F1}s.");
    }
}
