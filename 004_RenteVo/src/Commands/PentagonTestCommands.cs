using System;
using System.Collections.Generic;
using System.Text;
using RenteVo.Totem;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Commands
{
    /// <summary>
    /// Test commands for the pentagon formation validator.
    ///
    /// /ra totem pentagon spawn &lt;radius&gt; [fill]
    ///   Spawns a regular pentagon centred at the player's position with the
    ///   given circumradius. Vertices are at 72° intervals starting from 90°,
    ///   so vertex 0 lies on the +Z axis. The Y coordinate matches the player's Y.
    ///   Sand-chalk blocks are placed at each vertex; the optional "fill"
    ///   argument also places sand-chalk blocks on the pentagon's interior.
    ///   Logs the vertex coordinates and validation result.
    ///
    /// /ra totem pentagon check
    ///   Scans blocks within 20 blocks of the player for sand-chalk blocks
    ///   (game:sand-chalk-*), collects the 5 nearest, runs the validator,
    ///   and logs vertex coordinates, side lengths, and angles.
    /// </summary>
    public static class PentagonTestCommands
    {
        public static void Register(ICoreServerAPI sapi)
        {
            // Argument parsers come from the server's chat command system.
            CommandArgumentParsers parsers = sapi.ChatCommands.Parsers;

            // We need to register these as subcommands of the existing /ra totem command.
            // Use GetOrCreate on the ra command and then create the pentagon hierarchy.
            sapi.ChatCommands.GetOrCreate("ra")
                .RequiresPrivilege(Privilege.gamemode)
                .BeginSubCommand("totem")
                    .BeginSubCommand("pentagon")
                        .WithDescription("Pentagon formation test commands.")
                        .BeginSubCommand("spawn")
                            .WithDescription("Spawn a regular pentagon at player position. " +
                                             "Radius is in blocks. Optional 'fill' argument fills interior. " +
                                             "Usage: /ra totem pentagon spawn 5 [fill]")
                            .WithArgs(
                                parsers.Word("radius"),
                                parsers.OptionalWord("fill"))
                            .HandleWith(CommandFeedback.Wrap(HandleSpawn, "totem/pentagon/spawn"))
                        .EndSubCommand()
                        .BeginSubCommand("check")
                            .WithDescription("Scan for pentagon formations within 20 blocks. " +
                                             "Groups nearest 5 sand-chalk blocks and validates.")
                            .HandleWith(CommandFeedback.Wrap(HandleCheck, "totem/pentagon/check"))
                        .EndSubCommand()
                    .EndSubCommand()
                .EndSubCommand();
        }

        // ── /ra totem pentagon spawn <radius> [fill] ──

        private static TextCommandResult HandleSpawn(TextCommandCallingArgs args)
        {
            ICoreServerAPI sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi == null)
            {
                return CommandFeedback.Err(args, "Server API unavailable.", "totem/pentagon/spawn");
            }

            IServerPlayer player = args.Caller.Player as IServerPlayer;
            if (player == null)
            {
                return CommandFeedback.Err(args, "Must be run by a player.", "totem/pentagon/spawn");
            }

            // Parse radius.
            if (!float.TryParse((string)args.Parsers[0].GetValue(), out float radiusF))
            {
                return CommandFeedback.Err(args, "Radius must be a number.", "totem/pentagon/spawn");
            }
            // Casting truncates toward zero, so 2.9 becomes 2 and 0.5 becomes 0, which the check
            // below rejects.
            int radius = (int)radiusF;
            if (radius < 1)
            {
                return CommandFeedback.Err(args, "Radius must be at least 1.", "totem/pentagon/spawn");
            }

            // The check is case-sensitive and exact; "Fill" or any other word means no fill.
            bool fill = (string)args.Parsers[1].GetValue() == "fill";

            EntityPos pos = player.Entity.Pos;
            Vec3d center = pos.XYZ;
            int cx = (int)Math.Round(center.X);
            // Y is truncated while X and Z are rounded, so a player standing at Y=64.7 places
            // blocks at layer 64.
            int cy = (int)center.Y;
            int cz = (int)Math.Round(center.Z);

            // Compute pentagon vertices: 5 points at 72° intervals,
            // vertex 0 at 90° (on the +Z axis).
            BlockPos[] vertices = ComputePentagonVertices(cx, cy, cz, radius);

            // Place sand-chalk blocks at each vertex
            int chalkId = sapi.World.GetBlock(new AssetLocation("game:sand-chalk-1"))?.Id ?? 0;
            if (chalkId == 0)
            {
                return CommandFeedback.Err(args, "Cannot find block 'game:sand-chalk-1'.", "totem/pentagon/spawn");
            }

            foreach (BlockPos v in vertices)
            {
                // Overwrites whatever block is at each vertex, without any check.
                sapi.World.BlockAccessor.SetBlock(chalkId, v);
            }

            // Optionally fill interior
            if (fill)
            {
                List<BlockPos> interior = PentagonValidator.GetInteriorBlocks(vertices, cy);
                foreach (BlockPos b in interior)
                {
                    sapi.World.BlockAccessor.SetBlock(chalkId, b);
                }
            }

            // Validate and report
            PentagonValidator.ValidationResult result = PentagonValidator.Validate(vertices);

            var sb = new StringBuilder();
            sb.AppendLine($"Pentagon spawned at ({cx},{cz}) with radius {radius}");
            sb.AppendLine($"Vertices: {VertexString(vertices)}");
            sb.AppendLine($"Validation: {(result.IsValid ? "PASS" : "FAIL")}");
            if (!result.IsValid)
            {
                sb.AppendLine($"  Reason: {result.Reason}");
            }
            else
            {
                sb.AppendLine($"  Sides: {SideString(result.SideLengths)}");
                sb.AppendLine($"  Angles: {AngleString(result.InteriorAngles)}");
            }
            if (fill)
            {
                // Interior blocks are computed a second time only to count them; both calls use
                // the same vertices and Y, so the count matches what was placed.
                int interiorCount = PentagonValidator.GetInteriorBlocks(vertices, cy).Count;
                sb.AppendLine($"Interior filled with {interiorCount} blocks.");
            }

            return CommandFeedback.Ok(args, sb.ToString().TrimEnd(), "totem/pentagon/spawn");
        }

        // ── /ra totem pentagon check ──

        private static TextCommandResult HandleCheck(TextCommandCallingArgs args)
        {
            ICoreServerAPI sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi == null)
            {
                return CommandFeedback.Err(args, "Server API unavailable.", "totem/pentagon/check");
            }

            IServerPlayer player = args.Caller.Player as IServerPlayer;
            if (player == null)
            {
                return CommandFeedback.Err(args, "Must be run by a player.", "totem/pentagon/check");
            }

            EntityPos pos = player.Entity.Pos;
            Vec3d center = pos.XYZ;
            int cx = (int)Math.Round(center.X);
            // Unlike spawn, Y is rounded here, so at fractional heights the scan is centred on a
            // different layer than the one spawn uses.
            int cy = (int)Math.Round(center.Y);
            int cz = (int)Math.Round(center.Z);

            // Scan a 41x41 area (±20) at player Y level ±5 for sand-chalk blocks
            var chalkBlocks = new List<BlockPos>();
            // The loop covers 41 by 41 by 11 positions, so about 18,500 block reads on every call.
            for (int x = cx - 20; x <= cx + 20; x++)
            {
                for (int z = cz - 20; z <= cz + 20; z++)
                {
                    for (int y = cy - 5; y <= cy + 5; y++)
                    {
                        BlockPos bp = new BlockPos(x, y, z);
                        Block block = sapi.World.BlockAccessor.GetBlock(bp);
                        // Substring match, so any block whose path contains "sand-chalk" counts,
                        // not only sand-chalk-1.
                        if (block != null && block.Code != null && block.Code.Path.Contains("sand-chalk"))
                        {
                            chalkBlocks.Add(bp);
                        }
                    }
                }
            }

            if (chalkBlocks.Count < 5)
            {
                return CommandFeedback.Err(
                    args,
                    $"Found only {chalkBlocks.Count} chalk-sand blocks in range. Need at least 5.",
                    "totem/pentagon/check");
            }

            // Sort by distance from player to pick the 5 nearest
            chalkBlocks.Sort((a, b) =>
            {
                double da = Math.Sqrt((a.X - cx) * (a.X - cx) + (a.Z - cz) * (a.Z - cz));
                double db = Math.Sqrt((b.X - cx) * (b.X - cx) + (b.Z - cz) * (b.Z - cz));
                return da.CompareTo(db);
            });

            BlockPos[] nearest = new BlockPos[5];
            // Safe to copy 5 here because the count was checked to be at least 5 above. Any extra
            // blocks beyond the nearest five are ignored.
            Array.Copy(chalkBlocks.ToArray(), nearest, 5);

            // Validate
            PentagonValidator.ValidationResult result = PentagonValidator.Validate(nearest);

            var sb = new StringBuilder();
            sb.AppendLine($"Found {chalkBlocks.Count} chalk-sand blocks. Using 5 nearest:");
            sb.AppendLine($"Vertices: {VertexString(nearest)}");
            sb.AppendLine($"Validation: {(result.IsValid ? "PASS" : "FAIL")}");
            if (!result.IsValid)
            {
                sb.AppendLine($"  Reason: {result.Reason}");
            }
            else
            {
                sb.AppendLine($"  Sides: {SideString(result.SideLengths)}");
                sb.AppendLine($"  Angles: {AngleString(result.InteriorAngles)}");
            }

            return CommandFeedback.Ok(args, sb.ToString().TrimEnd(), "totem/pentagon/check");
        }

        // ── Shared helpers ──

        private static BlockPos[] ComputePentagonVertices(int cx, int cy, int cz, int radius)
        {
            BlockPos[] verts = new BlockPos[5];
            for (int i = 0; i < 5; i++)
            {
                // Start at 90° (north in the X/Z plane where North = -Z, so 90° = +Z = south,
                // but for our purposes the direction is arbitrary — what matters is the shape).
                // Vertices at 72° intervals starting from 90°.
                double angleDeg = 90.0 + i * 72.0;
                double angleRad = angleDeg * Math.PI / 180.0;
                // cos/sin of 90° gives dx=0 and dz=radius, so vertex 0 is on +Z. For example,
                // radius 5 gives vertices near (0,5), (-5,2), (-3,-4), (3,-4), (5,2).
                double dx = radius * Math.Cos(angleRad);
                double dz = radius * Math.Sin(angleRad);
                int vx = cx + (int)Math.Round(dx);
                int vz = cz + (int)Math.Round(dz);
                verts[i] = new BlockPos(vx, cy, vz);
            }
            return verts;
        }

        private static string VertexString(BlockPos[] vertices)
        {
            // Guard against division by zero in the centroid calculation below.
            if (vertices.Length == 0) return "";
            // Compute centroid for relative display
            double cx = 0, cz = 0;
            foreach (BlockPos v in vertices)
            {
                cx += v.X;
                cz += v.Z;
            }
            cx /= vertices.Length;
            cz /= vertices.Length;
            var parts = new List<string>();
            foreach (BlockPos v in vertices)
            {
                // Coordinates are shown relative to the centroid so the shape can be compared
                // regardless of world position; each value is rounded to a whole block.
                int relX = (int)Math.Round(v.X - cx);
                int relZ = (int)Math.Round(v.Z - cz);
                parts.Add($"({relX},{relZ})");
            }
            return string.Join(" ", parts);
        }

        private static string SideString(double[] sides)
        {
            if (sides == null || sides.Length == 0) return "";
            var parts = new List<string>();
            foreach (double d in sides)
            {
                parts.Add($"{d:F2}");
            }
            return string.Join(", ", parts);
        }

        private static string AngleString(double[] angles)
        {
            if (angles == null || angles.Length == 0) return "";
            var parts = new List<string>();
            foreach (double d in angles)
            {
                parts.Add($"{d:F1}°");
            }
            return string.Join(", ", parts);
        }
    }
}
