/*
 * A diagnostic command that explains how the ship room cache sees the cells where the caller
 * stands. It picks a ship, maps the foot, torso and eye heights into the ship's mini-dimension and
 * looks each cell up in the cache. It then compares the result with a separate room-registry walk.
 * For cells that are open or not indexed, a flood fill inside the hull bounds shows where the air
 * reaches the edge.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RenteVo.Commands;
using RenteVo.Shipwright.Behaviors;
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
    /// room cache (indoor room with its size, the outdoor room, or not indexed), with the room's wall and
    /// skylight tallies, the room registry's own walk of the cell, and for an open or unindexed cell the
    /// leak finder's boundary touches. Without a ship id the nearest loaded ship is used.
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
            // An argument that doesn't parse as a long falls back to the nearest ship. A parsed id
            // that matches no loaded ship gives null and the error below.
            EntityChunkyShip? ship = args.ArgCount > 0 && args[0] is string idText && long.TryParse(idText, out long id)
                ? ships.FirstOrDefault(s => s.EntityId == id)
                : ships.OrderBy(s => s.Pos.DistanceTo(player.Entity.Pos)).FirstOrDefault();
            if (ship == null) return TestOutput.Error("No loaded ship found.");

            var dim = ship.Dimension;
            // With no cache entry for this sub-dimension, rooms stays null, so no cell can read as
            // outdoor.
            var rooms = cache.SnapshotForDiagnostics().TryGetValue(dim.subDimensionId, out var r) ? r : null;
            var sb = new StringBuilder($"Ship #{ship.EntityId} (sub-dim {dim.subDimensionId}):");
            var p = player.Entity.Pos;
            // Records rooms already described, so a room shared by several cells prints its
            // tallies only once.
            var reported = new HashSet<Room>();
            var physics = ship.GetBehavior<EntityBehaviorShipPhysics>();
            var registry = sapi.ModLoader.GetModSystem<RoomRegistry>();
            // The foot sample sits 0.1 above the feet so that it lands in the foot cell rather
            // than the block stood on; the eye sample uses the entity's own eye height.
            foreach (var (label, dy) in new[] { ("foot", 0.1), ("torso", 1.0), ("eye", player.Entity.LocalEyePos.Y) })
            {
                BlockPos cell = MiniDimCoords.WorldToBlockPos(new Vec3d(p.X, p.Y + dy, p.Z), dim);
                Room room = cache.GetRoomForShip(dim.subDimensionId, cell);
                // Each span gets 1 added to count cells across inclusive corners; e.g. X1=0 and
                // X2=3 read as 4 wide.
                string what = room == null ? "not indexed"
                    : room == rooms?.OutdoorRoom ? "outdoor"
                    : $"indoor room {room.Location.SizeX + 1}x{room.Location.SizeY + 1}x{room.Location.SizeZ + 1}" + (room.IsSmallRoom ? " (small)" : "");
                sb.Append($"\n  {label} cell ({cell.X}, {cell.Y}, {cell.Z}): {what}");
                // Null rooms are never added here, so unindexed cells always go on to the walk and
                // the leak finder.
                if (room != null && !reported.Add(room)) continue;
                if (room != null)
                    sb.Append($"\n    walls {room.CoolingWallCount} cooling / {room.NonCoolingWallCount} non-cooling, " +
                              $"skylight {room.SkylightCount} / {room.NonSkylightCount} covered, exits {room.ExitCount}");
                // The registry's walk runs independently of the cache, so any difference between
                // the two shows up side by side; a missing registry just skips it.
                Room walked = registry?.GetRoomForPosition(cell);
                if (walked != null)
                    sb.Append($"\n    WalkRoom: exits {walked.ExitCount}, skylight {walked.SkylightCount} / {walked.NonSkylightCount} covered");
                // Enclosed indoor rooms skip the leak finder. A missing physics behaviour passes
                // nulls, which gives the "not built" line.
                if (room == null || room == rooms?.OutdoorRoom)
                    sb.Append("\n    " + FindLeaks(cell, dim.subDimensionId, physics?.LatestSurface, physics?.HullBounds));
            }
            return TestOutput.Success(sb.ToString());
        }

        /// <summary>
        /// Leak finder: walks the air cells from <paramref name="cell"/> inside the hull bounds and lists
        /// where the walk touches the bounds' edge (the openings that keep the space from being a room).
        /// </summary>
        private static string FindLeaks(BlockPos cell, int subDimId, HullSurfaceResult? surface, Cuboidi? bounds)
        {
            if (surface?.SolidCells == null || bounds == null) return "leak finder: the hull is not built yet";
            // Turns mini-dimension coordinates into ship-local ones. For example, subDimId 4097
            // gives an X offset of 8192 + 1*16384 = 24576 and the same for Z, so cell X 24580
            // becomes lx 4.
            int lx = cell.X - (8192 + subDimId % 4096 * 16384), ly = cell.Y - 8192, lz = cell.Z - (8192 + subDimId / 4096 * 16384);
            // Bounds are half-open: Min is inclusive and Max is exclusive.
            if (lx < bounds.MinX || lx >= bounds.MaxX || ly < bounds.MinY || ly >= bounds.MaxY || lz < bounds.MinZ || lz >= bounds.MaxZ)
                return "leak finder: the cell is outside the hull bounds";
            long start = HullSurfaceIntegrator.PackKey(lx, ly, lz);
            if (surface.SolidCells.Contains(start)) return "leak finder: the cell is solid hull";
            // Breadth-first flood fill over the six face neighbours. The seen set keeps each cell
            // to a single visit, and the bounds cap the walk.
            var seen = new HashSet<long> { start };
            var queue = new Queue<long>(seen);
            var touches = new List<string>();
            while (queue.Count > 0)
            {
                HullSurfaceIntegrator.UnpackKey(queue.Dequeue(), out int x, out int y, out int z);
                // A cell in the outermost layer of the bounds counts as a touch, which means air
                // can reach the hull's edge from here; each cell is listed at most once.
                if (x == bounds.MinX || x == bounds.MaxX - 1 || y == bounds.MinY || y == bounds.MaxY - 1 || z == bounds.MinZ || z == bounds.MaxZ - 1)
                    touches.Add($"({x}, {y}, {z})");
                foreach (var (dx, dy, dz) in new[] { (1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1) })
                {
                    int nx = x + dx, ny = y + dy, nz = z + dz;
                    // Neighbours outside the box are dropped, so the walk never leaves the hull
                    // bounds.
                    if (nx < bounds.MinX || nx >= bounds.MaxX || ny < bounds.MinY || ny >= bounds.MaxY || nz < bounds.MinZ || nz >= bounds.MaxZ) continue;
                    long key = HullSurfaceIntegrator.PackKey(nx, ny, nz);
                    if (!surface.SolidCells.Contains(key) && seen.Add(key)) queue.Enqueue(key);
                }
            }
            // Only the first 8 touches are listed; e.g. 11 touches print 8 positions followed by
            // "+3 more".
            return touches.Count == 0
                ? $"leak finder: {seen.Count} air cell(s), sealed"
                : $"leak finder: {seen.Count} air cell(s), {touches.Count} boundary touch(es) (ship-local): " +
                  string.Join(" ", touches.Take(8)) + (touches.Count > 8 ? $" +{touches.Count - 8} more" : "");
        }
    }
}
