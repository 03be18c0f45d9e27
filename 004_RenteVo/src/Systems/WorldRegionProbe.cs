using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RenteVo.Systems;

/// <summary>
/// Probe that reads neighbouring world state on the calling thread and packages it into a
/// <see cref="WorldRegionSnapshot"/> ready for the classifier.
///
/// Walks only the cuboid of <c>radius</c> around the epicentre via <c>WalkBlocks(start, end)</c>.
///
/// Lit + extinguished population uses substring matching against firepit / brazier
/// block-code idioms. The classifier then reads the set-membership result.
/// </summary>
public static class WorldRegionProbe
{
    private static readonly string[] LitSubstrings = { "-lit", "-burning", "fire-", "firepit-lit", "embers" };
    private static readonly string[] ExtinguishedSubstrings = { "-extinct", "-extinguished", "-cold" };

    /// <summary>
    /// Reads world state in a cuboid centred on <paramref name="epicentre"/> at radius
    /// <paramref name="radius"/> and packages it as a <see cref="WorldRegionSnapshot"/>.
    /// </summary>
    public static WorldRegionSnapshot Probe(
        IWorldAccessor world,
        BlockPos epicentre,
        int radius,
        IReadOnlyDictionary<string, int> loadedComponents,
        double lastFailureTimestampSeconds,
        IReadOnlySet<string>? blockCodesOfInterest = null)
    {
        if (world is null) throw new System.ArgumentNullException(nameof(world));
        if (epicentre is null) throw new System.ArgumentNullException(nameof(epicentre));
        if (loadedComponents is null) throw new System.ArgumentNullException(nameof(loadedComponents));

        // A non-positive radius skips the block walk; the player sweep still runs with an
        // effective radius of 0.5 around the epicentre's block centre.
        if (radius <= 0)
            return new WorldRegionSnapshot(loadedComponents, lastFailureTimestampSeconds, blockCodesOfInterest is null ? null : new Dictionary<(int, int, int), string>(0), new HashSet<string>(), new HashSet<string>(), SweepParticipants(world, epicentre, 0));

        IBlockAccessor accessor = world.BlockAccessor;
        var placed = blockCodesOfInterest is null ? null : new Dictionary<(int, int, int), string>();
        var lit = new HashSet<string>();
        var extinguished = new HashSet<string>();
        // Running set of interest codes seen so far. Interest recording stops the moment every
        // interest code has been seen at least once; the walk continues for lit/extinguished codes.
        var seenInterestCodes = blockCodesOfInterest is null ? null : new HashSet<string>();
        bool interestComplete = false;
        // An empty interest set gives a target of 0, so the first matching code can never occur
        // and the walk runs to the end.
        int interestTargetCount = blockCodesOfInterest?.Count ?? 0;

        int ox = epicentre.X, oy = epicentre.Y, oz = epicentre.Z;
        // The cuboid is inclusive at both corners: radius 2 covers 5×5×5 = 125 blocks.
        BlockPos start = epicentre.AddCopy(-radius, -radius, -radius);
        BlockPos end = epicentre.AddCopy(radius, radius, radius);

        try
        {
            accessor.WalkBlocks(start, end, (block, x, y, z) =>
            {
                string? code = block?.Code?.ToString();
                if (code is null) return;

                // A code may land in both sets, since the lit and extinguished substrings are
                // tested independently.
                if (ContainsAny(code, LitSubstrings)) lit.Add(code);
                if (ContainsAny(code, ExtinguishedSubstrings)) extinguished.Add(code);

                if (placed is not null && !interestComplete && blockCodesOfInterest!.Contains(code))
                {
                    // Keys are offsets from the epicentre, not world coordinates; a later block
                    // with the same offset cannot occur, but each new position of a known code
                    // adds an entry.
                    placed[(x - ox, y - oy, z - oz)] = code;
                    // Only the first sighting of a code grows the seen set, so interest recording
                    // stops once every distinct interest code has one position, leaving later
                    // positions unrecorded.
                    if (seenInterestCodes is not null && seenInterestCodes.Add(code)
                        && seenInterestCodes.Count >= interestTargetCount)
                    {
                        // All interest codes have at least one positional rep. Stop recording
                        // interest positions but keep walking for lit/extinguished codes.
                        interestComplete = true;
                    }
                }
            });
        }
        catch (System.Exception)
        {
            // Walk failures surface as whatever was collected so far rather than
            // throwing to the caller.
        }

        // The player sweep runs after the walk, even after a failure, so participants are always
        // filled.
        var participants = SweepParticipants(world, epicentre, radius);

        return new WorldRegionSnapshot(loadedComponents, lastFailureTimestampSeconds, placed, lit, extinguished, participants);
    }

