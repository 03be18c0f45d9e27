using System.Linq;
using Vintagestory.API.Common.Entities;
using RenteVo.Commands;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands;

/// <summary>
/// /ra ship find [shipId?] — locate ship(s) in the registry without
/// the user needing F3.
///
/// <para>
/// Two modes:
/// </para>
///
/// <para>
/// <b>find &lt;id&gt; (one-shot lookup)</b>:
/// if the ship is currently loaded, reports its live position and
/// spawn-relative offset (the F3 convention). Otherwise reads
/// <see cref="ShipPositionIndex"/> for the ship's last-known XYZ,
/// teleports the player above its last-known XZ, and tells the user
/// that chunks may take a few ticks to load before the ship
/// materializes.
/// </para>
///
/// <para>
/// <b>find (no arg, full-registry list)</b>: dumps every entry in
/// the ShipPositionIndex sorted by ship id. Useful for "what
/// survived from prior sessions" diagnostics. All-ships teleport
/// is intentionally NOT supported.
/// </para>
/// </summary>
public static class ShipFindCommand
{
    private const string CommandLabel = "ship/find";
    private const string ListCommandLabel = "ship/find/list";

    /// <summary>Y target above sea level when teleporting to a
    /// non-loaded ship's last-known XZ, so the player lands above
    /// the water during the chunk load window.</summary>
    private const double VerticalOffsetAboveSeaLevel = 5.0;

    /// <summary>
    /// Handler for <c>/ra ship find</c>.
    /// </summary>
    public static TextCommandResult HandleFind(
        TextCommandCallingArgs args)
    {
        if (args.Caller.Player is not IServerPlayer player)
        {
            return TestOutput.Error("This command must be run by an in-game player.");
        }
        if (player.Entity?.Api is not ICoreServerAPI sapi)
        {
            return TestOutput.Error("Could not resolve server API.");
        }

        // - find <shipId> = report a loaded ship, or teleport to the
        //   last-known XYZ of an unloaded one.
        // - find (no arg) = registry-wide info listing of every
        //   recorded ship-id + last-known position.
        // The id arrives as a word (the argument is registered with OptionalWord).
        if (args.ArgCount >= 1 && args[0] is string word && long.TryParse(word, out long shipId))
        {
            return HandleFindOne(sapi, player, shipId);
        }
        return HandleFindAll(sapi, player);
    }

    /// <summary>Single-ship path: report the live position when the
    /// ship is currently loaded; otherwise read the index, teleport,
    /// and report.</summary>
    private static TextCommandResult HandleFindOne(
        ICoreServerAPI sapi,
        IServerPlayer player,
        long shipId)
    {
        // Check live state first — if the ship is loaded right now,
        // its live position is fresher than the index record
        // (the index only updates on world-save). Report it in that case.
        var ship = sapi.World.GetEntityById(shipId) as EntityChunkyShip;
        if (ship is not null)
        {
            string report = BuildLiveReport(sapi, ship);
            CommandLogHelper.DumpToServerLog(sapi, CommandLabel, report);
            return TestOutput.Success(report);
        }

        var rec = ShipPositionIndex.Get(shipId);
        // A null record means the id is neither loaded nor indexed. This path logs and returns an
        // error without teleporting.
        if (rec is null)
        {
            string noHit =
                $"No ship #{shipId} known. Not in LoadedEntities and not " +
                $"in the position index. Use /ra ship find (no args) to " +
                $"see every known ship. If the ship was spawned in a " +
                $"session before ShipPositionIndex landed (2026-05-04), " +
                $"it won't be in the index until you load its chunks once " +
                $"and the next world-save captures its position.";
            CommandLogHelper.DumpToServerLog(sapi, CommandLabel, noHit);
            return TestOutput.Error(noHit);
        }

        // Teleport to ship's last-known XZ at sea_level + offset Y, so
        // the player lands above water and doesn't fall through unloaded
        // chunks during the load window.
        double seaLevel = sapi.World.SeaLevel;
        // The Y ignores the ship's recorded height and uses sea level plus the offset. With sea
        // level 110 the player lands at Y 115.
        double safeY = seaLevel + VerticalOffsetAboveSeaLevel;
        // The teleport is requested before the report is built, and no success callback is passed.
        // The report is therefore written before the move is confirmed.
        player.Entity.TeleportToDouble(rec.X, safeY, rec.Z, onTeleported: null);

        // Compute spawn-relative offset (matches /tp + F3 convention).
        var spawn = sapi.World.DefaultSpawnPosition.XYZ;
        // Floor rather than a cast truncation keeps negative offsets consistent with block
        // coordinates. For example, -0.5 becomes -1, not 0.
        int spawnRelX = (int)System.Math.Floor(rec.X - spawn.X);
        // The Y offset uses the teleport height rather than the recorded ship Y, so it describes
        // where the player was sent.
        int spawnRelY = (int)System.Math.Floor(safeY - spawn.Y);
        int spawnRelZ = (int)System.Math.Floor(rec.Z - spawn.Z);

        string report2 =
            $"Ship #{shipId} not currently loaded; teleported you to its " +
            $"last-known XZ.\n" +
            $"  Last-saved ship pos: ({rec.X:F1}, {rec.Y:F1}, {rec.Z:F1})  " +
            $"sub-dim {rec.SubDimensionId}\n" +
            $"  Last index update:   {rec.LastUpdatedIsoUtc}\n" +
            $"  You teleported to:   ({rec.X:F1}, {safeY:F1}, {rec.Z:F1})\n" +
            $"  Spawn-relative:      ({spawnRelX}, {spawnRelY}, {spawnRelZ})  " +
            $"(matches /tp + F3)\n" +
            $"  The ship's chunks should load within a few ticks. After " +
            $"they do, /ra ship list will show it (the soft floor will " +
            $"clamp it to y=100 if its indexed Y was below sea_level - 10).";
        CommandLogHelper.DumpToServerLog(sapi, CommandLabel, report2);
        return TestOutput.Success(report2);
    }

