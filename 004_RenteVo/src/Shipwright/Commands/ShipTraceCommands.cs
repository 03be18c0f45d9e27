/*
 * Command handlers that start, stop and report the ship tracers. ShipTraceArgs holds the shared
 * parsing: caller and ship resolution into entity ids, a positive-float-or-default duration, and a
 * trace label. Most start handlers pass the player and ship ids to a tracer's Start and return its
 * text, while stop handlers check IsActive first. trace-all starts every tracer through
 * TraceUnifier and brackets the run with ship snapshots named label-before and label-after; static
 * fields keep the label and ship id from start to stop. Lifecycle tracing takes an optional ship
 * id instead of resolving one, and the dim-overload handlers only report that this build lacks
 * that trace.
 */
using System;
using RenteVo.Commands;
using RenteVo.Shipwright.Util;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands;

/// <summary>
/// The /ra ship trace-* handlers: each starts or stops one of the ship tracers for a ship and the
/// calling player. A label override that is not a valid label is replaced by the next automatic
/// one (1a, 1b, ...).
/// </summary>
internal static class ShipTraceArgs
{
    /// <summary>Caller, ship (arg 0) and player; returns an error message or null.</summary>
    internal static string Resolve(TextCommandCallingArgs args, out ICoreServerAPI sapi, out long playerId, out long shipId)
    {
        // Both ids start at -1 and keep that value when resolution fails; playerId also stays -1
        // for a caller without a player entity.
        playerId = shipId = -1;
        if (!ShipCommandCaller.TryResolve(args, out sapi, out IServerPlayer player)) return ShipCommandCaller.ResolveFailedMessage;
        playerId = player?.Entity?.EntityId ?? -1;
        string err = ShipTestCommands.ResolveShip(sapi, args[0] as string, player, out EntityChunkyShip ship);
        // shipId is set only when a ship resolved; the error text is returned unchanged.
        if (ship != null) shipId = ship.EntityId;
        return err;
    }

    /// <summary>
    /// Only a float greater than zero is used; a missing argument, zero, a negative value or a
    /// value of another type falls back, so 0 means the default, not an instant stop.
    /// </summary>
    internal static double Seconds(TextCommandCallingArgs args, int index, double fallback) =>
        args[index] is float f && f > 0 ? f : fallback;

    internal static string Label(ICoreServerAPI sapi, TextCommandCallingArgs args, int index) =>
        SequentialLabelHelper.GetTraceLabelOrAuto(sapi, args[index] as string);

    internal static TextCommandResult Reply(string text) => TestOutput.Success(text);
}

public static class ShipTraceCommand
{
    public static TextCommandResult HandleStart(TextCommandCallingArgs args)
    {
        string err = ShipTraceArgs.Resolve(args, out var sapi, out long player, out long ship);
        // The deck-rider trace defaults to 10 seconds and takes its label from argument 2.
        return err != null ? TestOutput.Error(err)
            : ShipTraceArgs.Reply(DeckRiderTrace.Start(sapi, player, ship, ShipTraceArgs.Seconds(args, 1, 10), ShipTraceArgs.Label(sapi, args, 2)));
    }

    public static TextCommandResult HandleStop(TextCommandCallingArgs args) =>
        DeckRiderTrace.IsActive ? ShipTraceArgs.Reply(DeckRiderTrace.StopAndWrite()) : TestOutput.Error("No deck-rider trace is active.");
}

public static class ShipTraceItemsCommand
{
    public static TextCommandResult HandleStart(TextCommandCallingArgs args)
    {
        string err = ShipTraceArgs.Resolve(args, out var sapi, out long player, out long ship);
        return err != null ? TestOutput.Error(err)
            : ShipTraceArgs.Reply(ItemRideTrace.Start(sapi, player, ship, ShipTraceArgs.Seconds(args, 1, 10), ShipTraceArgs.Label(sapi, args, 2)));
    }

    public static TextCommandResult HandleStop(TextCommandCallingArgs args) =>
        ItemRideTrace.IsActive ? ShipTraceArgs.Reply(ItemRideTrace.StopAndWrite()) : TestOutput.Error("No item trace is active.");
}