    /// <summary>
    /// Walks <c>world.AllOnlinePlayers</c> and returns the set of Player UIDs whose position
    /// is within <paramref name="radius"/> + 0.5 blocks (Euclidean) of the epicentre's block
    /// centre. No block I/O.
    /// </summary>
    private static IReadOnlySet<string> SweepParticipants(IWorldAccessor world, BlockPos epicentre, int radius)
    {
        var set = new HashSet<string>();
        IPlayer[]? players = world.AllOnlinePlayers;
        if (players is null || players.Length == 0) return set;

        // The half block lets a player standing on the epicentre block count when the radius is 0;
        // radius 3 gives a 3.5-block sphere.
        double r = System.Math.Max(0, radius) + 0.5;
        double rSq = r * r;
        double cx = epicentre.X + 0.5;
        double cy = epicentre.Y + 0.5;
        double cz = epicentre.Z + 0.5;

        foreach (IPlayer p in players)
        {
            EntityPlayer? ep = p?.Entity;
            if (ep is null) continue;
            EntityPos? pos = ep.Pos;
            if (pos is null) continue;

            double dx = pos.X - cx;
            double dy = pos.Y - cy;
            double dz = pos.Z - cz;
            if (dx * dx + dy * dy + dz * dz > rSq) continue;

            // Players without a UID are skipped, since the set is keyed by UID alone.
            string? uid = p!.PlayerUID;
            if (string.IsNullOrEmpty(uid)) continue;
            set.Add(uid!);
        }
        return set;
    }

    /// <summary>
    /// Returns true if <paramref name="code"/> contains any of <paramref name="needles"/>.
    /// </summary>
    private static bool ContainsAny(string code, string[] needles)
    {
        for (int i = 0; i < needles.Length; i++)
        {
            if (code.Contains(needles[i])) return true;
        }
        return false;
    }

    /// <summary>
    /// Chamber probe — builds a <see cref="ChamberProbeResult"/> from a flood-fill out of
    /// <paramref name="epicentre"/>, classifying each cell by its block material.
    /// </summary>
    public static ChamberProbeResult ProbeChamber(
        IWorldAccessor world,
        BlockPos epicentre,
        int maxCells = 1000,
        int maxFootprint = 10,
        int minDepth = 3,
        int minWallThickness = 1)
    {
        if (world is null) throw new System.ArgumentNullException(nameof(world));
        if (epicentre is null) throw new System.ArgumentNullException(nameof(epicentre));

        IBlockAccessor accessor = world.BlockAccessor;
        int ex = epicentre.X, ey = epicentre.Y, ez = epicentre.Z;
        // The classification box must hold the largest footprint and a depth reaching both ways,
        // plus a margin: defaults give max(10, 6) + 2 = 12 blocks each way.
        int halfRange = System.Math.Max(maxFootprint, minDepth * 2) + 2;
        BlockPos scratch = new BlockPos(0, 0, 0);

        return ChamberFloodFill.Run(
            epicentre: (ex, ey, ez),
            classify: (x, y, z) =>
            {
                int dx = x - ex, dy = y - ey, dz = z - ez;
                if (System.Math.Abs(dx) > halfRange
                    || System.Math.Abs(dy) > halfRange
                    || System.Math.Abs(dz) > halfRange)
                {
                    return CellKind.OutOfRange;
                }

                // One scratch position is reused for every cell, so the classify callback must not
                // run concurrently.
                scratch.Set(x, y, z);
                Block? block = accessor.GetBlock(scratch);
                if (block is null) return CellKind.Air;
                // Non-air blocks with no solid side, such as plants or torches, count as passable
                // before the material switch, so they do not act as walls.
                if (block.BlockMaterial != EnumBlockMaterial.Air && !block.SideSolid.Any)
                {
                    return CellKind.Passable;
                }
                return block.BlockMaterial switch
                {
                    EnumBlockMaterial.Air => CellKind.Air,
                    EnumBlockMaterial.Stone => CellKind.Stone,
                    EnumBlockMaterial.Ore => CellKind.Stone,
                    _ => CellKind.NonStoneSolid,
                };
            },
            maxCells: maxCells,
            maxFootprint: maxFootprint,
            minDepth: minDepth,
            minWallThickness: minWallThickness);
    }

