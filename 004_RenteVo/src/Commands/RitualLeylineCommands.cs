/*
 * Server commands that report on and act on ley-line hotspots near the calling player. Each
 * handler checks that the caller has an entity, reads the ley-line settings from
 * RenteVoModSystem.Config and the world seed, and asks LeyLineSystem for an intensity or for
 * hotspot positions in absolute coordinates. The /leyline and /tpleyline replies show X and Z
 * relative to the default spawn, while /leylines lists absolute values. Chunk checks and
 * teleporting use absolute coordinates. Every reply, error or success, is written to the server
 * log through CommandLogHelper and then returned as a TestOutput result.
 */
using System;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using RenteVo.Config;
using RenteVo.Systems;

namespace RenteVo.Commands
{
    public static class RitualLeylineCommands
    {
        /// <summary>
        /// Converts absolute block coordinates to map-chunk indices by flooring and then shifting
        /// right by 5, which divides by 32 and rounds toward negative infinity. For example, X=70
        /// gives chunk 2 and X=-1.5 floors to -2, which gives chunk -1. A map chunk counts as
        /// loaded when GetMapChunk returns non-null.
        /// </summary>
        private static bool IsChunkLoadedAt(ICoreServerAPI sapi, double absX, double absZ)
        {
            int cx = (int)Math.Floor(absX) >> 5;
            int cz = (int)Math.Floor(absZ) >> 5;
            return sapi.WorldManager.GetMapChunk(cx, cz) != null;
        }

        // =========================================================
        // /leyline (Query intensity at current position)
        // =========================================================
        public static TextCommandResult HandleLeyline(TextCommandCallingArgs args)
        {
            // This API reference may be null when the caller has no entity. It is only used to log
            // the error in the branch below, and the main path reads the API again from the
            // player's world.
            ICoreServerAPI sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            IPlayer player = args.Caller.Player;
            if (player?.Entity == null)
            {
                string errMsg = "leyline: caller has no entity.";
                CommandLogHelper.DumpToServerLog(sapi, "leyline", errMsg);
                return TestOutput.Error(errMsg);
            }

            // This line is reached only after the null check above, so player.Entity and its World
            // can be dereferenced here.
            ICoreServerAPI api = player.Entity.World.Api as ICoreServerAPI;
            var cfg = RenteVoModSystem.Config;
            long worldSeed = api.World.Seed;

            // Player current absolute position (canonical coordinates).
            double absX = player.Entity.Pos.X;
            double absY = player.Entity.Pos.Y;
            double absZ = player.Entity.Pos.Z;

            // Spawn point in absolute coordinates.
            EntityPos spawn = api.World.DefaultSpawnPosition;
            double spawnX = spawn.X;
            double spawnZ = spawn.Z;

            // Player position relative to spawn (just for display).
            double relX = absX - spawnX;
            double relZ = absZ - spawnZ;

            // Intensity at the player's current position.
            double intensity = LeyLineSystem.GetIntensityAt(
                worldSeed, absX, absZ,
                cfg.LeyLineTileSize,
                cfg.LeyLineCoreRadius,
                cfg.LeyLineFalloffRadius,
                cfg.LeyLineJitter
            );

            // Nearest hotspot center (absolute coordinates).
            var hotspot = LeyLineSystem.FindNearestHotspot(
                worldSeed, absX, absZ,
                cfg.LeyLineTileSize,
                cfg.LeyLineJitter
            );
            double hotspotX = hotspot.x;
            double hotspotZ = hotspot.z;
            // FindNearestHotspot returns a squared distance, so the root is taken here only for
            // the "Distance" line.
            double distance = Math.Sqrt(hotspot.distSq);

            // The threshold is inclusive, so an intensity exactly equal to LeyLineMinIntensity
            // counts as ritual-capable.
            bool ritualCapable = intensity >= cfg.LeyLineMinIntensity;

            // Hotspot relative to spawn (for the /tp command hint).
            int hotRelX = (int)Math.Floor(hotspotX - spawnX);
            int hotRelZ = (int)Math.Floor(hotspotZ - spawnZ);

            // Surface Y at hotspot for teleport hint.
            int hotAbsX = (int)Math.Floor(hotspotX);
            int hotAbsZ = (int)Math.Floor(hotspotZ);
            // The rain-map height is the top block at that column, and +1 gives the first block
            // above the surface, so the hint points to a standing position.
            int hotY = api.World.BlockAccessor.GetRainMapHeightAt(hotAbsX, hotAbsZ) + 1;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Ley-Line Status");
            sb.AppendLine($"  Your pos:        X={relX:F0}  Y={absY:F0}  Z={relZ:F0}");
            sb.AppendLine($"  Intensity:       {intensity:F3}" + (ritualCapable ? " (ritual-capable)" : " (below threshold)"));
            sb.AppendLine($"  Min threshold:   {cfg.LeyLineMinIntensity:F2}");
            sb.AppendLine($"  Nearest hotspot: X={hotRelX}  Y={hotY}  Z={hotRelZ}");
            sb.AppendLine($"  Distance:        {distance:F0} blocks");
            // This line repeats the spawn-relative X/Z and absolute Y from the "Nearest hotspot"
            // line in command form.
            sb.AppendLine($"  /tp {hotRelX} {hotY} {hotRelZ}");
            sb.AppendLine($"  Tile: {cfg.LeyLineTileSize} | " +
                          $"Core: {cfg.LeyLineCoreRadius} | " +
                          $"Falloff: {cfg.LeyLineFalloffRadius}");

            string output = sb.ToString();
            // The full multi-line report is logged as well as returned, so the server log has the
            // same text the player sees.
            CommandLogHelper.DumpToServerLog(api, "leyline", output);
            return TestOutput.Success(output);
        }

