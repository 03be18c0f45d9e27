/*
 * Lists a ship's seats for a command. It resolves the caller and the ship, then runs one seat
 * reconciler sweep that may remove seats only when the second argument is "fix". It formats the
 * sweep's counts and its per-seat rows, then writes the same text to the server log and returns it
 * to the caller.
 */
using System.Text;
using RenteVo.Commands;
using RenteVo.Shipwright.Seating;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands;

/// <summary>/ra ship seats &lt;shipid&gt; [fix]: the ship's registered seats as the seat reconciler
/// classifies them; 'fix' removes the stale ones (occupied seats are never touched).</summary>
public static class ShipSeatsCommand
{
    public static TextCommandResult HandleSeats(TextCommandCallingArgs args)
    {
        if (!ShipCommandCaller.TryResolve(args, out ICoreServerAPI sapi, out IServerPlayer player))
            return TestOutput.Error(ShipCommandCaller.ResolveFailedMessage);
        string err = ShipTestCommands.ResolveShip(sapi, args[0] as string, player, out EntityChunkyShip ship);
        if (err != null) return TestOutput.Error(err);
        // The match ignores case; any other value, or no second argument, gives a sweep that only
        // reports and removes nothing.
        bool fix = (args[1] as string)?.ToLowerInvariant() == "fix";
        // One sweep supplies every count, row and removed id used below, so the header and the
        // rows always describe the same pass.
        ShipSeatSweepResult res = ShipSeatReconciler.Sweep(sapi, ship, null, allowRemoval: fix, deferWhileMounted: false, trigger: "command");
        var sb = new StringBuilder($"Seats on ship #{ship.EntityId}: {res.Rows.Count} (live {res.LiveCount}, occupied {res.OccupiedCount}, " +
                                   $"unknown {res.UnknownCount}, stale {res.StaleIds.Count}, drifted ids {res.DriftedIdCount})");
        foreach (ShipSeatRow r in res.Rows)
            sb.Append($"\n  {r.SeatId}: anchor {(r.AnchorParsed ? $"({r.AnchorX},{r.AnchorY},{r.AnchorZ})" : "-")} passenger={r.PassengerLabel} " +
                      $"config={(r.ConfigPresent ? "yes" : "no")} block={r.BlockLabel} be={r.BlockEntityLabel} probe={r.Probe} -> {r.Verdict}" +
                      (r.Note.Length > 0 ? $" ({r.Note})" : ""));
        // RemovedIds is reported only in fix mode; in report mode, stale seats show only in the
        // stale count and in the row verdicts.
        if (fix) sb.Append($"\nRemoved {res.RemovedIds.Count} stale seat(s): {string.Join(", ", res.RemovedIds)}");
        string msg = sb.ToString();
        CommandLogHelper.DumpToServerLog(sapi, "ship/seats", msg);
        return TestOutput.Success(msg);
    }
}
