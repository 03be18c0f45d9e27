using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using RenteVo.Systems;

namespace RenteVo.Shipwright.Util
{
    public static class ShipyardFailureHighlighter
    {
        // Highlight slots for water-depth failures — cell-level visual overlays for detail.
        public const int SlotObstructed = 7100;
        public const int SlotShallow = 7101;

        // Structure-check highlight slots.
        public const int SlotHullBelowFrame = 7102;
        public const int SlotDisconnected = 7103;
        public const int SlotWetCorner = 7104;

        /// <summary>
        /// Arguments are passed to ToRgba in b, g, r order; keep the call as is so these constants
        /// show in the intended channel order.
        /// </summary>
        private static int HlColor(int a, int r, int g, int b)
            => ColorUtil.ToRgba(a, b, g, r);

        private static readonly int ColorObstructed = HlColor(96, 255, 48, 24);
        private static readonly int ColorShallow = HlColor(96, 255, 160, 24);
        private static readonly int ColorHullBelowFrame = HlColor(110, 225, 40, 170);
        private static readonly int ColorDisconnected = HlColor(110, 255, 140, 0);
        private static readonly int ColorWetCorner = HlColor(150, 240, 215, 40);

        // Per-player generation counter for safe timer cancellation.
        private static long generationCounter;
        /// <summary>
        /// Each paint stores a new generation for the player, so a timer from an older paint finds
        /// a newer value and leaves the new highlights alone.
        /// </summary>
        private static readonly Dictionary<string, long> paintGeneration = new Dictionary<string, long>();

        /// <summary>
        /// Highlight individual cells of the build area's columns that fail the
        /// water-depth check. Solid cells with no liquid above them in the column
        /// are painted as obstructed; solid cells below liquid are painted as
        /// shallow.
        /// </summary>
        /// <param name="maxCellsPerKind">
        /// Maximum highlighted cells per failure kind. 0 means use the built-in cap of 300.
        /// </param>
        /// <param name="ttlSeconds">
        /// Seconds before highlights auto-clear. 0 means use the built-in 12 s.
        /// </param>
        /// <param name="excludeCells">
        /// Optional set of packed coords to skip, e.g. cells already painted by
        /// another overlay. Pack each cell with
        /// <see cref="HullStructureAnalyzer.PackCoord"/>(x,y,z).
        /// </param>
        public static void HighlightWaterFailures(
            ICoreServerAPI sapi,
            IServerPlayer player,
            ProtectedZone zone,
            int requiredDepth,
            int maxCellsPerKind = 0,
            double ttlSeconds = 0,
            HashSet<long>? excludeCells = null)
        {
            if (maxCellsPerKind <= 0) maxCellsPerKind = 300;
            if (ttlSeconds <= 0) ttlSeconds = 12.0;

            // The scan starts one block below the zone's bottom face.
            int floorSurface = zone.CentroidY - zone.HalfExtentY - 1;
            var cursor = new BlockPos(0, 0, 0, 0);
            var scratch = new BlockPos(0, 0, 0, 0);
            var obstructedCells = new List<BlockPos>();
            var shallowCells = new List<BlockPos>();

            for (int x = zone.BuildMinX; x <= zone.BuildMaxX; x++)
            {
                for (int z = zone.BuildMinZ; z <= zone.BuildMaxZ; z++)
                {
                    // Stops scanning only once both kinds are full; while one still has room,
                    // columns keep being read.
                    if (obstructedCells.Count >= maxCellsPerKind && shallowCells.Count >= maxCellsPerKind) break;

                    var detail = WaterColumnChecker.ScanColumn(sapi.World, x, floorSurface, z, 0, cursor);
                    // Columns deep enough are not painted at all.
                    if (detail.Depth >= requiredDepth) continue;

                    int topLiquidY;
                    if (detail.Reason == WaterColumnChecker.ColumnStopReason.ObstructedBeforeWater)
                    {
                        topLiquidY = detail.StopY;
                    }
                    else
                    {
                        // A column with no liquid surface and no obstruction has nothing to anchor
                        // the check, so it is skipped.
                        if (detail.SurfaceY == int.MinValue) continue;
                        topLiquidY = detail.SurfaceY;
                    }

                    bool sawLiquid = false;
                    // Walks downward from the top liquid or stop point for requiredDepth cells;
                    // cells below that are not examined.
                    for (int cap = 0; cap < requiredDepth; cap++)
                    {
                        scratch.Set(x, topLiquidY - cap, z);
                        Block liquid = sapi.World.BlockAccessor.GetBlock(scratch, BlockLayersAccess.Fluid);
                        Block solid = sapi.World.BlockAccessor.GetBlock(scratch, BlockLayersAccess.Solid);

                        bool isLiquid = liquid != null && liquid.IsLiquid();
                        bool isSolid = solid != null && solid.BlockId != 0;

                        if (isLiquid)
                        {
                            sawLiquid = true;
                            continue;
                        }
                        if (!isSolid) continue;

                        // Skip cells already covered by another overlay (callers use this
                        // to avoid painting the same cell in two colours at once).
                        if (excludeCells != null && excludeCells.Contains(
                                HullStructureAnalyzer.PackCoord(scratch.X, scratch.Y, scratch.Z)))
                            continue;

                        // Solids under liquid read as shallow; solids before any liquid read as
                        // obstructing.
                        if (sawLiquid)
                        {
                            if (shallowCells.Count < maxCellsPerKind)
                                shallowCells.Add(scratch.Copy());
                        }
                        else if (obstructedCells.Count < maxCellsPerKind)
                        {
                            obstructedCells.Add(scratch.Copy());
                        }
                    }
                }
                if (obstructedCells.Count >= maxCellsPerKind && shallowCells.Count >= maxCellsPerKind) break;
            }

            SendHighlight(sapi, player, SlotObstructed, obstructedCells, ColorObstructed);
            SendHighlight(sapi, player, SlotShallow, shallowCells, ColorShallow);

            // Taking a new generation after sending makes any earlier pending clear for this
            // player do nothing.
            long gen = ++generationCounter;
            paintGeneration[player.PlayerUID] = gen;
            sapi.Event.RegisterCallback(_ =>
            {
                if (paintGeneration.TryGetValue(player.PlayerUID, out long current) && current == gen)
                    Clear(sapi, player);
            }, (int)(ttlSeconds * 1000));
        }

