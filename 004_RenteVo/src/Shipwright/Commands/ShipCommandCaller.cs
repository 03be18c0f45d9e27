using System.Diagnostics.CodeAnalysis;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using VSEntity = Vintagestory.API.Common.Entities.Entity;

namespace RenteVo.Shipwright.Commands;

/// <summary>
/// Captures the server API on mod <c>StartServerSide</c> so ship console
/// commands can resolve a <see cref="ICoreServerAPI"/> for non-player
/// callers (server console).
///
/// Console command callbacks receive a <see cref="TextCommandCallingArgs"/>
/// whose caller has no player, so handlers that resolved the server API
/// through the player always failed on the console. The capture indirection
/// lets the handlers fall back to a captured ICoreServerAPI when no player
/// is available, without forcing a player to be present.
///
/// LIFECYCLE: <see cref="Capture"/> is called during server-side startup.
/// Re-capture is permitted (last-write-wins) so dev reloads after a
/// dll-swap pick the new instance up; in production each session
/// boots once so the field is set before any console command can fire.
///
/// THREADING: reference-type field reads are atomic, and the callback side
/// reads it only post-capture, after server startup has registered the
/// commands.
/// </summary>
public static class ShipCommandCaller
{
    /// <summary>
    /// Shared error message for "couldn't find a server API either from
    /// a player caller or from a captured console-side handle."
    /// </summary>
    public const string ResolveFailedMessage =
        "Could not resolve server API for this caller "
        + "(player entity not ready, or console support not initialized).";

    /// <summary>
    /// Message when a console caller omits the mandatory
    /// <c>&lt;shipid&gt;</c> argument: console has no in-world position so
    /// auto-targeting is impossible.
    /// </summary>
    public const string ConsoleNeedsShipIdMessage =
        "Non-player callers (server console) must pass an explicit <shipid>. "
        + "Find ids via /ra ship list.";

    /// <summary>
    /// The last Capture call wins. The field stays null until server startup calls Capture, and
    /// console resolution fails until then.
    /// </summary>
    private static ICoreServerAPI? capturedSapi;

    /// <summary>
    /// Records <paramref name="sapi"/> as the fallback for console-side
    /// caller resolution. <see cref="TryResolve"/> prefers a player caller
    /// and falls back to this captured instance.
    /// </summary>
    public static void Capture(ICoreServerAPI sapi)
    {
        capturedSapi = sapi;
    }

    /// <summary>
    /// Resolves a server API from either the calling player or, if the
    /// caller isn't a player, the API captured at startup. Success returns
    /// a non-null sapi plus the player cast (null on console-side).
    /// </summary>
    public static bool TryResolve(
        TextCommandCallingArgs args,
        [NotNullWhen(true)] out ICoreServerAPI? sapi,
        out IServerPlayer? player)
    {
        player = args.Caller.Player as IServerPlayer;
        if (player is not null)
        {
            // A player caller whose entity is not ready fails here and does not fall back to the
            // captured API. The player is still returned through the out parameter.
            sapi = player.Entity?.Api as ICoreServerAPI;
            return sapi is not null;
        }

        // The captured fallback is reached only when the caller has no player, which is the server
        // console case. In that case player is returned as null.
        sapi = capturedSapi;
        return sapi is not null;
    }
}
