/*
 * Developer commands for spawning, inspecting, moving and probing ships. Most handlers resolve the
 * caller through ShipCommandCaller and then a ship through ResolveShip, which takes an explicit id
 * or falls back to the nearest loaded ship within 64 blocks. spawn and rescue require an in-game
 * player. Both spawn paths share SpawnWithDeck, which resolves the deck block before creating the
 * ship, so an unknown material fails without spawning anything. Block codes go through
 * ResolveBlock, which adds the game domain and suggests near matches.
 */
using System;
using System.Linq;
using System.Text;
using RenteVo.Commands;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Commands;

/// <summary>
/// /ra ship spawn, spawn-at, diag, info, paint-deck, rescue, verify-chisel-integrity and
/// test-yaw: the engine's basic developer commands, plus the ship lookup the other new
/// handlers share.
/// </summary>
public static class ShipTestCommands
{
    /// <summary>
    /// This material is used when a spawn asks for a deck but names no material.
    /// </summary>
    private const string DefaultDeckMaterial = "game:rockpolished-granite";
    /// <summary>
    /// The range is compared against straight-line DistanceTo, so it is a sphere of radius 64
    /// around the player.
    /// </summary>
    private const double NearestShipRange = 64;

    public static TextCommandResult HandleSpawn(TextCommandCallingArgs args)
    {
        if (args.Caller.Player is not IServerPlayer player || player.Entity?.Api is not ICoreServerAPI sapi)
            return TestOutput.Error("This command must be run by an in-game player.");
        // Spawn example: yaw 0 leaves X unchanged and gives Z - 5, while yaw pi/2 gives X - 5 and
        // leaves Z unchanged. A player at Y 70.6 spawns the ship at Y 69.
        EntityPos p = player.Entity.Pos;
        // ~5 blocks ahead along the look direction; one below the feet so the deck top is under them.
        Vec3d spawn = new Vec3d(p.X - Math.Sin(p.Yaw) * 5, Math.Floor(p.Y) - 1, p.Z - Math.Cos(p.Yaw) * 5);
        // A missing size argument becomes 0, which means an empty ship with no deck.
        return SpawnWithDeck(sapi, spawn, args[0] as int? ?? 0, args[1] as string, "ship/spawn");
    }

    public static TextCommandResult HandleSpawnAt(TextCommandCallingArgs args)
    {
        if (!ShipCommandCaller.TryResolve(args, out ICoreServerAPI sapi, out _))
            return TestOutput.Error(ShipCommandCaller.ResolveFailedMessage);
        // This uses the same one-block drop as spawn, so a Y argument of 70 spawns the ship at 69.
        Vec3d spawn = new Vec3d((int)args[0], (int)args[1] - 1, (int)args[2]);
        return SpawnWithDeck(sapi, spawn, args[3] as int? ?? 0, args[4] as string, "ship/spawn-at");
    }

    private static TextCommandResult SpawnWithDeck(ICoreServerAPI sapi, Vec3d spawn, int deckSize, string material, string tag)
    {
        Block block = null;
        // The assignment inside the condition runs only when a deck is wanted; with a deck size of
        // 0, block stays null and the material is never looked up, even if it is invalid.
        if (deckSize > 0 && (block = ResolveBlock(sapi, material ?? DefaultDeckMaterial, out string err)) == null)
            return TestOutput.Error(err);
        EntityChunkyShip ship = MiniDimensionFactory.SpawnEmptyShipAt(sapi, spawn);
        if (ship == null)
            return TestOutput.Error("Spawn failed: the server has exhausted its mini-dimension allocation cap.");
        // The message reads block.Code only when painted > 0, which also means the deck size was
        // positive and the block was resolved.
        int painted = deckSize > 0 ? ShipDeckPainter.PaintDeck(ship, block, deckSize) : 0;
        string msg = $"Shipwright: spawned ship #{ship.EntityId} at ({spawn.X:F1}, {spawn.Y:F1}, {spawn.Z:F1}) " +
                     $"sub-dim id {ship.WatchedAttributes.GetInt("dim", -1)}" +
                     (painted > 0 ? $", painted a {deckSize}x{deckSize} deck of {block.Code} ({painted} blocks)." : " (empty, no deck).");
        CommandLogHelper.DumpToServerLog(sapi, tag, msg);
        return TestOutput.Success(msg);
    }

