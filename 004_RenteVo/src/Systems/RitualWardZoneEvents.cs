/*
 * Publishes ward-zone entry and exit through two static events, each raised by its matching Raise
 * method with an args object carrying the player, position, zone and server API. Handlers are
 * called one at a time, so a throwing handler is logged and the rest still run; Reset drops every
 * subscription at once.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Systems;

/// <summary>
/// Public event surface for ward-zone entry/exit transitions. Downstream
/// cross-mod subscribers listen here.
/// </summary>
public static class RitualWardZoneEvents
{
    public static event Action<PlayerWardZoneTransitionEventArgs> OnPlayerEnteredWardZone;
    public static event Action<PlayerWardZoneTransitionEventArgs> OnPlayerExitedWardZone;

    public static void RaiseEntered(PlayerWardZoneTransitionEventArgs args)
    {
        // Copying the event into a local keeps the null check and the calls on the same delegate,
        // even if subscriptions change meanwhile.
        Action<PlayerWardZoneTransitionEventArgs> handler = OnPlayerEnteredWardZone;
        if (handler == null) return;
        foreach (Delegate d in handler.GetInvocationList())
        {
            try { ((Action<PlayerWardZoneTransitionEventArgs>)d)(args); }
            catch (Exception e)
            {
                // With no server API on the args, a handler's exception is swallowed without a log
                // entry.
                args.Sapi?.Logger.Warning(string.Concat("[RenteVo] WardZoneEntered subscriber threw: ", e.GetType().Name, ": ", e.Message));
            }
        }
    }

    public static void RaiseExited(PlayerWardZoneTransitionEventArgs args)
    {
        // Same per-handler isolation as RaiseEntered, for the exit event.
        Action<PlayerWardZoneTransitionEventArgs> handler = OnPlayerExitedWardZone;
        if (handler == null) return;
        foreach (Delegate d in handler.GetInvocationList())
        {
            try { ((Action<PlayerWardZoneTransitionEventArgs>)d)(args); }
            catch (Exception e)
            {
                args.Sapi?.Logger.Warning(string.Concat("[RenteVo] WardZoneExited subscriber threw: ", e.GetType().Name, ": ", e.Message));
            }
        }
    }

    /// <summary>
    /// Drops all handlers on both events; subscribers must subscribe again to keep receiving
    /// transitions.
    /// </summary>
    public static void Reset()
    {
        OnPlayerEnteredWardZone = null;
        OnPlayerExitedWardZone = null;
    }
}

/// <summary>
/// Every property is set only by the constructor, so handlers see the same values throughout one
/// raise.
/// </summary>
public class PlayerWardZoneTransitionEventArgs
{
    public IServerPlayer Player { get; }
    public BlockPos PlayerPos { get; }
    public ProtectedZone Zone { get; }
    public ICoreServerAPI Sapi { get; }

    public PlayerWardZoneTransitionEventArgs(IServerPlayer player, BlockPos playerPos, ProtectedZone zone, ICoreServerAPI sapi)
    {
        Player = player;
        PlayerPos = playerPos;
        Zone = zone;
        Sapi = sapi;
    }
}
