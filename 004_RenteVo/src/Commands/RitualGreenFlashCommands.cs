using RenteVo.Config;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Commands;

/// <summary>
/// <c>/ra greenflash</c> — admin debug command for
/// the <see cref="RenteVo.Systems.GreenFlashSystem"/>.
/// Lets a caller force an ambient hotspot to fire on demand
/// for visual + audio QA, and see why a tick didn't fire.
///
/// <para>Forms:</para>
/// <list type="bullet">
///   <item><c>/ra greenflash</c> — force one tick. If
///     it is rejected, the reason is returned.</item>
///   <item><c>/ra greenflash at &lt;x&gt; &lt;z&gt; [seconds]</c>
///     — force a flash at an explicit XZ world location
///     for <c>seconds</c> seconds (default = config
///     GreenFlashDurationSeconds).</item>
///   <item><c>/ra greenflash here [seconds]</c>
///     — force a flash at the caller's position.</item>
/// </list>
/// </summary>
public static class RitualGreenFlashCommands
{
    public static TextCommandResult HandleGreenFlash(TextCommandCallingArgs args)
    {
        var api = args.Caller.Entity?.Api as ICoreServerAPI;
        var sys = RenteVoModSystem.GreenFlashSys;
        // The system reference is null when the system has not been initialized on this side; the
        // handler then returns an error instead of throwing.
        if (sys == null)
        {
            string msg = "greenflash: GreenFlashSystem is not initialized (server-side only).";
            CommandLogHelper.DumpToServerLog(api, "greenflash", msg);
            return TestOutput.Error(msg);
        }

        // Fires only if the system's own rules accept it; on a rejection the Reason is returned to
        // the caller.
        var result = sys.TryFireGreenFlash();
        if (result.Fired)
        {
            string msg =
                $"greenflash: flash fired at hotspot ({result.HotspotX:F0}, {result.HotspotZ:F0}) " +
                $"[tile {result.HotspotKey}], {result.DistanceFromReference:F0} blocks from {result.ReferencePlayerName}.";
            CommandLogHelper.DumpToServerLog(api, "greenflash", msg);
            return TestOutput.Success(msg);
        }
        else
        {
            string msg = "greenflash: no flash fired. Reason: " + (result.Reason ?? "unknown");
            CommandLogHelper.DumpToServerLog(api, "greenflash", msg);
            return TestOutput.Error(msg);
        }
    }

    public static TextCommandResult HandleGreenFlashAt(TextCommandCallingArgs args)
    {
        var api = args.Caller.Entity?.Api as ICoreServerAPI;
        var sys = RenteVoModSystem.GreenFlashSys;
        if (sys == null)
        {
            string msg = "greenflash at: GreenFlashSystem is not initialized (server-side only).";
            CommandLogHelper.DumpToServerLog(api, "greenflash/at", msg);
            return TestOutput.Error(msg);
        }

        var cfg = RenteVoModSystem.Config;
        // The casts assume the x and z parsers always yield an int; they are required positionals.
        int x = (int)args.Parsers[0].GetValue();
        int z = (int)args.Parsers[1].GetValue();
        // The duration falls back to the config value when it is omitted or not positive. For
        // example, 0 or -2 both use GreenFlashDurationSeconds.
        float durationSeconds =
            (!args.Parsers[2].IsMissing &&
             args.Parsers[2].GetValue() is float fExplicit && fExplicit > 0f)
                ? fExplicit
                : cfg.GreenFlashDurationSeconds;

        sys.ForceFlash(x, z, durationSeconds);
        string msg2 =
            $"greenflash at: forced flash at world ({x}, {z}) " +
            $"for {durationSeconds:F1}s.";
        CommandLogHelper.DumpToServerLog(api, "greenflash/at", msg2);
        return TestOutput.Success(msg2);
    }