    public static TextCommandResult HandleDiag(TextCommandCallingArgs args)
    {
        // A null config counts as verbose logging off.
        bool verbose = RenteVoModSystem.Config?.VerboseLogging == true;
        return TestOutput.Success($"Shipwright collision-postfix diagnostics: VerboseLogging={(verbose ? "ON" : "OFF")} (toggle with /ra verbose on|off).");
    }

    public static TextCommandResult HandleInfo(TextCommandCallingArgs args)
    {
        if (!ShipCommandCaller.TryResolve(args, out ICoreServerAPI sapi, out IServerPlayer player))
            return TestOutput.Error(ShipCommandCaller.ResolveFailedMessage);
        string err = ResolveShip(sapi, args[0] as string, player, out EntityChunkyShip ship);
        if (err != null) return TestOutput.Error(err);
        var phys = ship.GetBehavior<EntityBehaviorShipPhysics>();
        var sb = new StringBuilder();
        // The sub-dim value comes from the "dim" watched attribute, with -1 when it is absent;
        // bound shows whether the ship has a Dimension object.
        sb.AppendLine($"Ship #{ship.EntityId} sub-dim {ship.WatchedAttributes.GetInt("dim", -1)} bound={ship.Dimension != null}");
        // The angles are stored in radians and shown in degrees through RAD2DEG.
        sb.AppendLine($"  Pos ({ship.Pos.X:F2}, {ship.Pos.Y:F2}, {ship.Pos.Z:F2}) yaw={ship.Pos.Yaw * GameMath.RAD2DEG:F1}deg " +
                      $"pitch={ship.Pos.Pitch * GameMath.RAD2DEG:F1}deg roll={ship.Pos.Roll * GameMath.RAD2DEG:F1}deg");
        sb.AppendLine($"  Motion ({ship.Pos.Motion.X:F4}, {ship.Pos.Motion.Y:F4}, {ship.Pos.Motion.Z:F4}) omegaY={ship.AngularVelocityY:F5} " +
                      $"frozen={ship.IsFrozen} settling={ship.IsSettling}");
        if (phys == null) sb.Append("  (no shipphysics behaviour)");
        else
        {
            // HullBounds can be null until the physics has computed it, and is then shown as
            // "(none yet)".
            Cuboidi hb = phys.HullBounds;
            sb.AppendLine($"  Hull bounds: {(hb == null ? "(none yet)" : $"({hb.MinX},{hb.MinY},{hb.MinZ})..({hb.MaxX},{hb.MaxY},{hb.MaxZ})")}");
            sb.AppendLine($"  Afloat={phys.IsAfloat} vVel={phys.VerticalVelocity:F4} m/s displaced={phys.LastDisplacedVolumeBlocks:F2} blocks " +
                          $"fraction={phys.DisplacementFraction:F3} wave={phys.CurrentWaveAmplitude:F3}");
            sb.Append($"  Mass {phys.LastTotalMassKg:F0} kg (corrected {phys.LastCorrectedMassKg:F0} kg) CoM={phys.LastCenterOfMass}");
        }
        string msg = sb.ToString();
        CommandLogHelper.DumpToServerLog(sapi, "ship/info", msg);
        return TestOutput.Success(msg);
    }

    public static TextCommandResult HandlePaintDeck(TextCommandCallingArgs args)
    {
        if (!ShipCommandCaller.TryResolve(args, out ICoreServerAPI sapi, out IServerPlayer player))
            return TestOutput.Error(ShipCommandCaller.ResolveFailedMessage);
        string err = ResolveShip(sapi, args[0] as string, player, out EntityChunkyShip ship);
        // The block is looked up only when the ship resolved, so err carries whichever failure
        // came first.
        Block block = err == null ? ResolveBlock(sapi, (string)args[1], out err) : null;
        if (err != null) return TestOutput.Error(err);
        int size = (int)args[2];
        // The size check runs after both lookups, so a bad ship or block is reported before a bad
        // size.
        if (size < 1) return TestOutput.Error("Deck size must be at least 1.");
        int painted = ShipDeckPainter.PaintDeck(ship, block, size);
        return TestOutput.Success($"Painted a {size}x{size} deck of {block.Code} ({painted} blocks) onto ship #{ship.EntityId}.");
    }