    /// <summary>
    /// Walks the chamber interior's block entities for <c>BELantern</c>s, splits them into
    /// outer-material and other lanterns, and returns the three-in-line triple found by
    /// <see cref="LanternLineFinder"/> (or null when there is none).
    /// </summary>
    public static CollinearTriple? FindLanternLine(
        IWorldAccessor world,
        IReadOnlySet<(int X, int Y, int Z)> interiorCells,
        string outerMaterial = "copper")
    {
        if (world is null) throw new System.ArgumentNullException(nameof(world));
        if (interiorCells is null) throw new System.ArgumentNullException(nameof(interiorCells));

        IBlockAccessor accessor = world.BlockAccessor;
        var outer = new List<(int, int, int)>();
        var inner = new HashSet<(int, int, int)>();
        BlockPos scratch = new BlockPos(0, 0, 0);
        foreach (var cell in interiorCells)
        {
            scratch.Set(cell.X, cell.Y, cell.Z);
            BELantern? be = accessor.GetBlockEntity(scratch) as BELantern;
            if (be is null) continue;
            // Material is compared case-insensitively; any lantern of another material, including
            // a null material, goes to the inner set.
            if (string.Equals(be.material, outerMaterial, System.StringComparison.OrdinalIgnoreCase))
            {
                outer.Add(cell);
            }
            else
            {
                inner.Add(cell);
            }
        }
        return LanternLineFinder.FindTriple(outer, inner);
    }

    /// <summary>
    /// Nearby-scan variant of the lantern-line detector. Checks the three axis lines through
    /// <paramref name="center"/> out to ±<paramref name="scanRadius"/> blocks, plus the centre
    /// itself, rather than walking a chamber interior like <see cref="FindLanternLine"/>.
    /// </summary>
    public static CollinearTriple? FindLanternLineNearby(
        IWorldAccessor world,
        BlockPos center,
        string outerMaterial = "copper",
        int scanRadius = 10)
    {
        if (world is null) throw new System.ArgumentNullException(nameof(world));
        if (center is null) throw new System.ArgumentNullException(nameof(center));

        IBlockAccessor accessor = world.BlockAccessor;
        var outer = new List<(int, int, int)>();
        var inner = new HashSet<(int, int, int)>();
        BlockPos scratch = new BlockPos(0, 0, 0);

        // Check body shared by the three axis walks and the centre probe.
        void CheckPosition(int x, int y, int z)
        {
            scratch.Set(x, y, z);
            BELantern? be = accessor.GetBlockEntity(scratch) as BELantern;
            if (be is null) return;
            if (string.Equals(be.material, outerMaterial, System.StringComparison.OrdinalIgnoreCase))
            {
                outer.Add((x, y, z));
            }
            else
            {
                inner.Add((x, y, z));
            }
        }

        int ox = center.X, oy = center.Y, oz = center.Z;
        for (int d = -scanRadius; d <= scanRadius; d++)
        {
            // The centre is skipped on each axis walk and checked once afterwards, so it is never
            // added three times.
            if (d == 0) continue;
            CheckPosition(ox + d, oy, oz);
        }
        for (int d = -scanRadius; d <= scanRadius; d++)
        {
            if (d == 0) continue;
            CheckPosition(ox, oy + d, oz);
        }
        for (int d = -scanRadius; d <= scanRadius; d++)
        {
            if (d == 0) continue;
            CheckPosition(ox, oy, oz + d);
        }
        CheckPosition(ox, oy, oz);

        return LanternLineFinder.FindTriple(outer, inner);
    }
}
