using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using RenteVo.Commands;
using RenteVo.Shipwright.Util;

namespace RenteVo.Shipwright.Commands;

/// <summary>
/// <c>/ra ship rebuild-index</c> — one-shot walk of <c>sapi.World.LoadedEntities</c>
/// that re-records every <see cref="EntityChunkyShip"/> in
/// <see cref="Util.ShipPositionIndex"/>. Use case: tester restarted the server and
/// the index is empty (in-memory only, no persistence), and the canonical
/// production path (chunk-load + entity-spawn notify) hasn't fired yet for the
/// target ship. Walking the currently-loaded entities populates the index for
/// any ship whose world chunks happen to be loaded.
///
/// <para><b>What this does NOT do:</b> ships in unloaded chunks remain invisible
/// to the index until the player physically teleports / walks them into a
/// re-load. Reserved-chunk pre-staging would be the structural fix for that;
/// this command is the tester-side handshake to make diagnostic /raytest readouts
/// possible without a full server soak.</para>
/// </summary>
public static class ShipRebuildIndexCommand
{
    public static TextCommandResult HandleRebuildIndex(TextCommandCallingArgs args)
    {
        if (args.Caller.Player is not IServerPlayer splayer)
            return TestOutput.Error("This command must be run by an in-game player.");

        var sapi = splayer.Entity?.Api as ICoreServerAPI;
        if (sapi is null)
            return TestOutput.Error("Could not resolve server API from caller.");

        int beforeTotal = ShipPositionIndex.Count;
        var touched = new List<long>();

        foreach (var entity in sapi.World.LoadedEntities.Values)
        {
            if (entity is not EntityChunkyShip loadedShip) continue;

            // Sub-dimension 0 means no mini-dim is bound, so those ships are left out of the index
            // and of the touched list.
            int subDim = loadedShip.WatchedAttributes.GetInt("dim", 0);
            if (subDim == 0) continue;

            // Record is called for every ship found, including ones already indexed, so the count
            // difference below counts only new ids, not refreshed positions.
            ShipPositionIndex.Record(
                loadedShip.EntityId,
                loadedShip.Pos.X, loadedShip.Pos.Y, loadedShip.Pos.Z,
                subDim);
            touched.Add(loadedShip.EntityId);
        }

        int afterTotal = ShipPositionIndex.Count;
        // If Record can also drop or replace entries, this difference can be zero or negative
        // while positions changed, so "unchanged" means only that the count held.
        int newSlots = afterTotal - beforeTotal;

        var sb = new StringBuilder();
        sb.Append("Rebuild-index walked ");
        sb.Append(touched.Count);
        sb.Append(" loaded chunky-ship(s). Index ");
        if (newSlots == 0)
            sb.Append("unchanged (every loaded ship was already present).");
        else
        {
            sb.Append("grew by ");
            sb.Append(newSlots);
            sb.Append(" entry/entries (was ");
            sb.Append(beforeTotal);
            sb.Append(", now ");
            sb.Append(afterTotal);
            sb.Append(").");
        }

        if (touched.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Touched ship ids:");
            foreach (long id in touched)
            {
                sb.Append("  #");
                sb.Append(id);
                // Reads back what the index now holds; a missing record just prints the id with no
                // position.
                var rec = ShipPositionIndex.Get(id);
                if (rec is not null)
                {
                    sb.Append("  pos=(");
                    sb.Append(rec.X.ToString("F1"));
                    sb.Append(", ");
                    sb.Append(rec.Y.ToString("F1"));
                    sb.Append(", ");
                    sb.Append(rec.Z.ToString("F1"));
                    sb.Append(")  subDim=");
                    sb.Append(rec.SubDimensionId);
                }
                sb.AppendLine();
            }
        }

        sb.AppendLine();
        sb.Append("Note: ships whose world chunks aren't currently loaded are ")
          .Append("invisible to this command. Teleport near their last-known ")
          .Append("XZ (or the launch shipyard's position) to load them, then ")
          .Append("re-run.");

        var message = sb.ToString();
        CommandLogHelper.DumpToServerLog(sapi, "ship/rebuild-index", message);
        return TestOutput.Success(message);
    }
}