public static class ShipTraceEventsCommand
{
    public static TextCommandResult HandleStart(TextCommandCallingArgs args)
    {
        string err = ShipTraceArgs.Resolve(args, out var sapi, out long player, out long ship);
        // The events trace defaults to 30 seconds.
        return err != null ? TestOutput.Error(err)
            : ShipTraceArgs.Reply(ShipEventLog.Start(sapi, player, ship, ShipTraceArgs.Seconds(args, 1, 30), ShipTraceArgs.Label(sapi, args, 2)));
    }

    public static TextCommandResult HandleStop(TextCommandCallingArgs args) =>
        ShipEventLog.IsActive ? ShipTraceArgs.Reply(ShipEventLog.StopAndWrite()) : TestOutput.Error("No ship-events trace is active.");
}

public static class ShipTraceBeTicksCommand
{
    public static TextCommandResult HandleStart(TextCommandCallingArgs args)
    {
        string err = ShipTraceArgs.Resolve(args, out var sapi, out long player, out long ship);
        // rateHz goes in as the trace's sample fraction (capped at 1 = every read), as trace-all passes 1.0.
        double rate = ShipTraceArgs.Seconds(args, 2, 1);
        return err != null ? TestOutput.Error(err)
            : ShipTraceArgs.Reply(BeTickDiagnosticTrace.Start(sapi, player, ship, ShipTraceArgs.Seconds(args, 1, 60),
                Math.Min(1.0, rate), args[3] as string, ShipTraceArgs.Label(sapi, args, 4)));
    }

    public static TextCommandResult HandleStop(TextCommandCallingArgs args) =>
        BeTickDiagnosticTrace.IsActive ? ShipTraceArgs.Reply(BeTickDiagnosticTrace.StopAndWrite()) : TestOutput.Error("No be-tick trace is active.");

    public static TextCommandResult HandleStatus(TextCommandCallingArgs args) =>
        ShipTraceArgs.Reply($"be-tick trace: active={BeTickDiagnosticTrace.IsActive} rows={BeTickDiagnosticTrace.RowCount}");
}

public static class ShipTraceRenderAnchorsCommand
{
    public static TextCommandResult HandleStart(TextCommandCallingArgs args)
    {
        string err = ShipTraceArgs.Resolve(args, out var sapi, out long player, out long ship);
        // Renderer anchors are drawn on the client: the trace runs on the client API the start captured.
        var capi = ShipPoseDumpClientCommand.Capi;
        // The client check runs only when the ship resolved, so a ship error is reported first.
        if (err == null && capi == null) err = "No client API captured (render-anchor tracing needs the single-player client).";
        // Argument 2 goes through the same positive-float fallback with a default of 1, but
        // without the clamp that the be-tick rate gets.
        return err != null ? TestOutput.Error(err)
            : ShipTraceArgs.Reply(RendererFrameAnchorTrace.Start(capi, player, ship, ShipTraceArgs.Seconds(args, 1, 30),
                ShipTraceArgs.Seconds(args, 2, 1), args[3] as string, ShipTraceArgs.Label(sapi, args, 4)));
    }

    public static TextCommandResult HandleStop(TextCommandCallingArgs args) =>
        RendererFrameAnchorTrace.IsActive ? ShipTraceArgs.Reply(RendererFrameAnchorTrace.StopAndWrite()) : TestOutput.Error("No render-anchor trace is active.");

    public static TextCommandResult HandleStatus(TextCommandCallingArgs args) =>
        ShipTraceArgs.Reply($"render-anchor trace: active={RendererFrameAnchorTrace.IsActive} target={RendererFrameAnchorTrace.ActiveTarget} " +
                            $"window={RendererFrameAnchorTrace.ActiveSampleWindowMs}ms rows={RendererFrameAnchorTrace.RowCount}");
}

public static class ShipTraceLifecycleCommand
{
    public static TextCommandResult HandleStart(TextCommandCallingArgs args)
    {
        if (!ShipCommandCaller.TryResolve(args, out ICoreServerAPI sapi, out _)) return TestOutput.Error(ShipCommandCaller.ResolveFailedMessage);
        long shipId = -1;
        // "-1" or a missing argument means no ship filter and leaves shipId at -1; any other text
        // must resolve as a ship id.
        if (args[1] is string raw && raw != "-1" && !ShipIdResolver.TryResolve(raw, out shipId, out string idErr)) return TestOutput.Error(idErr);
        // [seconds] (default 60) is the trace's own auto-stop threshold.
        double seconds = ShipTraceArgs.Seconds(args, 0, 60);
        // Example: 60 seconds becomes a threshold of 60000 ms. The scope defaults to "manual".
        string reply = ShipLifecycleLog.Start(sapi, thresholdMs: (long)(seconds * 1000), minShipId: shipId, scope: args[2] as string ?? "manual");
        // Chunk events are subscribed after Start, on every start call.
        ShipLifecycleLog.SubscribeChunkEvents(sapi);
        return ShipTraceArgs.Reply(reply);
    }