    /// <summary>
    /// Forces a green-flash at the CALLER's current entity position.
    /// The console path (no entity, no position) returns a clear error;
    /// use <c>/ra greenflash at &lt;x&gt; &lt;z&gt;</c> from console.
    /// Signature follows the same optional-duration semantic as the
    /// <c>at</c> variant: omit to inherit GreenFlashDurationSeconds.
    /// </summary>
    public static TextCommandResult HandleGreenFlashHere(TextCommandCallingArgs args)
    {
        var api = args.Caller.Entity?.Api as ICoreServerAPI;
        var sys = RenteVoModSystem.GreenFlashSys;
        if (sys == null)
        {
            string msg = "greenflash here: GreenFlashSystem is not initialized (server-side only).";
            CommandLogHelper.DumpToServerLog(api, "greenflash/here", msg);
            return TestOutput.Error(msg);
        }

        var cfg = RenteVoModSystem.Config;
        // Console callers have no entity; the error below points them to the explicit 'at' form.
        var entity = args.Caller?.Entity;
        if (entity == null)
        {
            string msg = "greenflash here: caller has no entity position (run this in-game, not from console).";
            CommandLogHelper.DumpToServerLog(api, "greenflash/here", msg);
            return TestOutput.Error(msg);
        }

        float durationSeconds =
            (!args.Parsers[0].IsMissing &&
             args.Parsers[0].GetValue() is float fHere && fHere > 0f)
                ? fHere
                : cfg.GreenFlashDurationSeconds;

        // Only X and Z are passed, because a flash is placed by horizontal position alone.
        double xf = entity.Pos.X;
        double zf = entity.Pos.Z;
        sys.ForceFlash(xf, zf, durationSeconds);
        string msg2 =
            $"greenflash here: forced flash at caller position ({xf:F0}, {zf:F0}) " +
            $"for {durationSeconds:F1}s.";
        CommandLogHelper.DumpToServerLog(api, "greenflash/here", msg2);
        return TestOutput.Success(msg2);
    }

    /// <summary>
    /// Force-syncs the caller's current clue inventory to their
    /// client as a clue state sync packet, so the grimoire can be
    /// populated on demand.
    ///
    /// <para>Responds with a plaintext summary. If
    /// <see cref="RenteVoModSystem.RitualNet"/> is
    /// null, returns an error rather than throwing.</para>
    /// </summary>
    public static TextCommandResult HandleOpenGrimoire(TextCommandCallingArgs args)
    {
        var player = args.Caller.Player as IServerPlayer;
        // A clue sync needs a player connection to send to, so console callers are refused.
        if (player == null)
        {
            string msg = "opengrimoire: must be invoked by a player.";
            CommandLogHelper.DumpToServerLog(
                args.Caller.Entity?.Api as ICoreServerAPI, "opengrimoire", msg);
            return TestOutput.Error(msg);
        }

        var net = RenteVoModSystem.RitualNet;
        if (net == null)
        {
            string msg = "opengrimoire: RitualNet is not initialized (server-side only).";
            var api = (ICoreServerAPI)player.Entity.World.Api;
            CommandLogHelper.DumpToServerLog(api, "opengrimoire", msg);
            return TestOutput.Error(msg);
        }

        var api2 = (ICoreServerAPI)player.Entity.World.Api;
        // Falls back to 0 hours if any link in the chain is null, so the packet is still built.
        double nowHours = api2?.World?.Calendar?.TotalHours ?? 0.0;
        var packet = RenteVoModSystem.BuildClueStateSyncPacket(player.PlayerUID, nowHours);
        net.SendClueStateTo(player, packet);

        string reply =
            $"opengrimoire: synced {packet.Entries.Count} clue entr" +
            (packet.Entries.Count == 1 ? "y" : "ies") +
            ". Press G (or your bound grimoire hotkey) to view.";
        CommandLogHelper.DumpToServerLog(api2, "opengrimoire", reply);
        return TestOutput.Success(reply);
    }
}
