/*
 * Renders the room cache's diagnostic snapshot as a text report. It checks that the cache
 * singleton exists, takes one snapshot, and writes a header plus one line per ship: the indoor
 * room count, whether an outdoor room is present, the indexed cell count and the bounds.
 */
using System.Linq;
using System.Text;
using RenteVo.Commands;
using RenteVo.Shipwright.Rooms;
using Vintagestory.API.Common;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>`/ra ship rooms`: the ShipRoomCache snapshot, one line per ship.</summary>
    public static class ShipRoomsCommand
    {
        public static TextCommandResult HandleRooms(TextCommandCallingArgs args)
        {
            var cache = ShipRoomCache.Instance;
            if (cache == null) return TestOutput.Error("The ship room cache is not running (server only).");
            var snapshot = cache.SnapshotForDiagnostics();
            if (snapshot.Count == 0) return TestOutput.Success("Ship room cache is empty (no hull has been indexed yet).");
            var sb = new StringBuilder($"Ship room cache: {snapshot.Count} ship(s)");
            // Ordering by the sub-dimension key keeps the lines in a stable order between runs,
            // whatever order the snapshot dictionary yields.
            foreach (var kv in snapshot.OrderBy(k => k.Key))
            {
                var r = kv.Value;
                var b = r.Bounds;
                sb.Append($"\n  sub-dim {kv.Key}: {r.Rooms.Count} indoor room(s), outdoor room {(r.OutdoorRoom != null ? "present" : "absent")}, " +
                          $"{r.CellToRoom.Count} indexed cell(s), bounds " + (b == null ? "none" : $"({b.X1},{b.Y1},{b.Z1})..({b.X2},{b.Y2},{b.Z2})"));
            }
            return TestOutput.Success(sb.ToString());
        }
    }
}