        // =========================================================
        // /tpleyline (Teleport to nearest hotspot)
        // =========================================================
        public static TextCommandResult HandleTpLeyline(TextCommandCallingArgs args)
        {
            ICoreServerAPI sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            IPlayer player = args.Caller.Player;
            if (player?.Entity == null)
            {
                string errMsg = "tpleyline: caller has no entity.";
                CommandLogHelper.DumpToServerLog(sapi, "leyline/tp", errMsg);
                return TestOutput.Error(errMsg);
            }

            ICoreServerAPI api = player.Entity.World.Api as ICoreServerAPI;
            var cfg = RenteVoModSystem.Config;
            long worldSeed = api.World.Seed;

            double px = player.Entity.Pos.X;
            double pz = player.Entity.Pos.Z;

            // Find the nearest hotspot center in absolute coordinates.
            var hotspot = LeyLineSystem.FindNearestHotspot(
                worldSeed, px, pz,
                cfg.LeyLineTileSize,
                cfg.LeyLineJitter
            );
            double hx = hotspot.x;
            double hz = hotspot.z;
            double hDistSq = hotspot.distSq;

            // Compute surface Y at the hotspot center from the chunk's rain-map heightmap.
            int absXInt = (int)Math.Floor(hx);
            int absZInt = (int)Math.Floor(hz);
            // The +1 places the player on top of the highest rain-blocking block instead of inside
            // it.
            double destY = api.World.BlockAccessor.GetRainMapHeightAt(absXInt, absZInt) + 1;

            // Pre-check: is the destination chunk loaded?
            if (!IsChunkLoadedAt(api, hx, hz))
            {
                EntityPos spawnPos = api.World.DefaultSpawnPosition;
                int relx = (int)Math.Floor(hx - spawnPos.X);
                int relz = (int)Math.Floor(hz - spawnPos.Z);
                double dist = Math.Sqrt(hDistSq);
                string msg = $"Nearest hotspot at X={relx} Z={relz} " +
                             $"({dist:F0} blocks away) is in an unloaded chunk. " +
                             $"Move closer and try again.";
                CommandLogHelper.DumpToServerLog(api, "leyline/tp", msg);
                return TestOutput.Error(msg);
            }

            // The player is moved to the exact, unfloored hotspot center on X/Z. Only Y is snapped
            // to the surface height computed above.
            player.Entity.TeleportToDouble(hx, destY, hz);

            // Spawn is read again to build the spawn-relative coordinates for the success message.
            // The Y shown is destY truncated to int.
            EntityPos spawn = api.World.DefaultSpawnPosition;
            int relXInt = (int)Math.Floor(hx - spawn.X);
            int relZInt = (int)Math.Floor(hz - spawn.Z);
            double distance = Math.Sqrt(hDistSq);

            string okMsg = $"Teleported to nearest hotspot center at X={relXInt} Y={(int)destY} Z={relZInt} " +
                           $"(was {distance:F0} blocks away).";
            CommandLogHelper.DumpToServerLog(api, "leyline/tp", okMsg);
            return TestOutput.Success(okMsg);
        }