    public static TextCommandResult HandleStop(TextCommandCallingArgs args) =>
        ShipLifecycleLog.IsActive ? ShipTraceArgs.Reply(ShipLifecycleLog.StopAndClose()) : TestOutput.Error("No lifecycle trace is active.");
}

public static class ShipTraceAllCommand
{
    /// <summary>
    /// bracket holds the trace-all label from start to stop; null means no bracket is open, so stop
    /// takes no after snapshot.
    /// </summary>
    private static string bracket;
    private static long bracketShipId;

    public static TextCommandResult HandleStart(TextCommandCallingArgs args)
    {
        string err = ShipTraceArgs.Resolve(args, out var sapi, out long player, out long ship);
        if (err != null) return TestOutput.Error(err);
        string label = ShipTraceArgs.Label(sapi, args, 2);
        string report = TraceUnifier.StartAll(sapi, player, ship, ShipTraceArgs.Seconds(args, 1, 30), label);
        bracket = label;
        // The ship id is kept so stop can snapshot the same ship without resolving it again.
        bracketShipId = ship;
        return ShipTraceArgs.Reply($"trace-all '{label}' on ship #{ship}:\n{report}\n{Snapshot(sapi, args, label + "-before")}");
    }

    public static TextCommandResult HandleStop(TextCommandCallingArgs args)
    {
        if (!ShipCommandCaller.TryResolve(args, out ICoreServerAPI sapi, out _)) return TestOutput.Error(ShipCommandCaller.ResolveFailedMessage);
        string report = TraceUnifier.StopAll();
        // With no open bracket, stop reports only what StopAll returned, or a fallback line when
        // that is empty.
        if (bracket == null) return ShipTraceArgs.Reply(report.Length > 0 ? report : "No traces were active.");
        string after = Snapshot(sapi, args, bracket + "-after");
        string msg = $"{report}\n{after}\nDiff: /ra ship snapshot-diff {bracket}-before {bracket}-after";
        // Clearing the label closes the bracket, so a second stop takes no further snapshot;
        // bracketShipId is left as it was.
        bracket = null;
        return ShipTraceArgs.Reply(msg);
    }

    private static string Snapshot(ICoreServerAPI sapi, TextCommandCallingArgs args, string name)
    {
        // A ship unloaded since the start yields a note instead of a snapshot.
        if (sapi.World.GetEntityById(bracketShipId) is not EntityChunkyShip ship) return $"  [snapshot] {name}: ship #{bracketShipId} not loaded.";
        // Any exception from capturing or writing the snapshot becomes a FAILED line in the reply,
        // so trace start and stop still reply normally.
        try
        {
            ShipSnapshot.Capture(args.Caller.Player as IServerPlayer, ship, name).WriteToDisk(sapi);
            return $"  [snapshot] {name} written.";
        }
        catch (Exception ex)
        {
            return $"  [snapshot] {name} FAILED: {ex.Message}";
        }
    }
}

public static class ShipTraceDimOverloadCommand
{
    // The dim-naive vs dim-aware GetBlock comparison is compiled only into a Diagnostic build; this
    // build carries no such instrumentation, so the trace cannot run.
    private const string NotInThisBuild =
        "trace-dim-overload needs a Diagnostic build (dotnet build -c Diagnostic); this build has no dim-overload instrumentation.";

    public static TextCommandResult HandleStart(TextCommandCallingArgs args) => TestOutput.Error(NotInThisBuild);
    public static TextCommandResult HandleStop(TextCommandCallingArgs args) => TestOutput.Error(NotInThisBuild);
    public static TextCommandResult HandleStatus(TextCommandCallingArgs args) => ShipTraceArgs.Reply("dim-overload trace: active=False (not in this build).");
}
