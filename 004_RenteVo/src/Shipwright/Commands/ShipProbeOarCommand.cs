/*
 * Implements a player-run diagnostic command that finds the Awakened Oar nearest the caller and
 * returns that oar's waterline probe dump. HandleProbeOar resolves the player and server API, then
 * FindNearestOar searches two places: a block cube around the player in the normal world, then the
 * hull of every loaded ship in its mini-dimension. Each block entity goes through TryClassifyOar,
 * which accepts either the legacy anchor or the anchor of a chiseled oar assembly. Both searches
 * share one best-distance value and one SearchResult, so the overall closest oar within 24 blocks
 * wins, and the counters explain a miss.
 */
using System;
using System.Text;
using RenteVo.Commands;
using RenteVo.Idol;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Fixtures;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Shipwright.Commands;

public static class ShipProbeOarCommand
{
    /// <summary>
    /// Squared form of the 24-block limit, so candidates are compared without a square root. A
    /// distance of 20 gives 400, which is within 576 and accepted.
    /// </summary>
    private const double NearestOarRangeSquared = 24 * 24;

    public static TextCommandResult HandleProbeOar(TextCommandCallingArgs args)
    {
        IServerPlayer? player = args.Caller.Player as IServerPlayer;
        if (player == null)
        {
            return TestOutput.Error("This command must be run by an in-game player.");
        }

        ICoreServerAPI? sapi = player.Entity?.Api as ICoreServerAPI;
        if (sapi == null)
        {
            return TestOutput.Error("Could not resolve server API.");
        }

        // Filled in by FindNearestOar even when no oar is found, so the miss report can show what
        // the search saw.
        SearchResult search = new SearchResult();
        OarProbeTarget? nearest = FindNearestOar(sapi, player.Entity!.Pos.XYZ, search);
        if (nearest == null)
        {
            StringBuilder sbMiss = new StringBuilder();
            sbMiss.AppendLine("No Awakened Oar found within 24 blocks of you — searched BOTH forms (legacy 1x1 anchor, chiseled assembly).");
            sbMiss.AppendLine($"  Ships enumerated: {search.ShipsScanned}");
            sbMiss.AppendLine($"  Oars seen across all ships (either form): {search.OarsSeen}");
            // If no oar was seen anywhere, ClosestDistanceSeen is still double.MaxValue and is
            // printed as that value.
            sbMiss.AppendLine($"  Closest oar (any distance) was {search.ClosestDistanceSeen:F1} blocks away.");
            sbMiss.AppendLine($"  World-dim oars, either form (admin placements): {search.WorldOarsSeen}");
            sbMiss.AppendLine("  Tip: stand within ~10 blocks of the oar block and re-run.");
            return TestOutput.Error(sbMiss.ToString());
        }

        // Only the winning target's Dump delegate is invoked, so just one oar is probed.
        string dump = "Oar form: " + nearest.FormLabel + "\n" + nearest.Dump();
        ModLog.Debug(sapi.Logger,
            $"[RA:fixture/oar-probe] dump for oar near " +
            $"({(int)player.Entity.Pos.X},{(int)player.Entity.Pos.Y},{(int)player.Entity.Pos.Z}):\n{dump}");
        return TestOutput.Success(dump);
    }

    /// <summary>
    /// The legacy anchor type is checked first, and a block entity that matches it is returned
    /// before any behaviours are examined.
    /// </summary>
    private static OarProbeTarget? TryClassifyOar(BlockEntity? be)
    {
        if (be == null) return null;

        BlockEntityOarAnchor? legacy = be as BlockEntityOarAnchor;
        if (legacy != null)
        {
            return new OarProbeTarget(
                "legacy 1x1 anchor (deprecated)",
                be.Pos,
                legacy.DumpWaterlineProbe);
        }

        BEBehaviorChiseledOarRowing? chiseled = be.GetBehavior<BEBehaviorChiseledOarRowing>();
        if (chiseled == null) return null;
        BEBehaviorDormantMultiblockMember? dormant = be.GetBehavior<BEBehaviorDormantMultiblockMember>();
        // Only the anchor member of a formed multiblock qualifies, so other members of the same
        // assembly are not reported as separate oars.
        if (dormant == null || !dormant.IsMember || !dormant.IsAnchor) return null;
        // This is an ordinal, case-sensitive substring test on the multiblock id.
        if (!dormant.MultiblockId.Contains("oar")) return null;
        return new OarProbeTarget(
            "chiseled multiblock",
            be.Pos,
            chiseled.DumpWaterlineProbe);
    }

