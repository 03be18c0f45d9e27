using System;
using System.Text;
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Commands
{
    /// <summary>
    /// Te Lapa probe commands. These let a human -- or an automated worker --
    /// see what the runtime ocean-mask oracle believes.
    ///
    /// The command samples the mask around a point, prints it large, labels
    /// the nearest land in each cardinal direction, and dumps the grid to
    /// server-main.log so it can be read with file tools.
    /// </summary>
    public static class LapaMaskCommands
    {
        /// <summary>
        /// Half-size of the sampled window in pixels; the window is always 2r+1 pixels across, so
        /// 12 gives 25x25.
        /// </summary>
        private const int DefaultRadiusPixels = 12;   // 25x25 px
        private const int MinRadiusPixels = 2;
        private const int MaxRadiusPixels = 60;       // 121x121 px

        // Past this many rows the grid is written to the server log only;
        // chat gets the header + summary.
        private const int MaxChatRows = 31;

        private const string LogTag = "lapa/mask";

        /// <summary>
        ///   /ra lapa mask [radiusPixels] [xOffset] [zOffset]
        ///
        /// radiusPixels: window half-size in pixels. Default 12 ->
        ///   a 25x25 window. Clamped to [2, 60].
        ///
        /// xOffset/zOffset: block offset from world spawn (same convention as
        ///   /ra lapa oracle query). Omit both to centre on the caller.
        /// </summary>
        public static TextCommandResult HandleLapaMask(TextCommandCallingArgs args)
        {
            var player = args.Caller.Player;
            if (player?.Entity == null)
                return TestOutput.Error("lapa mask: caller has no entity.");

            // The caller's world API is the server API here, since these handlers run only on the
            // server.
            var sapi = (ICoreServerAPI)player.Entity.World.Api;

            int radiusPx = DefaultRadiusPixels;
            // A non-positive or missing radius keeps the default; anything else is clamped, so 1
            // becomes 2 and 200 becomes 60.
            if (args.Parsers[0].GetValue() is int r && r > 0)
                radiusPx = Math.Clamp(r, MinRadiusPixels, MaxRadiusPixels);

            var spawn = sapi.World.DefaultSpawnPosition;
            int spawnX = (int)spawn.X;
            int spawnZ = (int)spawn.Z;

            int centreX = (int)Math.Floor(player.Entity.Pos.X);
            int centreZ = (int)Math.Floor(player.Entity.Pos.Z);
            bool explicitCentre = false;
            // Both offsets must be present to override the centre; a single offset is ignored and
            // the caller's position is used.
            if (args.Parsers[1].GetValue() is int xo && args.Parsers[2].GetValue() is int zo)
            {
                // Offsets are relative to world spawn, so 0 0 centres on spawn rather than on
                // block 0,0.
                centreX = xo + spawnX;
                centreZ = zo + spawnZ;
                explicitCentre = true;
            }

            // The trailing 128 is passed straight to the oracle; a false return or a null oracle
            // both end the command with the reason logged.
            if (!OceanMaskOracle.TryCreate(sapi, out OceanMaskOracle oracle, out string reason, 128) || oracle == null)
            {
                string failure = $"lapa mask: {reason}";
                CommandLogHelper.DumpToServerLog(sapi, LogTag, failure);
                return TestOutput.Error(failure);
            }

            (int[] values, int pixelMinX, int pixelMinZ, int size) = oracle.SampleAround(centreX, centreZ, radiusPx);

            int bpp = oracle.BlocksPerPixel;
            // Pixel holding the centre block; it is drawn as @ and used as the start of the
            // nearest-land scans.
            int cornerPixelX = oracle.BlockToPixel(centreX);
            int cornerPixelZ = oracle.BlockToPixel(centreZ);
            int mapSizeX = sapi.WorldManager.MapSizeX;
            int mapSizeZ = sapi.WorldManager.MapSizeZ;

            // Rows run in ascending pixel Z, so north (-Z) is at the top;
            // columns run in ascending pixel X, so east (+X) is to the right.
            var sb = new StringBuilder();
            int landCells = 0;
            int oceanCells = 0;
            int outsideCells = 0;

            for (int cz = 0; cz < size; cz++)
            {
                int pixelZ = pixelMinZ + cz;
                for (int cx = 0; cx < size; cx++)
                {
                    int pixelX = pixelMinX + cx;
                    int value = values[cz * size + cx];

                    char glyph;
                    // Outside-world cells are counted separately and never added to the land or
                    // ocean totals.
                    if (IsOutsideWorld(pixelX, pixelZ, bpp, mapSizeX, mapSizeZ))
                    {
                        glyph = '?';
                        outsideCells++;
                    }
                    else if (pixelX == cornerPixelX && pixelZ == cornerPixelZ)
                    {
                        glyph = '@';
                        // The centre cell still counts toward the land/ocean composition even
                        // though it is drawn as @.
                        if (oracle.IsLand(value)) landCells++; else oceanCells++;
                    }
                    else
                    {
                        glyph = Glyph(value, oracle.Threshold);
                        if (oracle.IsLand(value)) landCells++; else oceanCells++;
                    }

                    sb.Append(glyph).Append(glyph); // double-width so the map is squarer
                }
                sb.Append('\n');
            }

            string north = DescribeNearestLand(oracle, values, size, cornerPixelX, cornerPixelZ, pixelMinX, pixelMinZ, stepX: 0, stepZ: -1, blocksPerPixel: bpp);
            string south = DescribeNearestLand(oracle, values, size, cornerPixelX, cornerPixelZ, pixelMinX, pixelMinZ, stepX: 0, stepZ: 1, blocksPerPixel: bpp);
            string east = DescribeNearestLand(oracle, values, size, cornerPixelX, cornerPixelZ, pixelMinX, pixelMinZ, stepX: 1, stepZ: 0, blocksPerPixel: bpp);
            string west = DescribeNearestLand(oracle, values, size, cornerPixelX, cornerPixelZ, pixelMinX, pixelMinZ, stepX: -1, stepZ: 0, blocksPerPixel: bpp);

            // Reads the middle cell of the window, assuming SampleAround puts the centre pixel at
            // offset radiusPx on both axes.
            int centreValue = values[radiusPx * size + radiusPx];
            bool centreLand = oracle.IsLand(centreValue);
            // Example: 25 pixels at 4 blocks per pixel gives a 100-block window.
            int diameterBlocks = size * bpp;

            var full = new StringBuilder();
            full.AppendLine("Te Lapa -- ocean mask probe");
            full.AppendLine($"  Centre (abs):    X={centreX}  Z={centreZ}" + (explicitCentre ? "  [from arguments]" : "  [caller]"));
            full.AppendLine($"  Centre (F3):     X={centreX - spawnX}  Z={centreZ - spawnZ}");
            full.AppendLine($"  Centre pixel:    px={cornerPixelX}  pz={cornerPixelZ}  -> {(centreLand ? "LAND" : "OCEAN")} (oceanicity {centreValue})");
            full.AppendLine($"  Window:          {size}x{size} pixels = {diameterBlocks}x{diameterBlocks} blocks");
            full.AppendLine($"  Pixel size:      {bpp} blocks   Threshold: {oracle.Threshold}");
            full.AppendLine($"  Composition:     {landCells} land / {oceanCells} ocean" + (outsideCells > 0 ? $" / {outsideCells} outside world" : ""));
            full.AppendLine("  Nearest land:");
            full.AppendLine($"    north (-Z): {north}");
            full.AppendLine($"    south (+Z): {south}");
            full.AppendLine($"    east  (+X): {east}");
            full.AppendLine($"    west  (-X): {west}");
            full.AppendLine("  Legend: ## solid land  ++ land near cutoff  ,, ocean near cutoff  .. open ocean  @@ you  ?? outside world");
            full.AppendLine("  Orientation: north (-Z) at top, east (+X) to the right.");
            full.AppendLine();
            full.Append(sb);

            string output = full.ToString();

            // Always dump the complete grid to server-main.log -- this is the
            // agent-readable artifact.
            CommandLogHelper.DumpToServerLog(sapi, LogTag, output);

            // Keep the chat reply small.
            if (size > MaxChatRows)
            {
                var brief = new StringBuilder();
                brief.AppendLine($"Te Lapa -- ocean mask probe ({size}x{size} pixels = {diameterBlocks}x{diameterBlocks} blocks)");
                brief.AppendLine($"  Centre: {(centreLand ? "LAND" : "OCEAN")} (oceanicity {centreValue})");
                brief.AppendLine($"  Composition: {landCells} land / {oceanCells} ocean" + (outsideCells > 0 ? $" / {outsideCells} outside world" : ""));
                brief.AppendLine($"  Nearest land -- N: {north}  S: {south}  E: {east}  W: {west}");
                brief.Append($"  Map too large for chat ({size} rows > {MaxChatRows});" + " full grid written to server-main.log under [RA:lapa/mask].");
                return TestOutput.Success(brief.ToString());
            }

            return TestOutput.Success(output);
        }

        private static bool IsOutsideWorld(int pixelX, int pixelZ, int blocksPerPixel, int mapSizeX, int mapSizeZ)
        {
            int blockX = pixelX * blocksPerPixel;
            int blockZ = pixelZ * blocksPerPixel;
            // A pixel is outside when its whole block span lies before 0 or starts at or past the
            // map edge; one that only overlaps the edge still counts as inside.
            return blockX + blocksPerPixel <= 0 || blockX >= mapSizeX
                || blockZ + blocksPerPixel <= 0 || blockZ >= mapSizeZ;
        }

        private static char Glyph(int oceanicity, int threshold)
        {
            // With threshold 100, fuzz is 50: below 50 is '#', 50-99 '+', 100-149 ',', and 150 or
            // more '.'.
            int fuzz = threshold / 2;
            if (oceanicity < fuzz) return '#';              // solid land
            if (oceanicity < threshold) return '+';         // land, near cutoff
            if (oceanicity < threshold + fuzz) return ',';  // ocean, near cutoff
            return '.';                                     // open ocean
        }

        /// <summary>
        /// Steps from the centre pixel in the given direction and describes the
        /// distance to the first land cell, or reports none inside the window.
        ///
        /// The centre is given in world pixel coordinates and converted to a
        /// cell position within the window (0..size-1) before stepping.
        /// </summary>
        private static string DescribeNearestLand(OceanMaskOracle oracle, int[] values, int size,
            int centrePx, int centrePz, int pixelMinX, int pixelMinZ, int stepX, int stepZ, int blocksPerPixel)
        {
            int centreColumn = centrePx - pixelMinX;
            int centreRow = centrePz - pixelMinZ;
            // Stops when the scan leaves the window, so a centre near the edge scans fewer cells
            // in that direction.
            for (int step = 1; step < size; step++)
            {
                int lineCol = centreColumn + stepX * step;
                int lineRow = centreRow + stepZ * step;
                if (lineCol < 0 || lineCol >= size || lineRow < 0 || lineRow >= size) break;
                if (oracle.IsLand(values[lineRow * size + lineCol]))
                {
                    // Counts only the ocean pixels crossed before the land pixel: land one step
                    // away reports ~0 blocks.
                    int blocks = (step - 1) * blocksPerPixel;
                    return $"~{blocks} blocks ({step} px)";
                }
            }
            // The reach uses half the window width, which can differ from the distance actually
            // scanned when the centre is not in the middle of the window.
            int reach = size / 2 * blocksPerPixel;
            return $"none within {reach} blocks";
        }
    }
}