    /// <summary>Enumerate every entry in the position index as a
    /// read-only listing with last-known positions.</summary>
    private static TextCommandResult HandleFindAll(
        ICoreServerAPI sapi,
        IServerPlayer player)
    {
        var entries = ShipPositionIndex.All()
            .OrderBy(r => r.ShipId)
            .ToList();
        // An empty index is reported as success, not as an error.
        if (entries.Count == 0)
        {
            string empty =
                "Ship-position index is empty. Either no ships have ever " +
                "been spawned in this world, or the index hasn't been " +
                "loaded (spawn one and run /autosavenow to seed it).";
            CommandLogHelper.DumpToServerLog(sapi, ListCommandLabel, empty);
            return TestOutput.Success(empty);
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Ship-position index: {entries.Count} ship(s).");
        sb.AppendLine("  id        sub-dim   loaded?  last-known XYZ                 last update");
        var spawn = sapi.World.DefaultSpawnPosition.XYZ;
        foreach (var rec in entries)
        {
            // Each row does a live entity lookup, so the "loaded?" column reflects the current
            // moment and not the time of the record.
            string loadedTag = sapi.World.GetEntityById(rec.ShipId) is EntityChunkyShip
                ? "yes" : "no ";
            string xyz = $"({rec.X,8:F1},{rec.Y,8:F1},{rec.Z,8:F1})";
            // The listing shows only X and Z relative to spawn. Y is left out because this path
            // does not teleport.
            int spawnRelX = (int)System.Math.Floor(rec.X - spawn.X);
            int spawnRelZ = (int)System.Math.Floor(rec.Z - spawn.Z);
            sb.AppendLine(
                $"  {rec.ShipId,-9} {rec.SubDimensionId,-9} {loadedTag,-7}  " +
                $"{xyz}  {rec.LastUpdatedIsoUtc}  (rel {spawnRelX},{spawnRelZ})");
        }
        sb.AppendLine();
        sb.Append("Use /ra ship find <id> to teleport to a specific ship.");

        string report = sb.ToString();
        CommandLogHelper.DumpToServerLog(sapi, ListCommandLabel, report);
        return TestOutput.Success(report);
    }

    private static string BuildLiveReport(ICoreServerAPI sapi, EntityChunkyShip ship)
    {
        var spawn = sapi.World.DefaultSpawnPosition.XYZ;
        int spawnRelX = (int)System.Math.Floor(ship.Pos.X - spawn.X);
        int spawnRelY = (int)System.Math.Floor(ship.Pos.Y - spawn.Y);
        int spawnRelZ = (int)System.Math.Floor(ship.Pos.Z - spawn.Z);
        // A ship with no "dim" attribute reports -1 for its sub-dimension.
        int subDim = ship.WatchedAttributes.GetInt("dim", -1);
        return
            $"Ship #{ship.EntityId} is currently loaded.\n" +
            $"  Live pos:        ({ship.Pos.X:F1}, {ship.Pos.Y:F1}, {ship.Pos.Z:F1})  " +
            $"sub-dim {subDim}\n" +
            $"  Spawn-relative:  ({spawnRelX}, {spawnRelY}, {spawnRelZ})  " +
            $"(matches /tp + F3)\n" +
            $"  Use /ra ship tp {ship.EntityId} to teleport to it.";
    }
}
