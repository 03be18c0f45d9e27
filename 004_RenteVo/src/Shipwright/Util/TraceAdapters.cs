/*
 * Eight adapter classes implement TraceUnifier.ITraceAdapter, each forwarding to the static
 * members of one tracer class. No adapter keeps state of its own. IsActive reads the tracer's
 * static flag, Start passes its arguments on, and Stop returns whatever the tracer's StopAndWrite
 * returns. Two instances of the same adapter therefore share one tracer's state.
 */
using RenteVo.Util;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Util;

// The existing ship tracers, wrapped behind the unified TraceUnifier ITraceAdapter seam.
// Each adapter is a thin delegating shim: the unifier decides which tracers start/stop; the
// underlying tracer does its own work exactly as before.
#region ShipRenderFrameTrace

internal class ShipRenderFrameTraceAdapter : TraceUnifier.ITraceAdapter
{
    /// <summary>
    /// Through the interface, this string is the only thing that tells the adapters apart. All
    /// eight names here are distinct lowercase tokens, so a new adapter needs one not already used.
    /// </summary>
    public string Name => "renderframe";
    /// <summary>
    /// This is read from the tracer on every access, not cached, so it also reflects a start or
    /// stop made directly on the tracer.
    /// </summary>
    public bool IsActive => ShipRenderFrameTrace.IsActive;

    /// <summary>
    /// No validation happens here, so any range checks on durationSeconds or label are left to the
    /// tracer. Its string result is returned unchanged.
    /// </summary>
    public string Start(ICoreServerAPI sapi, long playerId, long shipId, double durationSeconds, string label) =>
        ShipRenderFrameTrace.Start(sapi, playerId, shipId, durationSeconds, label);

    /// <summary>
    /// Stopping through the adapter calls StopAndWrite, so it also runs the tracer's write step,
    /// not just a stop.
    /// </summary>
    public string Stop() => ShipRenderFrameTrace.StopAndWrite();
}
#endregion

#region YawCarryTrace

internal class YawCarryTraceAdapter : TraceUnifier.ITraceAdapter
{
    public string Name => "yawcarry";
    public bool IsActive => YawCarryTrace.IsActive;

    public string Start(ICoreServerAPI sapi, long playerId, long shipId, double durationSeconds, string label) =>
        YawCarryTrace.Start(sapi, playerId, shipId, durationSeconds, label);

    public string Stop() => YawCarryTrace.StopAndWrite();
}
#endregion

#region ServerRotationTrace

internal class ServerRotationTraceAdapter : TraceUnifier.ITraceAdapter
{
    public string Name => "serverrotation";
    public bool IsActive => ServerRotationTrace.IsActive;

    public string Start(ICoreServerAPI sapi, long playerId, long shipId, double durationSeconds, string label) =>
        ServerRotationTrace.Start(sapi, playerId, shipId, durationSeconds, label);

    public string Stop() => ServerRotationTrace.StopAndWrite();
}
#endregion

#region PrefixCarryTrace

internal class PrefixCarryTraceAdapter : TraceUnifier.ITraceAdapter
{
    public string Name => "prefixcarry";
    public bool IsActive => PrefixCarryTrace.IsActive;

    public string Start(ICoreServerAPI sapi, long playerId, long shipId, double durationSeconds, string label) =>
        PrefixCarryTrace.Start(sapi, playerId, shipId, durationSeconds, label);

    public string Stop() => PrefixCarryTrace.StopAndWrite();
}
#endregion

#region DeckRiderTrace

internal class DeckRiderTraceAdapter : TraceUnifier.ITraceAdapter
{
    public string Name => "deckrider";
    public bool IsActive => DeckRiderTrace.IsActive;

    public string Start(ICoreServerAPI sapi, long playerId, long shipId, double durationSeconds, string label) =>
        DeckRiderTrace.Start(sapi, playerId, shipId, durationSeconds, label);

    public string Stop() => DeckRiderTrace.StopAndWrite();
}
#endregion

#region ItemRideTrace

internal class ItemRideTraceAdapter : TraceUnifier.ITraceAdapter
{
    public string Name => "itemride";
    public bool IsActive => ItemRideTrace.IsActive;

    public string Start(ICoreServerAPI sapi, long playerId, long shipId, double durationSeconds, string label) =>
        ItemRideTrace.Start(sapi, playerId, shipId, durationSeconds, label);

    public string Stop() => ItemRideTrace.StopAndWrite();
}
#endregion

#region ShipEventLog

internal class ShipEventLogAdapter : TraceUnifier.ITraceAdapter
{
    /// <summary>
    /// ShipEventLog is not named as a trace, but it is driven through the same Start and
    /// StopAndWrite pair as the tracers.
    /// </summary>
    public string Name => "shipevent";
    public bool IsActive => ShipEventLog.IsActive;

    public string Start(ICoreServerAPI sapi, long playerId, long shipId, double durationSeconds, string label) =>
        ShipEventLog.Start(sapi, playerId, shipId, durationSeconds, label);

    public string Stop() => ShipEventLog.StopAndWrite();
}
#endregion

#region BeTickDiagnosticTrace

internal class BeTickDiagnosticTraceAdapter : TraceUnifier.ITraceAdapter
{
    public string Name => "betick";
    public bool IsActive => BeTickDiagnosticTrace.IsActive;

    /// <summary>
    /// The interface has no slots for this tracer's two extra parameters, so this adapter always
    /// passes 1.0 and null for them. Other values need a direct call to the tracer.
    /// </summary>
    public string Start(ICoreServerAPI sapi, long playerId, long shipId, double durationSeconds, string label) =>
        BeTickDiagnosticTrace.Start(sapi, playerId, shipId, durationSeconds, 1.0, null, label);

    public string Stop() => BeTickDiagnosticTrace.StopAndWrite();
}
#endregion