        // =========================================================
        // /leylines [radius]
        // =========================================================
        public static TextCommandResult HandleLeylines(TextCommandCallingArgs args)
        {
            ICoreServerAPI sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            IPlayer player = args.Caller.Player;
            if (player?.Entity == null)
            {
                string errMsg = "leylines: caller has no entity.";
                CommandLogHelper.DumpToServerLog(sapi, "leyline/list", errMsg);
                return TestOutput.Error(errMsg);
            }

            ICoreServerAPI api = player.Entity.World.Api as ICoreServerAPI;
            var cfg = RenteVoModSystem.Config;
            long worldSeed = api.World.Seed;

            // Read optional radius arg, default 2000.
            int radius = 2000;
            // The value is accepted only if the first parser yields an int greater than zero. A
            // missing, zero or negative argument keeps the default, so "/leylines -50" searches
            // 2000 blocks.
            object argVal = args.Parsers[0].GetValue();
            if (argVal is int parsedRadius && parsedRadius > 0)
            {
                radius = parsedRadius;
            }

            double px = player.Entity.Pos.X;
            double pz = player.Entity.Pos.Z;

            // Get hotspots within radius (returns absolute coordinates).
            var list = LeyLineSystem.FindHotspotsInRadius(
                worldSeed, px, pz,
                radius,
                cfg.LeyLineTileSize,
                cfg.LeyLineJitter
            );

            // This check runs before chunk filtering, so "none in range" gets a different message
            // from "some in range but none loaded". Both cases are reported as success, not error.
            if (list.Count == 0)
            {
                string noneMsg = $"No hotspots within {radius} blocks of your position.";
                CommandLogHelper.DumpToServerLog(api, "leyline/list", noneMsg);
                return TestOutput.Success(noneMsg);
            }

            // Filter to loaded chunks only.
            int totalInRadius = list.Count;
            list.RemoveAll(h => !IsChunkLoadedAt(api, h.x, h.z));
            if (list.Count == 0)
            {
                string noneMsg = $"{totalInRadius} hotspot(s) within {radius} blocks, " +
                                 $"but none are in loaded chunks. Move around to load more terrain.";
                CommandLogHelper.DumpToServerLog(api, "leyline/list", noneMsg);
                return TestOutput.Success(noneMsg);
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Ley-Line Hotspots within {radius} blocks ({list.Count} in loaded chunks):");

            int n = 0;
            // Entries are listed in the order FindHotspotsInRadius returned them, because no
            // sorting happens here.
            foreach (var (absX, absZ, distSq) in list)
            {
                n++;
                double dist = Math.Sqrt(distSq);

                // The tile index comes from LeyLineSystem.FloorDiv, applied to the floored
                // absolute coordinate and the configured tile size.
                int tileX = LeyLineSystem.FloorDiv((int)Math.Floor(absX), cfg.LeyLineTileSize);
                int tileZ = LeyLineSystem.FloorDiv((int)Math.Floor(absZ), cfg.LeyLineTileSize);

                // This listing prints absolute coordinates, unlike /leyline and /tpleyline, which
                // show spawn-relative X/Z.
                sb.AppendLine($"  {n}. ({absX:F0}, {absZ:F0}). {dist:F0} blocks. tile [{tileX},{tileZ}]");

                // Output is capped at 20 entries. With 27 loaded hotspots, twenty lines are
                // printed followed by "... and 7 more."
                if (n >= 20)
                {
                    if (list.Count > 20)
                    {
                        sb.AppendLine($"  ... and {list.Count - 20} more.");
                    }
                    break;
                }
            }

            // The difference is exactly what RemoveAll filtered out. For example, 30 found with 27
            // loaded appends "(3 more in unloaded chunks, not shown)".
            if (totalInRadius > list.Count)
            {
                sb.AppendLine($"  ({totalInRadius - list.Count} more in unloaded chunks, not shown)");
            }

            string listing = sb.ToString();
            CommandLogHelper.DumpToServerLog(api, "leyline/list", listing);
            return TestOutput.Success(listing);
        }
    }
}