    private static OarProbeTarget? FindNearestOar(
        ICoreServerAPI sapi,
        Vec3d worldPos,
        SearchResult search)
    {
        OarProbeTarget? best = null;
        double bestDist = double.MaxValue;

        // The world scan covers a cube of ±16 blocks, or 33 blocks per side. Its corners are about
        // 27.7 blocks away, so the 24-block filter still trims them.
        const int Radius = 16;
        // A single BlockPos is mutated for each probe. This is safe because an accepted target
        // keeps be.Pos, not this object.
        BlockPos candidate = new BlockPos(0, 0, 0, 0);
        int fx = (int)worldPos.X;
        int fy = (int)worldPos.Y;
        int fz = (int)worldPos.Z;

        for (int dy = -Radius; dy <= Radius; dy++)
        {
            for (int dx = -Radius; dx <= Radius; dx++)
            {
                for (int dz = -Radius; dz <= Radius; dz++)
                {
                    candidate.Set(fx + dx, fy + dy, fz + dz);
                    candidate.SetDimension(0);
                    BlockEntity? be = sapi.World.BlockAccessor.GetBlockEntity(candidate);
                    OarProbeTarget? target = TryClassifyOar(be);
                    if (target == null) continue;

                    search.WorldOarsSeen++;
                    // Offsets of +0.5 measure to the block centre. Player (10.5,64.5,25.5) and oar
                    // block (10,64,5) give an offset of (0,0,-20), so d2 is 400.
                    double cx = target.Pos.X + 0.5 - worldPos.X;
                    double cy = target.Pos.Y + 0.5 - worldPos.Y;
                    double cz = target.Pos.Z + 0.5 - worldPos.Z;
                    double d2 = cx * cx + cy * cy + cz * cz;
                    double dist = Math.Sqrt(d2);
                    if (dist < search.ClosestDistanceSeen) search.ClosestDistanceSeen = dist;

                    if (d2 > NearestOarRangeSquared) continue;
                    // The comparison is strict, so on a tie the oar found earlier is kept, and
                    // world oars are found before ship oars. bestDist carries over into the ship
                    // scan.
                    if (d2 < bestDist) { bestDist = d2; best = target; }
                }
            }
        }

        foreach (var kvp in sapi.World.LoadedEntities)
        {
            Entity entity = kvp.Value;
            EntityChunkyShip? ship = entity as EntityChunkyShip;
            if (ship == null) continue;
            // Ships without a dimension are skipped before ShipsScanned is incremented, so they
            // are not counted.
            if (ship.Dimension == null) continue;
            search.ShipsScanned++;

            // The scan uses the physics behaviour's hull bounds when they are present. Otherwise
            // it scans a fixed 0..32 inclusive box, which is 33³ positions per ship.
            Cuboidi? hullBounds = ship.GetBehavior<EntityBehaviorShipPhysics>()?.HullBounds;
            int minX, maxX, minY, maxY, minZ, maxZ;
            if (hullBounds != null)
            {
                minX = hullBounds.MinX; maxX = hullBounds.MaxX;
                minY = hullBounds.MinY; maxY = hullBounds.MaxY;
                minZ = hullBounds.MinZ; maxZ = hullBounds.MaxZ;
            }
            else
            {
                minX = 0; maxX = 32; minY = 0; maxY = 32; minZ = 0; maxZ = 32;
            }

            BlockPos miniDimPos = new BlockPos(0, 0, 0, 0);
            for (int ix = minX; ix <= maxX; ix++)
            {
                for (int iy = minY; iy <= maxY; iy++)
                {
                    for (int iz = minZ; iz <= maxZ; iz++)
                    {
                        miniDimPos.Set(ix, iy, iz);
                        // Maps the hull-local coordinate into the ship's sub-dimension block space
                        // before the mini-dimension id is applied, so GetBlockEntity reads the
                        // ship's own blocks.
                        ship.Dimension.AdjustPosForSubDimension(miniDimPos);
                        miniDimPos.SetDimension(Vintagestory.API.Config.Dimensions.MiniDimensions);
                        BlockEntity? be = ship.Dimension.GetBlockEntity(miniDimPos);
                        OarProbeTarget? target = TryClassifyOar(be);
                        if (target == null) continue;

                        // Counted separately from WorldOarsSeen so the miss report can tell ship
                        // oars apart from world placements.
                        search.OarsSeen++;
                        // Centre of the member block (InternalY for sub-block
                        // offset) → world position via the one converter.
                        Vintagestory.API.MathTools.Vec3d worldCenter =
                            RenteVo.Shipwright.Util.MiniDimCoords.OffsetToWorld(
                                target.Pos.X + 0.5, target.Pos.InternalY + 0.5, target.Pos.Z + 0.5,
                                ship.Dimension, ship.Pos);
                        double dxs = worldCenter.X - worldPos.X;
                        double dys = worldCenter.Y - worldPos.Y;
                        double dzs = worldCenter.Z - worldPos.Z;
                        double d2s = dxs * dxs + dys * dys + dzs * dzs;
                        double dists = Math.Sqrt(d2s);
                        if (dists < search.ClosestDistanceSeen) search.ClosestDistanceSeen = dists;

                        if (d2s > NearestOarRangeSquared) continue;
                        if (d2s < bestDist) { bestDist = d2s; best = target; }
                    }
                }
            }
        }

        // Returns null when no oar of either form lies within 24 blocks, even if some were seen
        // farther away.
        return best;
    }

    /// <summary>
    /// Mutable tallies written by FindNearestOar and used only for the miss message.
    /// </summary>
    private sealed class SearchResult
    {
        public int ShipsScanned;
        public int OarsSeen;
        public int WorldOarsSeen;
        /// <summary>
        /// Starts at double.MaxValue so the first oar seen at any distance replaces it.
        /// </summary>
        public double ClosestDistanceSeen = double.MaxValue;
    }

    private sealed class OarProbeTarget
    {
        public string FormLabel { get; }
        public BlockPos Pos { get; }
        /// <summary>
        /// Deferred probe bound to the matching block entity or behaviour, and run only for the
        /// chosen oar.
        /// </summary>
        public Func<string> Dump { get; }

        public OarProbeTarget(string formLabel, BlockPos pos, Func<string> dump)
        {
            FormLabel = formLabel;
            Pos = pos;
            Dump = dump;
        }
    }
}