        /// <summary>
        /// Run the hull-structure analysis over the zone's build area and paint
        /// its hull-below-frame and disconnected cells.
        /// </summary>
        /// <param name="maxCellsPerKind">
        /// Maximum cells per kind passed to the analysis. 0 means use the built-in default of 300.
        /// </param>
        /// <param name="ttlSeconds">
        /// Seconds before highlights auto-clear. 0 means use the built-in default of 12 s.
        /// </param>
        public static void HighlightStructure(
            ICoreServerAPI sapi,
            IServerPlayer player,
            ProtectedZone zone,
            int maxCellsPerKind = 0,
            double ttlSeconds = 0)
        {
            if (maxCellsPerKind <= 0) maxCellsPerKind = 300;
            // Structure analysis spans the whole zone height, centroid minus to plus half extent.
            int entryY = zone.CentroidY - zone.HalfExtentY;
            int topY = zone.CentroidY + zone.HalfExtentY;

            List<BlockPos> cornerExclusions = ShipyardReadinessEvaluator.CornerExclusions(zone);
            HullStructureAnalyzer.Result result = HullStructureAnalyzer.Analyze(
                sapi.World,
                zone.BuildMinX, zone.BuildMaxX,
                zone.BuildMinZ, zone.BuildMaxZ,
                entryY, topY,
                16, 0,
                cornerExclusions,
                maxCellsPerKind);

            HighlightStructure(sapi, player, result, ttlSeconds);
        }

        /// <summary>
        /// Paint structure overlays using a pre-collected analysis result.
        /// The caller is responsible for having already called
        /// <c>HullStructureAnalyzer.Analyze</c>.
        /// </summary>
        internal static void HighlightStructure(
            ICoreServerAPI sapi,
            IServerPlayer player,
            HullStructureAnalyzer.Result result,
            double ttlSeconds = 0)
        {
            if (ttlSeconds <= 0) ttlSeconds = 12.0;
            SendHighlight(sapi, player, SlotHullBelowFrame, result.PurpleCells, ColorHullBelowFrame);
            SendHighlight(sapi, player, SlotDisconnected, result.AmberCells, ColorDisconnected);
            long gen = ++generationCounter;
            paintGeneration[player.PlayerUID] = gen;
            sapi.Event.RegisterCallback(_ =>
            {
                if (paintGeneration.TryGetValue(player.PlayerUID, out long cur) && cur == gen)
                    Clear(sapi, player);
            }, (int)(ttlSeconds * 1000));
        }

        /// <summary>
        /// Highlight wet corner cells, cleared after <paramref name="ttlSeconds"/>.
        /// </summary>
        public static void HighlightWetCorners(
            ICoreServerAPI sapi,
            IServerPlayer player,
            List<BlockPos> wetCorners,
            double ttlSeconds = 0)
        {
            if (ttlSeconds <= 0) ttlSeconds = 12.0;
            SendHighlight(sapi, player, SlotWetCorner, wetCorners, ColorWetCorner);
            long gen = ++generationCounter;
            paintGeneration[player.PlayerUID] = gen;
            sapi.Event.RegisterCallback(_ =>
            {
                if (paintGeneration.TryGetValue(player.PlayerUID, out long cur) && cur == gen)
                    Clear(sapi, player);
            }, (int)(ttlSeconds * 1000));
        }

        /// <summary>
        /// Clear only water-column highlights.
        /// </summary>
        public static void ClearWater(ICoreServerAPI sapi, IServerPlayer player)
        {
            try
            {
                // Resets only the water slots and leaves the generation alone, so a pending timer
                // can still clear the other slots later.
                SendHighlight(sapi, player, SlotObstructed, new List<BlockPos>(), 0);
                SendHighlight(sapi, player, SlotShallow, new List<BlockPos>(), 0);
            }
            catch { }
        }

        public static void Clear(ICoreServerAPI sapi, IServerPlayer player)
        {
            // Bumping the generation cancels any pending auto-clear, so a later paint is not wiped
            // by an old timer.
            paintGeneration[player.PlayerUID] = ++generationCounter;
            try
            {
                SendHighlight(sapi, player, SlotObstructed, new List<BlockPos>(), 0);
                SendHighlight(sapi, player, SlotShallow, new List<BlockPos>(), 0);
                SendHighlight(sapi, player, SlotHullBelowFrame, new List<BlockPos>(), 0);
                SendHighlight(sapi, player, SlotDisconnected, new List<BlockPos>(), 0);
                SendHighlight(sapi, player, SlotWetCorner, new List<BlockPos>(), 0);
            }
            catch
            {
            }
        }

        private static void SendHighlight(
            ICoreServerAPI sapi,
            IServerPlayer player,
            int slot,
            List<BlockPos> cells,
            int color)
        {
            // One colour is sent per cell; an empty list clears that slot.
            var colors = new List<int>(cells.Count);
            for (int i = 0; i < cells.Count; i++) colors.Add(color);
            sapi.World.HighlightBlocks(
                player,
                slot,
                cells,
                colors,
                EnumHighlightBlocksMode.Absolute,
                EnumHighlightShape.Arbitrary,
                1f);
        }
    }
}