    public static TextCommandResult HandleRescue(TextCommandCallingArgs args)
    {
        if (args.Caller.Player is not IServerPlayer player || player.Entity?.Api is not ICoreServerAPI sapi)
            return TestOutput.Error("This command must be run by an in-game player.");
        string err = ResolveShip(sapi, args[0] as string, player, out EntityChunkyShip ship);
        if (err != null) return TestOutput.Error(err);
        EntityPos p = player.Entity.Pos;
        // The ship goes 5 blocks ahead along the look direction, as with spawn, and two blocks
        // above sea level; only the vertical motion is cleared, so any horizontal motion remains.
        double x = p.X - Math.Sin(p.Yaw) * 5, y = sapi.World.SeaLevel + 2, z = p.Z - Math.Cos(p.Yaw) * 5;
        ship.TeleportToDouble(x, y, z);
        ship.Pos.Motion.Y = 0;
        return TestOutput.Success($"Rescued ship #{ship.EntityId} to ({x:F1}, {y:F1}, {z:F1}); vertical velocity zeroed.");
    }

    public static TextCommandResult HandleVerifyChiselIntegrity(TextCommandCallingArgs args)
    {
        if (!ShipCommandCaller.TryResolve(args, out ICoreServerAPI sapi, out IServerPlayer player))
            return TestOutput.Error(ShipCommandCaller.ResolveFailedMessage);
        string err = ResolveShip(sapi, args[0] as string, player, out EntityChunkyShip ship);
        if (err != null) return TestOutput.Error(err);
        if (ship.Dimension == null) return TestOutput.Error($"Ship #{ship.EntityId} has no associated mini-dimension.");
        // Without physics bounds, a default box of 32x16x32 local cells from the origin is
        // scanned.
        Cuboidi hb = ship.GetBehavior<EntityBehaviorShipPhysics>()?.HullBounds ?? new Cuboidi(0, 0, 0, 32, 16, 32);
        int total = 0, intact = 0;
        var sb = new StringBuilder();
        var pos = new BlockPos(0, 0, 0, 0);
        // The max bounds are exclusive here, as in the dock handler's centring.
        for (int x = hb.MinX; x < hb.MaxX; x++)
            for (int y = hb.MinY; y < hb.MaxY; y++)
                for (int z = hb.MinZ; z < hb.MaxZ; z++)
                {
                    // pos is reused across cells, so its dimension is reset before each
                    // sub-dimension adjustment, and the lookup then uses dimension 1.
                    pos.Set(x, y, z);
                    pos.SetDimension(0);
                    ship.Dimension.AdjustPosForSubDimension(pos);
                    pos.SetDimension(1);
                    if (ship.Dimension.GetBlockEntity(pos) is not BlockEntityMicroBlock mb) continue;
                    total++;
                    // A chisel entity counts as intact only with at least one voxel cuboid and at
                    // least one material id; if either is empty, it is listed as broken.
                    if (mb.VoxelCuboids.Count > 0 && mb.BlockIds.Length > 0) intact++;
                    else sb.AppendLine($"  BROKEN chisel BE at local ({x}, {y}, {z}): cuboids={mb.VoxelCuboids.Count} materials={mb.BlockIds.Length}");
                }
        string msg = $"Chisel integrity on ship #{ship.EntityId}: {intact}/{total} chisel BEs intact.\n" + sb;
        CommandLogHelper.DumpToServerLog(sapi, "ship/verify-chisel-integrity", msg);
        // The result is an error whenever any chisel entity is broken; a ship with no chisel
        // entities reports 0/0 as a success.
        return total == intact ? TestOutput.Success(msg.TrimEnd()) : TestOutput.Error(msg.TrimEnd());
    }

