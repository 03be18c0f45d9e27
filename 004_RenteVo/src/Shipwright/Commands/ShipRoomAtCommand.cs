using System.Linq;
using System.Text;
using RenteVo.Commands;
using RenteVo.Shipwright.Rooms;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Commands
{
    /// <summary>
    /// `/ra ship room-at [shipid]`: classifies the caller's foot, torso and eye cells against the ship
    /// room cache (indoor room with its size, the outdoor room, or not indexed). Without a ship id the
    /// nearest loaded ship is used.
    /// </summary>
    public static class ShipRoomAtCommand
    {
        public static TextCommandResult HandleRoomAt(TextCommandCallingArgs args)
        {
            if (args.Caller.Player is not IServerPlayer player || player.Entity?.Api is not ICoreServerAPI sapi)
                return TestOutput.Error("This command must be run by an in-game player.");
            var cache = ShipRoomCache.Instance;
            if (cache == null) return TestOutput.Error("The ship room cache is not running.");

            var ships = sapi.World.LoadedEntities.Values.OfType<EntityChunkyShip>().Where(s => s.Dimension != null);
            EntityChunkyShip? ship = args.ArgCount > 0 && args[0] is string idText && long.TryParse(idText, out long id)
                ? ships.FirstOrDefault(s => s.EntityId == id)
                : ships.OrderBy(s => s.Pos.DistanceTo(player.Entity.Pos)).FirstOrDefault();
            if (ship == null) return TestOutput.Error("No loaded ship found.");

            var dim = ship.Dimension;
            var rooms = cache.SnapshotForDiagnostics().TryGetValue(dim.subDimensionId, out var r) ? r : null;
            var sb = new StringBuilder($"Ship #{ship.EntityId} (sub-dim {dim.subDimensionId}):");
            var p = player.Entity.Pos;
            foreach (var (label, dy) in new[] { ("foot", 0.1), ("torso", 1.0), ("eye", player.Entity.LocalEyePos.Y) })
            {
                BlockPos cell = MiniDimCoords.WorldToBlockPos(new Vec3d(p.X, p.Y + dy, p.Z), dim);
                Room room = cache.GetRoomForShip(dim.subDimensionId, cell);
                string what = room == null ? "not indexed"
                    : room == rooms?.OutdoorRoom ? "outdoor"
                    : $"indoor room {room.Location.SizeX + 1}x{room.Location.SizeY + 1}x{room.Location.SizeZ + 1}" + (room.IsSmallRoom ? " (small)" : "");
                sb.Append($"\n  {label} cell ({cell.X}, {cell.Y}, {cell.Z}): {what}");
            }
            return TestOutput.Success(sb.ToString());
        }
    }
}
