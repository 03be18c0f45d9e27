/*
 * Two developer commands around shipyard markers. show scans a cube of half-size 64 around the
 * player for markers, lists each launch volume and outlines it by highlighting its two corner
 * cells in a fixed highlight slot; "off" sends empty lists to that slot. dock picks the marker
 * nearest a given position, or nearest the player. It then teleports the ship so the hull's
 * centre-bottom sits on the volume's centre-bottom, and zeroes the rotation and the motion.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RenteVo.Commands;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.BlockEntities;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands;

/// <summary>/ra ship shipyard show|dock: outline the shipyard volumes near the player, or move a ship into one.</summary>
public static class ShipShipyardCommand
{
    /// <summary>
    /// show and off both use this one slot, so off clears exactly what show drew and a new show
    /// replaces the previous outline.
    /// </summary>
    private const int HighlightSlotId = 61;
    private const int SearchRadius = 64;

    public static TextCommandResult HandleShow(TextCommandCallingArgs args)
    {
        if (args.Caller.Player is not IServerPlayer player || player.Entity?.Api is not ICoreServerAPI sapi)
            return TestOutput.Error("This command must be run by an in-game player.");
        if (args[0] is string mode && mode.ToLowerInvariant() == "off")
        {
            sapi.World.HighlightBlocks(player, HighlightSlotId, new List<BlockPos>(), new List<int>());
            return TestOutput.Success("Shipyard outlines cleared.");
        }
        var markers = ShipTemplateCommand.FindShipyards(sapi, player.Entity.Pos.AsBlockPos, SearchRadius);
        // Each volume is outlined by its two corner cells; the game draws the box they span (Cubes shape).
        var corners = new List<BlockPos>();
        var sb = new StringBuilder($"Shipyards within {SearchRadius} blocks: {markers.Count}");
        foreach (var m in markers)
        {
            Cuboidi v = m.GetLaunchVolume();
            corners.Add(new BlockPos(v.X1, v.Y1, v.Z1, 0));
            corners.Add(new BlockPos(v.X2, v.Y2, v.Z2, 0));
            sb.Append($"\n  marker at {m.Pos}: volume ({v.X1},{v.Y1},{v.Z1}) -> ({v.X2},{v.Y2},{v.Z2}) size {v.SizeX}x{v.SizeY}x{v.SizeZ} {(m.IsBuildable() ? "built" : "empty")}");
        }
        sapi.World.HighlightBlocks(player, HighlightSlotId, corners, corners.Select(_ => ColorUtil.ColorFromRgba(80, 160, 255, 128)).ToList(),
            EnumHighlightBlocksMode.Absolute, EnumHighlightShape.Cubes);
        return TestOutput.Success(sb.ToString());
    }

    public static TextCommandResult HandleDock(TextCommandCallingArgs args)
    {
        if (!ShipCommandCaller.TryResolve(args, out ICoreServerAPI sapi, out IServerPlayer player))
            return TestOutput.Error(ShipCommandCaller.ResolveFailedMessage);
        string err = ShipTestCommands.ResolveShip(sapi, args[0] as string, player, out EntityChunkyShip ship);
        if (err != null) return TestOutput.Error(err);
        // A passed Vec3d is truncated toward zero by the (int) cast, so a coordinate of -3.5
        // becomes -3, not -4.
        BlockPos from = args[1] is Vec3d at ? new BlockPos((int)at.X, (int)at.Y, (int)at.Z, 0) : player?.Entity?.Pos.AsBlockPos;
        if (from == null) return TestOutput.Error("Non-player callers must pass <shipyard-pos>.");
        // Candidates are ranked by Manhattan distance; OrderBy is stable, so equal distances keep
        // the scan order of FindShipyards.
        BlockEntityShipyardMarker marker = ShipTemplateCommand.FindShipyards(sapi, from, SearchRadius)
            .OrderBy(m => m.Pos.ManhattenDistance(from)).FirstOrDefault();
        if (marker == null) return TestOutput.Error($"No shipyard marker within {SearchRadius} blocks.");
        Cuboidi v = marker.GetLaunchVolume();
        // During the launch settle the physics has not computed the hull bounds yet; they are scanned here then.
        var phys = ship.GetBehavior<EntityBehaviorShipPhysics>();
        // The fallback chain is: the cached bounds, then a fresh scan when the dimension is bound,
        // then an all-zero box, which docks by the volume centre alone.
        Cuboidi hb = phys?.HullBounds ?? (ship.Dimension != null ? phys?.ComputeHullBounds(ship.Dimension) : null) ?? new Cuboidi(0, 0, 0, 0, 0, 0);
        // Hull centre-bottom (local cells, max exclusive as the physics computes them) onto the volume's centre-bottom.
        double x = (v.X1 + v.X2 - hb.MinX - hb.MaxX) / 2.0;
        // Example for x: a volume running from X 10 to 20 and a hull with MinX 0 and MaxX 8 give x
        // = (10+20-0-8)/2 = 11, so the hull's centre at local 4 lands at 15, the volume's centre.
        // The y value puts the hull's lowest cell on the volume floor Y1.
        double y = v.Y1 - hb.MinY;
        double z = (v.Z1 + v.Z2 - hb.MinZ - hb.MaxZ) / 2.0;
        ship.TeleportToDouble(x, y, z);
        ship.Pos.Yaw = ship.Pos.Pitch = ship.Pos.Roll = 0;
        ship.Pos.Motion.Set(0, 0, 0);
        return TestOutput.Success($"Docked ship #{ship.EntityId} into the shipyard at {marker.Pos}: pos ({x:F1}, {y:F1}, {z:F1}), yaw/pitch/roll zeroed.");
    }
}
