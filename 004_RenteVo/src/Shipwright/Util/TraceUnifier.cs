/*
 * Sends one trace request out to a fixed list of adapters and joins their answers into a single
 * text report, one line per adapter. StartAll does not start an adapter that is already active,
 * and StopAll calls Stop only on active ones, so repeating either call does not start or stop a
 * tracer twice.
 */
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Util;

/// <summary>One seam over the ship tracers: starts or stops every adapter with the same player,
/// ship, duration and label, and reports what each one answered.</summary>
public static class TraceUnifier
{
    public interface ITraceAdapter
    {
        string Name { get; }
        bool IsActive { get; }
        string Start(ICoreServerAPI sapi, long playerId, long shipId, double durationSeconds, string label);
        string Stop();
    }

    /// <summary>
    /// The order of this array is the order of lines in both reports, and these adapter instances
    /// are shared by every caller.
    /// </summary>
    public static readonly IReadOnlyList<ITraceAdapter> Adapters = new ITraceAdapter[]
    {
        new ShipRenderFrameTraceAdapter(), new YawCarryTraceAdapter(), new ServerRotationTraceAdapter(),
        new PrefixCarryTraceAdapter(), new DeckRiderTraceAdapter(), new ItemRideTraceAdapter(),
        new ShipEventLogAdapter(), new BeTickDiagnosticTraceAdapter(),
    };

    public static string StartAll(ICoreServerAPI sapi, long playerId, long shipId, double durationSeconds, string label)
    {
        var sb = new StringBuilder();
        foreach (var a in Adapters)
            sb.AppendLine($"  [trace] {a.Name}: " + (a.IsActive ? "already running" : a.Start(sapi, playerId, shipId, durationSeconds, label)));
        return sb.ToString().TrimEnd();
    }

    public static string StopAll()
    {
        var sb = new StringBuilder();
        foreach (var a in Adapters)
            if (a.IsActive) sb.AppendLine($"  [trace] {a.Name}: " + a.Stop());
        // TrimEnd removes the final newline, and when nothing is active StopAll returns an empty
        // string.
        return sb.ToString().TrimEnd();
    }
}