    public static TextCommandResult HandleTestYawStart(TextCommandCallingArgs args)
    {
        if (!ShipCommandCaller.TryResolve(args, out ICoreServerAPI sapi, out IServerPlayer player))
            return TestOutput.Error(ShipCommandCaller.ResolveFailedMessage);
        // The ship id is the third argument here, after the amplitude and the frequency.
        string err = ResolveShip(sapi, args[2] as string, player, out EntityChunkyShip ship);
        var osc = ship?.GetBehavior<EntityBehaviorShipYawOscillator>();
        // ship?. lets a failed lookup through to the error; when err is null the ship is set, so
        // the message names the missing behaviour.
        if (err != null || osc == null) return TestOutput.Error(err ?? $"Ship #{ship.EntityId} has no yaw oscillator behaviour.");
        // The amplitude is given in degrees and stored in radians; the frequency is passed through
        // unchanged.
        osc.Amplitude = (float)args[0] * GameMath.DEG2RAD;
        osc.Frequency = (float)args[1];
        return TestOutput.Success($"Yaw oscillator on ship #{ship.EntityId}: amp={(float)args[0]:F1}deg hz={osc.Frequency:F2}.");
    }

    public static TextCommandResult HandleTestYawStop(TextCommandCallingArgs args)
    {
        if (!ShipCommandCaller.TryResolve(args, out ICoreServerAPI sapi, out IServerPlayer player))
            return TestOutput.Error(ShipCommandCaller.ResolveFailedMessage);
        string err = ResolveShip(sapi, args[0] as string, player, out EntityChunkyShip ship);
        var osc = ship?.GetBehavior<EntityBehaviorShipYawOscillator>();
        if (err != null || osc == null) return TestOutput.Error(err ?? $"Ship #{ship.EntityId} has no yaw oscillator behaviour.");
        // Stopping zeroes only the amplitude; the frequency keeps its last value.
        osc.Amplitude = 0f;
        return TestOutput.Success($"Yaw oscillator stopped on ship #{ship.EntityId}; yaw held at {ship.Pos.Yaw * GameMath.RAD2DEG:F1}deg.");
    }

    /// <summary>
    /// The ship named by <paramref name="rawId"/> (entity id or #sequence), else the nearest loaded
    /// ship within 64 blocks of the player. Returns an error message, or null on success.
    /// </summary>
    internal static string ResolveShip(ICoreServerAPI sapi, string rawId, IServerPlayer player, out EntityChunkyShip ship)
    {
        ship = null;
        // An explicit id always wins and never falls back to the nearest ship; a blank or missing
        // id means the nearest one.
        if (!string.IsNullOrWhiteSpace(rawId))
        {
            if (!ShipIdResolver.TryResolve(rawId, out long id, out string idError)) return idError;
            Entity e = sapi.World.GetEntityById(id);
            ship = e as EntityChunkyShip;
            // An unknown id and an entity of another type get different messages, so the caller
            // can tell the two cases apart.
            return ship != null ? null
                : e == null ? $"No entity found with id {id}. Use /ra ship list to find loaded ship ids."
                : $"Entity #{id} is not an EntityChunkyShip (actual type: {e.GetType().Name}).";
        }
        // Console callers have no position, so they must name a ship.
        if (player?.Entity == null) return ShipCommandCaller.ConsoleNeedsShipIdMessage;
        Vec3d at = player.Entity.Pos.XYZ;
        // Only loaded ships within range are considered, and the closest one wins.
        ship = sapi.World.LoadedEntities.Values.OfType<EntityChunkyShip>()
            .Where(s => s.Pos.XYZ.DistanceTo(at) <= NearestShipRange)
            .OrderBy(s => s.Pos.XYZ.DistanceTo(at)).FirstOrDefault();
        return ship != null ? null : "No EntityChunkyShip found within 64 blocks of you. Use /ra ship list to see loaded ships.";
    }

    /// <summary>Looks a block up by code ('game:' assumed without a domain); on a miss the error lists
    /// registered codes that start with it.</summary>
    internal static Block ResolveBlock(ICoreServerAPI sapi, string code, out string error)
    {
        // A code without a colon gets the game domain, so "rockpolished-granite" becomes
        // "game:rockpolished-granite".
        var loc = new AssetLocation(code.Contains(':') ? code : "game:" + code);
        Block block = sapi.World.GetBlock(loc);
        // Suggestions are codes that begin with the full requested location, up to 8 of them; the
        // query is lazy and runs only when a miss builds the error string.
        var similar = sapi.World.Blocks.Where(b => b?.Code != null && b.Code.ToString().StartsWith(loc.ToString())).Take(8).Select(b => b.Code.ToString());
        error = block != null ? null : $"No block registered for '{loc}'. Did you mean: {string.Join(", ", similar)}?";
        return block;
    }
}
