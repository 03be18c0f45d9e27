/*
 * Saves, pastes, rotates, lists and deletes hull templates. save finds the nearest shipyard whose
 * volume is built and captures every non-skipped block, with its block-entity tree, as cells
 * relative to the volume's min corner. paste reads a template, may rotate it in memory by quarter
 * turns, checks that it fits the nearest empty shipyard and places each cell from that volume's
 * min corner. rotate writes a rotated copy under a new name. Handlers that need a position go
 * through TryCaller; list and delete accept any caller that ShipCommandCaller resolves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenteVo.Commands;
using RenteVo.Shipwright.BlockEntities;
using RenteVo.Shipwright.Util;
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands;

/// <summary>
/// /ra ship template save|paste|paste-rotated|rotate|list|delete: pre-launch hull templates, one
/// JSON file per name under the data folder's ModData/rentevo/ship_templates/. Cells are stored
/// relative to the shipyard volume's min corner and pasted at the destination volume's.
/// </summary>
public static class ShipTemplateCommand
{
    /// <summary>
    /// This is the half-size of the searched cube, so one search probes (2*64+1)^3 = 2,146,689
    /// positions.
    /// </summary>
    private const int ShipyardSearchRadius = 64;

    public static TextCommandResult HandleSave(TextCommandCallingArgs args)
    {
        if (!TryCaller(args, out ICoreServerAPI sapi, out BlockPos at, out TextCommandResult fail)) return fail;
        var marker = FindNearestShipyard(sapi, at, requireBuildable: true, out _);
        if (marker == null) return TestOutput.Error($"No buildable shipyard found within {ShipyardSearchRadius} blocks of you.");
        string name = (string)args[0];
        // The marker's own block id is passed as the skip id so the marker is not captured; -1 is
        // used when the marker has no Block. No bow facing is recorded for command saves.
        var res = SaveImpl(sapi, name, marker.GetLaunchVolume(), marker.Block?.Id ?? -1, marker.VolumeSize, BowDirection.None);
        return res.Success ? TestOutput.Success($"Saved template '{name}' ({res.Cells} cells) -> {ShipTemplate.GetPathForName(sapi, name)}")
            : TestOutput.Error(res.ErrorMessage);
    }

    public static TextCommandResult HandlePaste(TextCommandCallingArgs args) => Paste(args, (string)args[0], 0);

    public static TextCommandResult HandlePasteRotated(TextCommandCallingArgs args)
    {
        int degrees = (int)args[1];
        // degrees / 90 turns 90, 180 and 270 into 1, 2 and 3 quarter turns; any other value,
        // including 0 and 360, is rejected.
        return degrees is 90 or 180 or 270 ? Paste(args, (string)args[0], degrees / 90)
            : TestOutput.Error("Rotation must be 90, 180 or 270 (degrees clockwise around Y).");
    }

    public static TextCommandResult HandleRotate(TextCommandCallingArgs args)
    {
        if (!TryCaller(args, out ICoreServerAPI sapi, out _, out TextCommandResult fail)) return fail;
        string oldName = (string)args[0], newName = (string)args[1];
        int degrees = (int)args[2];
        if (degrees is not (90 or 180 or 270)) return TestOutput.Error("Rotation must be 90, 180 or 270 (degrees clockwise around Y).");
        // Names are compared ignoring case, so an existing 'Sloop' blocks a rotated copy named
        // 'sloop'.
        if (ShipTemplate.ListTemplateNames(sapi).Contains(newName, StringComparer.OrdinalIgnoreCase))
            return TestOutput.Error($"Template '{newName}' already exists; delete it first or pick another name.");
        ShipTemplate t = ShipTemplate.ReadFromDisk(sapi, oldName, out string err);
        if (t == null) return TestOutput.Error(err);
        // RotateInPlace mutates the template just read; the new name is set after it, so the
        // template carries newName when it is written.
        var report = ShipTemplateRotator.RotateInPlace(t, degrees / 90);
        t.TemplateName = newName;
        t.WriteToDisk(sapi);
        return TestOutput.Success($"Saved '{oldName}' rotated {degrees} deg as '{newName}' ({report.CellsRotated} cells, {report.BlockCodesRemapped} block codes remapped).");
    }

    public static TextCommandResult HandleList(TextCommandCallingArgs args)
    {
        if (!ShipCommandCaller.TryResolve(args, out ICoreServerAPI sapi, out _)) return TestOutput.Error(ShipCommandCaller.ResolveFailedMessage);
        List<string> names = ShipTemplate.ListTemplateNames(sapi);
        return TestOutput.Success(names.Count == 0 ? "No ship templates saved."
            : $"Ship templates ({names.Count}):\n  " + string.Join("\n  ", names));
    }

    public static TextCommandResult HandleDelete(TextCommandCallingArgs args)
    {
        if (!ShipCommandCaller.TryResolve(args, out ICoreServerAPI sapi, out _)) return TestOutput.Error(ShipCommandCaller.ResolveFailedMessage);
        string name = (string)args[0];
        return ShipTemplate.DeleteFromDisk(sapi, name) ? TestOutput.Success($"Deleted ship template '{name}'.")
            : TestOutput.Error($"No ship template named '{name}'.");
    }

    /// <summary>
    /// Captures every non-skipped block of <paramref name="volume"/> (max corner exclusive), with
    /// block-entity state, and writes it as template <paramref name="name"/>.
    /// </summary>
    public static (bool Success, string ErrorMessage, int Cells) SaveImpl(ICoreServerAPI sapi, string name, Cuboidi volume,
        int skipBlockId, Vec3i volumeSize, BowDirection bowFacing)
    {
        var t = new ShipTemplate
        {
            TemplateName = name,
            CapturedAtUtc = DateTime.UtcNow.ToString("o"),
            SourceVolumeSize = new Vec3iData(volumeSize),
            OriginalBowFacing = bowFacing,
        };
        // One BlockPos is reused for the whole scan through Set, and the block-entity lookup below
        // reads the position just set.
        var pos = new BlockPos(0, 0, 0, 0);
        // The loops stop before X2, Y2 and Z2, so a volume from 0 to 4 yields local coordinates 0
        // to 3.
        for (int x = volume.X1; x < volume.X2; x++)
            for (int y = volume.Y1; y < volume.Y2; y++)
                for (int z = volume.Z1; z < volume.Z2; z++)
                {
                    Block block = sapi.World.BlockAccessor.GetBlock(pos.Set(x, y, z));
                    if (IsBlockSkippedForTemplate(block, skipBlockId)) continue;
                    // Example: a block at world x 105 in a volume with X1 100 is stored with Lx 5.
                    var cell = new ShipTemplateCell { Lx = x - volume.X1, Ly = y - volume.Y1, Lz = z - volume.Z1, BlockCode = block.Code.ToString() };
                    BlockEntity be = sapi.World.BlockAccessor.GetBlockEntity(pos);
                    if (be != null)
                    {
                        var tree = new TreeAttribute();
                        be.ToTreeAttributes(tree);
                        // The block-entity tree is serialised to bytes and then to Base64 so that
                        // it can sit in a text cell; paste decodes it in the reverse order.
                        cell.BeDataB64 = Convert.ToBase64String(tree.ToBytes());
                        t.BeCellCount++;
                    }
                    t.Cells.Add(cell);
                }
        // Refusing an empty capture also keeps the Min and Max calls below from running on an
        // empty sequence.
        if (t.Cells.Count == 0) return (false, "The shipyard volume holds no blocks to save.", 0);
        // The box spans the captured cells only, so skipped air at the edges is left out: cells
        // from Lx 2 to 7 give a min of 2 and a max of 7, even in a volume 10 wide.
        t.BoundingBoxMin = new Vec3iData(t.Cells.Min(c => c.Lx), t.Cells.Min(c => c.Ly), t.Cells.Min(c => c.Lz));
        t.BoundingBoxMax = new Vec3iData(t.Cells.Max(c => c.Lx), t.Cells.Max(c => c.Ly), t.Cells.Max(c => c.Lz));
        // Only argument and IO exceptions become an error result; any other exception from the
        // write propagates to the caller.
        try
        {
            t.WriteToDisk(sapi);
        }
        catch (Exception ex) when (ex is ArgumentException or System.IO.IOException)
        {
            return (false, $"Could not write template '{name}': {ex.Message}", 0);
        }
        return (true, "", t.Cells.Count);
    }

    /// <summary>Air, liquids and the shipyard marker block are not part of a hull.</summary>
    public static bool IsBlockSkippedForTemplate(Block block, int markerBlockId) =>
        block == null || block.Id == 0 || block.Id == markerBlockId || block.IsLiquid();

    /// <summary>
    /// Nearest shipyard marker within 64 blocks of <paramref name="origin"/> whose volume is
    /// built in (<paramref name="requireBuildable"/> true) or empty (false).
    /// </summary>
    public static BlockEntityShipyardMarker FindNearestShipyard(ICoreServerAPI sapi, BlockPos origin, bool requireBuildable, out BlockPos shipyardPos)
    {
        // Buildability must equal the flag exactly, so save (true) ignores empty yards and paste
        // (false) ignores built ones.
        var found = FindShipyards(sapi, origin, ShipyardSearchRadius).Where(m => m.IsBuildable() == requireBuildable)
            .OrderBy(m => m.Pos.ManhattenDistance(origin)).FirstOrDefault();
        // The position is copied, so the caller gets its own BlockPos rather than the marker's Pos
        // object.
        shipyardPos = found?.Pos.Copy();
        return found;
    }

    /// <summary>Every shipyard marker in the cube of half-size <paramref name="radius"/> around <paramref name="origin"/>.</summary>
    internal static List<BlockEntityShipyardMarker> FindShipyards(ICoreServerAPI sapi, BlockPos origin, int radius)
    {
        var list = new List<BlockEntityShipyardMarker>();
        var pos = new BlockPos(0, 0, 0, 0);
        // The scan runs x outermost, then y, then z, each from -radius to +radius inclusive, and
        // the list comes back in that order.
        for (int dx = -radius; dx <= radius; dx++)
            for (int dy = -radius; dy <= radius; dy++)
                for (int dz = -radius; dz <= radius; dz++)
                    if (sapi.World.BlockAccessor.GetBlockEntity(pos.Set(origin.X + dx, origin.Y + dy, origin.Z + dz)) is BlockEntityShipyardMarker m)
                        list.Add(m);
        return list;
    }

    private static TextCommandResult Paste(TextCommandCallingArgs args, string name, int rotations)
    {
        if (!TryCaller(args, out ICoreServerAPI sapi, out BlockPos at, out TextCommandResult fail)) return fail;
        ShipTemplate t = ShipTemplate.ReadFromDisk(sapi, name, out string err);
        if (t == null) return TestOutput.Error(err);
        // Rotation happens before the fit check, so the size comparison uses the rotated extents.
        if (rotations > 0) ShipTemplateRotator.RotateInPlace(t, rotations);
        var marker = FindNearestShipyard(sapi, at, requireBuildable: false, out _);
        if (marker == null) return TestOutput.Error($"No empty shipyard found within {ShipyardSearchRadius} blocks of you.");
        Vec3i size = marker.VolumeSize;
        // Example of the fit check: a max local index of 9 needs a size of at least 10 on that
        // axis, which is why the test uses >=.
        Vec3iData max = new Vec3iData(t.Cells.Max(c => c.Lx), t.Cells.Max(c => c.Ly), t.Cells.Max(c => c.Lz));
        if (max.X >= size.X || max.Y >= size.Y || max.Z >= size.Z)
            return TestOutput.Error($"Template '{name}' needs {max.X + 1}x{max.Y + 1}x{max.Z + 1} but the shipyard volume is {size.X}x{size.Y}x{size.Z}.");
        Cuboidi volume = marker.GetLaunchVolume();
        int placed = 0, missing = 0;
        foreach (ShipTemplateCell cell in t.Cells)
        {
            Block block = sapi.World.GetBlock(new AssetLocation(cell.BlockCode));
            // A block code not registered in this world counts as missing and is skipped rather
            // than stopping the paste.
            if (block == null) { missing++; continue; }
            var pos = new BlockPos(volume.X1 + cell.Lx, volume.Y1 + cell.Ly, volume.Z1 + cell.Lz, 0);
            // The block is placed before the block-entity lookup, so the lookup finds whatever
            // entity exists at the new block.
            sapi.World.BlockAccessor.SetBlock(block.Id, pos);
            placed++;
            BlockEntity be = cell.BeDataB64 == null ? null : sapi.World.BlockAccessor.GetBlockEntity(pos);
            // A cell saved without block-entity data, or whose placed block has no entity, keeps
            // its default state.
            if (be == null) continue;
            TreeAttribute tree = TreeAttribute.CreateFromBytes(Convert.FromBase64String(cell.BeDataB64));
            // The saved tree still holds the source position; overwriting posx, posy and posz ties
            // the restored state to the pasted cell.
            tree.SetInt("posx", pos.X);
            tree.SetInt("posy", pos.Y);
            tree.SetInt("posz", pos.Z);
            be.FromTreeAttributes(tree, sapi.World);
            // Passing true to MarkDirty also asks clients to redraw the block, so the restored
            // state shows.
            be.MarkDirty(true);
        }
        return TestOutput.Success($"Pasted template '{name}'{(rotations > 0 ? $" rotated {rotations * 90} deg" : "")} into the shipyard at {marker.Pos}: " +
                                  $"{placed} blocks{(missing > 0 ? $", {missing} cells skipped (block code not registered)" : "")}.");
    }

    /// <summary>
    /// This gate accepts in-game players only. Along with the server API it returns the player's
    /// block position, which save and paste use as the origin of the shipyard search; on failure,
    /// fail holds a ready error result.
    /// </summary>
    private static bool TryCaller(TextCommandCallingArgs args, out ICoreServerAPI sapi, out BlockPos at, out TextCommandResult fail)
    {
        sapi = null;
        at = null;
        fail = null;
        if (args.Caller.Player is IServerPlayer player && player.Entity?.Api is ICoreServerAPI api)
        {
            sapi = api;
            at = player.Entity.Pos.AsBlockPos;
            return true;
        }
        fail = TestOutput.Error("This command must be run by an in-game player.");
        return false;
    }
}
