/*
 * Registers server chat subcommands under ra totem altar and ra totem pentagram, which let a
 * player with the gamemode privilege inspect, build, drive and tear down a totem altar in the
 * world. Most handlers start the same way: they get the server API from the calling entity, scan a
 * box around the caller for the nearest block entity carrying BEBehaviorAltarDias, and then read
 * or change that behavior and the blocks around it. Setup and prep instead build a new altar where
 * the caller stands. They place a chiseled dias, fill it as a solid microblock, lay a 15x15 sand
 * layer one block below, compute the pentagram from the world seed, place five vertex blocks, and
 * only then notify the dias behavior. Each handler is wrapped by CommandFeedback.Wrap and answers
 * through CommandFeedback.Ok or Err, tagged with its subcommand path.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RenteVo.Totem.Altar;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Commands
{
    /// <summary>
    /// Totem-altar construction test commands under
    /// <c>/ra totem altar</c>.
    /// </summary>
    public static class AltarTestCommands
    {
        /// <summary>
        /// Builds the whole tree in one fluent chain, so every BeginSubCommand needs its matching
        /// EndSubCommand. The last three calls close preview, pentagram and totem in that order,
        /// and the call after recharge closes altar. GetOrCreate means the ra root may also be
        /// shared with other registration code, and the privilege requirement is set on that root.
        /// </summary>
        public static void Register(ICoreServerAPI sapi)
        {
            // Every argument below is a single Word token. Integer and tier parsing is done by
            // hand in the handlers, with int.TryParse for the preview radius and a switch for the
            // tier, so bad input reaches a handler as text rather than being rejected by the
            // parser.
            CommandArgumentParsers parsers = sapi.ChatCommands.Parsers;

            // Nesting is ra, then totem, then either altar with its eleven leaves or pentagram
            // with preview. Each HandleWith pairs a handler with the same path string the handler
            // passes to CommandFeedback, so the path tags seen in responses match these
            // registrations.
            sapi.ChatCommands.GetOrCreate("ra")
                .RequiresPrivilege(Privilege.gamemode)
                .BeginSubCommand("totem")
                    .BeginSubCommand("altar")
                    .WithDescription("Totem altar construction test commands.")

                    .BeginSubCommand("status")
                        .WithDescription("Show nearest dias readiness tier, fill progress, and vertex positions.")
                        .HandleWith(CommandFeedback.Wrap(HandleStatus, "totem/altar/status"))
                    .EndSubCommand()

                    .BeginSubCommand("fill")
                        .WithDescription("Auto-fill 15x15 zone around nearest dias with sand-chalk blocks.")
                        .HandleWith(CommandFeedback.Wrap(HandleFill, "totem/altar/fill"))
                    .EndSubCommand()

                    .BeginSubCommand("transform")
                        .WithDescription("Force pentagram computation and floor transformation (bypasses ley-line check for testing).")
                        .HandleWith(CommandFeedback.Wrap(HandleTransform, "totem/altar/transform"))
                    .EndSubCommand()

                    .BeginSubCommand("vertices")
                        .WithDescription("Place totemdiasvertex blocks at all 5 computed pentagram vertices.")
                        .HandleWith(CommandFeedback.Wrap(HandleVertices, "totem/altar/vertices"))
                    .EndSubCommand()

                    .BeginSubCommand("barrier")
                        .WithDescription("Toggle the player-exclusion barrier around the altar zone. Usage: /ra totem altar barrier <on|off>")
                        .WithArgs(parsers.Word("action"))
                        .HandleWith(CommandFeedback.Wrap(HandleBarrier, "totem/altar/barrier"))
                    .EndSubCommand()

                    .BeginSubCommand("reset")
                        .WithDescription("Reset nearest altar to initial state (removes all altar blocks, resets tier to Dormant).")
                        .HandleWith(CommandFeedback.Wrap(HandleReset, "totem/altar/reset"))
                    .EndSubCommand()

                    .BeginSubCommand("setup")
                        .WithDescription("One-shot dev command: places a dias placeholder, fills 15x15 sand zone, transforms the pentagram floor, and places all 5 vertex dias blocks. Uses placeholder blocks for any unresolvable assets. Usage: /ra totem altar setup")
                        .HandleWith(CommandFeedback.Wrap(HandleSetup, "totem/altar/setup"))
                    .EndSubCommand()

                    .BeginSubCommand("prep")
                        .WithDescription("Like setup, but leaves one sand block missing so the player can manually place it to trigger the zone-watcher floor-complete event. Does NOT transform the floor or place vertices -- those should fire organically. Usage: /ra totem altar prep")
                        .HandleWith(CommandFeedback.Wrap(HandlePrep, "totem/altar/prep"))
                    .EndSubCommand()

                    .BeginSubCommand("prime")
                        .WithDescription("Force-prime the nearest altar: sets phosphorite count to full and places a placeholder totem on the dias (if not already present). Triggers the Dormant -> Primed transition on the next lifecycle tick (~1 second). Usage: /ra totem altar prime")
                        .HandleWith(CommandFeedback.Wrap(HandlePrime, "totem/altar/prime"))
                    .EndSubCommand()

                    .BeginSubCommand("consecrate")
                        .WithDescription("Force-start a consecration ritual at the nearest altar with an explicit mastery tier override. Bypasses gem placement, totem scan, and ley-line gates. The altar must be at least NoviceReady. Usage: /ra totem altar consecrate [novice|practiced|skilled|master]")
                        .WithArgs(parsers.Word("tier"))
                        .HandleWith(CommandFeedback.Wrap(HandleConsecrate, "totem/altar/consecrate"))
                    .EndSubCommand()

                    .BeginSubCommand("recharge")
                        .WithDescription("Force-start a recharge ritual at the nearest altar with an explicit mastery tier override. Bypasses organic triggers. Uses the simplified 3-step flow (gate -> sit -> climax). Usage: /ra totem altar recharge [novice|practiced|skilled|master]")
                        .WithArgs(parsers.Word("tier"))
                        .HandleWith(CommandFeedback.Wrap(HandleRecharge, "totem/altar/recharge"))
                    .EndSubCommand()
                .EndSubCommand()

                .BeginSubCommand("pentagram")
                    .WithDescription("Pentagram geometry preview commands.")
                    .BeginSubCommand("preview")
                        .WithDescription("Compute pentagram geometry at player position with given radius. Reports vertex positions and star-line count. Usage: /ra totem pentagram preview 6")
                        .WithArgs(parsers.Word("radius"))
                        .HandleWith(CommandFeedback.Wrap(HandlePentagramPreview, "totem/pentagram/preview"))
                    .EndSubCommand()
                .EndSubCommand()
                .EndSubCommand();
        }

        /// <summary>
        /// Scans a 41x11x41 box around the caller: 20 blocks each way horizontally and 5
        /// vertically, 18,491 positions, and returns the dias closest to the caller. It returns
        /// null when the caller is not a server player or no block entity in the box carries the
        /// dias behavior.
        /// </summary>
        private static ValueTuple<BEBehaviorAltarDias, BlockPos>? FindNearestDias(TextCommandCallingArgs args, ICoreServerAPI sapi)
        {
            // A caller without a server player, such as the console, has no position to center the
            // scan on. It gets null, the same result as finding nothing, so handlers report "No
            // altar dias found" in that case too.
            IServerPlayer? host = args.Caller.Player as IServerPlayer;
            if (host is null) return null;

            // AsBlockPos floors the entity position to the block the caller occupies, and the scan
            // and the distance comparison both measure from that block.
            BlockPos playerPos = host.Entity.Pos.AsBlockPos;
            const int RADIUS = 20;
            ValueTuple<BEBehaviorAltarDias, BlockPos>? nearest = null;

            // Visits x, then y, then z, each from negative to positive. With the strict less-than
            // below, the first dias met wins a distance tie. Example: dias at dx -3 and dx +3 with
            // equal y and z both give squared distance 9, so the one at -3, visited first, is
            // kept.
            for (int dx = -RADIUS; dx <= RADIUS; dx++)
            {
                for (int dy = -5; dy <= 5; dy++)
                {
                    for (int dz = -RADIUS; dz <= RADIUS; dz++)
                    {
                        BlockPos pos = new BlockPos(
                            playerPos.X + dx,
                            playerPos.Y + dy,
                            playerPos.Z + dz);
                        // Most positions hold no block entity. The null-conditional chain then
                        // yields a null behavior, which the test below skips.
                        BlockEntity? be = sapi.World.BlockAccessor.GetBlockEntity(pos);
                        BEBehaviorAltarDias? behavior = be?.GetBehavior<BEBehaviorAltarDias>();
                        // Compares squared distances, so no square root is taken. The current
                        // best's distance is recomputed on every hit rather than cached, which
                        // only costs time when many dias are in range.
                        if (behavior is not null && (nearest is null || pos.DistanceSqTo(playerPos.X, playerPos.Y, playerPos.Z) < nearest.Value.Item2.DistanceSqTo(playerPos.X, playerPos.Y, playerPos.Z)))
                        {
                            nearest = new ValueTuple<BEBehaviorAltarDias, BlockPos>(behavior, pos);
                        }
                    }
                }
            }
            return nearest;
        }

        private static TextCommandResult HandleStatus(TextCommandCallingArgs args)
        {
            // The API comes from the calling entity. A caller with no entity gets the
            // "unavailable" error before any scan runs.
            ICoreServerAPI? sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi is null)
            {
                return CommandFeedback.Err(args, "Server API unavailable.", "totem/altar/status");
            }

            ValueTuple<BEBehaviorAltarDias, BlockPos>? nearest = FindNearestDias(args, sapi);
            if (nearest is null)
            {
                return CommandFeedback.Err(args, "No altar dias found within 20 blocks.", "totem/altar/status");
            }

            (BEBehaviorAltarDias bh, BlockPos pos) = nearest.Value;
            // The tier decides which sections follow. Vertices and placed gems are fetched up
            // front even when the tier means they will not be printed.
            ReadinessTier tier = bh.GetReadinessTier();
            BlockPos[]? vertices = bh.GetVertexPositions();
            Dictionary<int, string> placedGems = bh.GetPlacedGemTypes();

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("=== Altar Status ===");
            sb.AppendLine($"Position: ({pos.X}, {pos.Y}, {pos.Z})");
            sb.AppendLine($"Tier: {tier}");
            sb.AppendLine($"Phase: {bh.Phase}");
            sb.AppendLine();

            // At the Watching tier only fill progress is shown. The 225 is the 15x15 floor, the
            // same count that the fill, reset and setup loops with radius 7 produce.
            if (tier == ReadinessTier.Watching)
            {
                sb.AppendLine($"Floor Fill: {bh.FilledCount}/225 blocks");
            }
            else if (tier >= ReadinessTier.Vertices)
            {
                // The list is printed only when exactly five positions are stored. A null array or
                // any other length is reported as not computed instead of being indexed.
                if (vertices is not null && vertices.Length == 5)
                {
                    sb.AppendLine("Vertex Positions:");
                    for (int i = 0; i < 5; i++)
                    {
                        sb.AppendLine($"  V{i}: ({vertices[i].X}, {vertices[i].Y}, {vertices[i].Z})");
                    }
                }
                else
                {
                    sb.AppendLine("Vertex Positions: not computed");
                }
                sb.AppendLine();
                sb.AppendLine($"Vertex Dias: {bh.VertexDiasCount}/5");
            }

            // This check stands apart from the if/else above, so a tier that passes both prints
            // the vertex section and then the phosphorite and gem section.
            if (tier >= ReadinessTier.Gems)
            {
                sb.AppendLine($"Phosphorite: {bh.PhosphoriteFilled}/{bh.TotalPhosphoriteSlots}");
                sb.AppendLine($"Placed Gems: {placedGems.Count}/5");
                // Dictionary keys are vertex indices. Entries print in the dictionary's
                // enumeration order, which is not promised to be sorted by index.
                foreach (KeyValuePair<int, string> kvp in placedGems)
                {
                    sb.AppendLine($"  Vertex {kvp.Key}: {kvp.Value}");
                }
            }

            // TrimEnd drops the newline left by the last AppendLine so the reply does not end in a
            // blank line.
            return CommandFeedback.Ok(args, sb.ToString().TrimEnd(), "totem/altar/status");
        }

        private static TextCommandResult HandleFill(TextCommandCallingArgs args)
        {
            ICoreServerAPI? sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi is null)
            {
                return CommandFeedback.Err(args, "Server API unavailable.", "totem/altar/fill");
            }

            ValueTuple<BEBehaviorAltarDias, BlockPos>? nearest = FindNearestDias(args, sapi);
            if (nearest is null)
            {
                return CommandFeedback.Err(args, "No altar dias found within 20 blocks.", "totem/altar/fill");
            }

            BlockPos diasPos = nearest.Value.Item2;
            // The floor is the layer directly below the dias, the same Y that setup, prep and
            // reset use.
            int floorY = diasPos.Y - 1;
            // A radius of 7 gives 2*7+1 = 15 blocks per side, so the two loops visit 15*15 = 225
            // positions.
            const int FILL_RADIUS = 7;

            // Unlike setup and prep, there is no stone fallback here. If the sand-chalk block is
            // missing, nothing is placed and an error is returned.
            Block? sandBlock = sapi.World.GetBlock(new AssetLocation("game:sand-chalk"));
            if (sandBlock is null)
            {
                return CommandFeedback.Err(args, "Cannot find game:sand-chalk block.", "totem/altar/fill");
            }

            int placed = 0;
            for (int dx = -FILL_RADIUS; dx <= FILL_RADIUS; dx++)
            {
                for (int dz = -FILL_RADIUS; dz <= FILL_RADIUS; dz++)
                {
                    // The column under the dias is filled too, so this places all 225 watched
                    // positions.
                    BlockPos fillPos = new BlockPos(diasPos.X + dx, floorY, diasPos.Z + dz);
                    // SetBlock replaces whatever is at the position without checking it first, so
                    // placed counts writes rather than changes.
                    sapi.World.BlockAccessor.SetBlock(sandBlock.BlockId, fillPos);
                    placed++;
                }
            }

            return CommandFeedback.Ok(args, $"Filled 15x15 zone with sand-chalk blocks. Placed: {placed}", "totem/altar/fill");
        }

        private static TextCommandResult HandleTransform(TextCommandCallingArgs args)
        {
            ICoreServerAPI? sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi is null)
            {
                return CommandFeedback.Err(args, "Server API unavailable.", "totem/altar/transform");
            }

            ValueTuple<BEBehaviorAltarDias, BlockPos>? nearest = FindNearestDias(args, sapi);
            if (nearest is null)
            {
                return CommandFeedback.Err(args, "No altar dias found within 20 blocks.", "totem/altar/transform");
            }

            BlockPos diasPos = nearest.Value.Item2;
            // As in setup and prep, the geometry is centered on the floor, one layer below the dias.
            PentagramGeometry? geometry = PentagramGeometryComputer.Compute(sapi.World.Seed, new BlockPos(diasPos.X, diasPos.Y - 1, diasPos.Z), 7);

            // All three checks run before Vertices is indexed 0 to 4 below. An array of any other
            // length is treated the same as a failed computation.
            if (geometry is null || geometry.Vertices is null || geometry.Vertices.Length != 5)
            {
                return CommandFeedback.Err(args, "Pentagram computation failed.", "totem/altar/transform");
            }

            // The transformer receives the dias position as well as the geometry. No behavior
            // method is called here, unlike setup, so the dias behavior's own floor state is left
            // as it was.
            int transformed = AltarTransformer.TransformFloor(sapi, geometry, diasPos);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Pentagram transformation complete.");
            sb.AppendLine($"Transformed blocks: {transformed}");
            sb.AppendLine($"Star-line slots: {geometry.StarLineBlocks.Length}");
            sb.AppendLine("Vertex positions:");
            for (int i = 0; i < 5; i++)
            {
                sb.AppendLine($"  V{i}: ({geometry.Vertices[i].X}, {geometry.Vertices[i].Y}, {geometry.Vertices[i].Z})");
            }

            return CommandFeedback.Ok(args, sb.ToString().TrimEnd(), "totem/altar/transform");
        }

        private static TextCommandResult HandleVertices(TextCommandCallingArgs args)
        {
            ICoreServerAPI? sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi is null)
            {
                return CommandFeedback.Err(args, "Server API unavailable.", "totem/altar/vertices");
            }

            ValueTuple<BEBehaviorAltarDias, BlockPos>? nearest = FindNearestDias(args, sapi);
            if (nearest is null)
            {
                return CommandFeedback.Err(args, "No altar dias found within 20 blocks.", "totem/altar/vertices");
            }

            (BEBehaviorAltarDias diasBh, BlockPos diasPos) = nearest.Value;
            // Uses the positions the behavior already stores, which setup and prep write. Nothing
            // is computed here.
            BlockPos[]? vertices = diasBh.GetVertexPositions();

            if (vertices is null || vertices.Length != 5)
            {
                return CommandFeedback.Err(args, "Vertex positions not computed. Run /ra totem altar transform first.", "totem/altar/vertices");
            }

            Block? vertexBlock = sapi.World.GetBlock(new AssetLocation("rentevo:totemdiasvertex"));
            if (vertexBlock is null)
            {
                return CommandFeedback.Err(args, "Cannot find rentevo:totemdiasvertex block.", "totem/altar/vertices");
            }

            int placed = 0;
            for (int i = 0; i < 5; i++)
            {
                // Y comes from the dias, not from the stored vertex, so each vertex block sits
                // level with the dias while the stored vertex Y is ignored.
                BlockPos vPos = new BlockPos(vertices[i].X, diasPos.Y, vertices[i].Z);
                sapi.World.BlockAccessor.SetBlock(vertexBlock.BlockId, vPos);

                // If the placed block has no BETotemDiasVertex entity, initialization is skipped.
                // The vertex is still counted and the behavior is still notified.
                if (sapi.World.BlockAccessor.GetBlockEntity(vPos) is BETotemDiasVertex beVertex)
                {
                    beVertex.InitializeVertex(diasPos, i);
                }

                // Index i is the same slot passed to InitializeVertex, which ties each block to
                // the matching vertex slot in the behavior.
                diasBh.OnVertexDiasPlaced(i);
                placed++;
            }

            return CommandFeedback.Ok(args, $"Placed {placed}/5 vertex dias blocks at pentagram vertices.", "totem/altar/vertices");
        }

        private static TextCommandResult HandleBarrier(TextCommandCallingArgs args)
        {
            ICoreServerAPI? sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi is null)
            {
                return CommandFeedback.Err(args, "Server API unavailable.", "totem/altar/barrier");
            }

            IServerPlayer? host = args.Caller.Player as IServerPlayer;
            if (host is null)
            {
                return CommandFeedback.Err(args, "Must be run by a player.", "totem/altar/barrier");
            }

            // The barrier is a static instance held by the mod system. It is null until that
            // system sets it, and this is checked before the costly dias scan.
            AltarBarrier? barrier = RenteVoModSystem.AltarBarrier;
            if (barrier is null)
            {
                return CommandFeedback.Err(args, "AltarBarrier not initialized.", "totem/altar/barrier");
            }

            ValueTuple<BEBehaviorAltarDias, BlockPos>? nearest = FindNearestDias(args, sapi);
            if (nearest is null)
            {
                return CommandFeedback.Err(args, "No altar dias found within 20 blocks.", "totem/altar/barrier");
            }

            BlockPos diasPos = nearest.Value.Item2;

            // A missing value becomes an empty string and falls through to the unknown-action
            // error. Lowercasing lets On and OFF work.
            string action = ((args.Parsers[0].GetValue() as string) ?? "").ToLowerInvariant();
            if (action == "on")
            {
                const int RADIUS = 7;
                // The box spans 15x15 around the dias horizontally and from two blocks below the
                // dias to five above it, so 8 layers in all.
                BlockPos areaMin = new BlockPos(diasPos.X - RADIUS, diasPos.Y - 2, diasPos.Z - RADIUS);
                BlockPos areaMax = new BlockPos(diasPos.X + RADIUS, diasPos.Y + 5, diasPos.Z + RADIUS);
                // Activation is keyed by the caller's UID and the dias position. Deactivate below
                // takes only the dias position, so "off" from a different player at the same altar
                // still reaches it.
                barrier.Activate(host.PlayerUID, diasPos, areaMin, areaMax);
                return CommandFeedback.Ok(args,
                    $"Barrier activated at ({diasPos.X},{diasPos.Y},{diasPos.Z}). " +
                    $"Grace period ~4s, then enforcement begins.",
                    "totem/altar/barrier");
            }
            if (action == "off")
            {
                barrier.Deactivate(diasPos);
                return CommandFeedback.Ok(args,
                    $"Barrier deactivated at ({diasPos.X},{diasPos.Y},{diasPos.Z}).",
                    "totem/altar/barrier");
            }

            return CommandFeedback.Err(args, $"Unknown action '{action}'. Use 'on' or 'off'.", "totem/altar/barrier");
        }

        private static TextCommandResult HandleReset(TextCommandCallingArgs args)
        {
            ICoreServerAPI? sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi is null)
            {
                return CommandFeedback.Err(args, "Server API unavailable.", "totem/altar/reset");
            }

            ValueTuple<BEBehaviorAltarDias, BlockPos>? nearest = FindNearestDias(args, sapi);
            if (nearest is null)
            {
                return CommandFeedback.Err(args, "No altar dias found within 20 blocks.", "totem/altar/reset");
            }

            (BEBehaviorAltarDias diasBh, BlockPos diasPos) = nearest.Value;

            // Vertex positions are read before any block is changed, so they are still available
            // for the cleanup loop below.
            BlockPos[]? vertices = diasBh.GetVertexPositions();
            int cleared = 0;

            int floorY = diasPos.Y - 1;
            const int RADIUS = 7;

            // A bare "air" code resolves in the default game domain.
            Block? airBlock = sapi.World.GetBlock(new AssetLocation("air"));
            if (airBlock is null)
            {
                return CommandFeedback.Err(args, "Could not resolve air block.", "");
            }

            // As in fill, this includes the position under the dias, so cleared is always 225.
            for (int dx = -RADIUS; dx <= RADIUS; dx++)
            {
                for (int dz = -RADIUS; dz <= RADIUS; dz++)
                {
                    BlockPos floorPos = new BlockPos(diasPos.X + dx, floorY, diasPos.Z + dz);
                    sapi.World.BlockAccessor.SetBlock(airBlock.BlockId, floorPos);
                    cleared++;
                }
            }

            // Without stored positions the vertex blocks are not touched. The dias block itself is
            // never removed, so its behavior survives a reset.
            if (vertices is not null)
            {
                for (int i = 0; i < 5; i++)
                {
                    BlockPos vPos = new BlockPos(vertices[i].X, diasPos.Y, vertices[i].Z);
                    // The vertex position is set to air whatever block it holds, using the dias Y
                    // as in placement.
                    sapi.World.BlockAccessor.SetBlock(airBlock.BlockId, vPos);
                    // Mirrors OnVertexDiasPlaced by index, so the behavior's per-vertex state is
                    // undone slot by slot.
                    diasBh.OnVertexDiasRemoved(i);
                }
            }

            return CommandFeedback.Ok(args,
                $"Altar reset: cleared {cleared} floor blocks. " +
                $"Readiness tier reset to Dormant.",
                "totem/altar/reset");
        }

        private static TextCommandResult HandleSetup(TextCommandCallingArgs args)
        {
            ICoreServerAPI? sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi is null)
            {
                return CommandFeedback.Err(args, "Server API unavailable.", "totem/altar/setup");
            }

            // A player entity is required because the dias is placed at the player's own block,
            // not near an existing altar.
            IServerPlayer? player = args.Caller.Player as IServerPlayer;
            if (player?.Entity is null)
            {
                return CommandFeedback.Err(args, "Must be run by a player.", "totem/altar/setup");
            }

            StringBuilder warnings = new StringBuilder();

            IBlockAccessor ba = sapi.World.BlockAccessor;
            BlockPos playerPos = player.Entity.Pos.AsBlockPos;

            // A chiseled block is used so that its microblock entity can be filled as a solid cube
            // by InitializeSolidMicroblock below.
            Block? dias = sapi.World.GetBlock(new AssetLocation("game", "chiseledblock"));
            if (dias is null)
            {
                // Each asset falls back on its own and adds its own warning. The fallback can
                // itself be null, which the combined check below catches.
                dias = ResolveAnyStoneBlock(sapi);
                warnings.AppendLine("  [WARN] game:chiseledblock not found; using stone placeholder for dias.");
            }

            Block? sandFill = sapi.World.GetBlock(new AssetLocation("game", "sand-chalk"));
            if (sandFill is null)
            {
                sandFill = ResolveAnyStoneBlock(sapi);
                warnings.AppendLine("  [WARN] game:sand-chalk not found; using stone placeholder for sand fill.");
            }

            Block? vertexBlock = sapi.World.GetBlock(new AssetLocation("rentevo", "totemdiasvertex"));
            if (vertexBlock is null)
            {
                vertexBlock = ResolveAnyStoneBlock(sapi);
                warnings.AppendLine("  [WARN] rentevo:totemdiasvertex not found; using stone placeholder for vertices.");
            }

            // Checked only after all three lookups, so a world with none of the blocks fails once
            // with a single message.
            if (dias is null || sandFill is null || vertexBlock is null)
            {
                return CommandFeedback.Err(args, "Could not resolve any block type at all. Is the world loaded?", "totem/altar/setup");
            }

            // This block only sets the material inside the microblock. When it is missing, the
            // sand block is used instead, even if that is itself the stone placeholder.
            Block? matBlock = sapi.World.GetBlock(new AssetLocation("game", "rockpolished-whitemarble"));
            if (matBlock is null)
            {
                matBlock = sandFill;
                warnings.AppendLine("  [WARN] game:rockpolished-whitemarble not found; using sand texture for dias.");
            }

            // The dias replaces the block the player is standing in. The copy is kept separately
            // from playerPos so the two are independent.
            BlockPos diasPos = playerPos.Copy();
            ba.SetBlock(dias.BlockId, diasPos);
            // Commit runs before the block entity is read in InitializeSolidMicroblock, so the
            // newly placed chiseled block's entity is looked up after the write.
            ba.Commit();

            InitializeSolidMicroblock(ba, diasPos, matBlock, warnings, sapi);

            int floorY = diasPos.Y - 1;
            const int RADIUS = 7;
            int sandPlaced = 0;

            // Fills all 225 positions with no gap, unlike prep, because setup completes the floor
            // itself.
            for (int dx = -RADIUS; dx <= RADIUS; dx++)
            {
                for (int dz = -RADIUS; dz <= RADIUS; dz++)
                {
                    BlockPos floorPos = new BlockPos(diasPos.X + dx, floorY, diasPos.Z + dz);
                    ba.SetBlock(sandFill.BlockId, floorPos);
                    sandPlaced++;
                }
            }

            // The center is on the floor layer. Transform and prep pass the same seed, floor
            // center and radius 7, so all three ask for the same star at a given dias.
            BlockPos geoCenter = new BlockPos(diasPos.X, floorY, diasPos.Z);
            PentagramGeometry? geometry = PentagramGeometryComputer.Compute(sapi.World.Seed, geoCenter, 7);

            // On failure the dias and sand stay in place, and the message reports how far setup
            // got.
            if (geometry is null || geometry.Vertices is null || geometry.Vertices.Length != 5)
            {
                return CommandFeedback.Err(args,
                    $"Pentagram computation failed at ({diasPos.X},{diasPos.Y},{diasPos.Z}). " +
                    $"Sand placed: {sandPlaced}. Dias placed but no transform occurred.",
                    "totem/altar/setup");
            }

            // The floor is transformed before the vertex blocks are placed, and the returned count
            // is only reported.
            int transformed = AltarTransformer.TransformFloor(sapi, geometry, diasPos);

            int verticesPlaced = 0;
            for (int i = 0; i < 5; i++)
            {
                // Vertex blocks go at dias height, as in the vertices command, using the geometry
                // X and Z.
                BlockPos vPos = new BlockPos(geometry.Vertices[i].X, diasPos.Y, geometry.Vertices[i].Z);
                ba.SetBlock(vertexBlock.BlockId, vPos);

                if (ba.GetBlockEntity(vPos) is BETotemDiasVertex beVertex)
                {
                    beVertex.InitializeVertex(diasPos, i);
                }
                verticesPlaced++;
            }

            // Commits the vertex writes before the dias entity is looked up again below.
            ba.Commit();

            // If the dias fell back to a stone placeholder, there may be no behavior. This step is
            // then skipped with no warning, unlike prep.
            BEBehaviorAltarDias? behavior = ba.GetBlockEntity(diasPos)?.GetBehavior<BEBehaviorAltarDias>();
            if (behavior is not null)
            {
                // The floor is marked complete with the geometry first, then each of the five
                // vertex slots is reported as placed.
                behavior.ForceCompleteFloor(geometry);
                for (int i = 0; i < 5; i++)
                {
                    behavior.OnVertexDiasPlaced(i);
                }
            }

            StringBuilder result = new StringBuilder();
            result.AppendLine("=== Altar Setup Complete ===");
            result.AppendLine($"Dias: ({diasPos.X}, {diasPos.Y}, {diasPos.Z})");
            result.AppendLine($"Sand fill: {sandPlaced} blocks at Y={floorY}");
            result.AppendLine($"Floor transform: {transformed} blocks");
            result.AppendLine($"Star-line slots: {geometry.StarLineBlocks.Length}");
            result.AppendLine($"Vertices placed: {verticesPlaced}/5");
            for (int i = 0; i < 5; i++)
            {
                result.AppendLine($"  V{i}: ({geometry.Vertices[i].X}, {geometry.Vertices[i].Y}, {geometry.Vertices[i].Z})");
            }
            // The warnings section appears only when at least one fallback or microblock warning
            // was recorded.
            if (warnings.Length > 0)
            {
                result.AppendLine();
                result.AppendLine("Warnings:");
                result.Append(warnings);
            }

            return CommandFeedback.Ok(args, result.ToString().TrimEnd(), "totem/altar/setup");
        }

        private static TextCommandResult HandlePrep(TextCommandCallingArgs args)
        {
            ICoreServerAPI? sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi is null)
            {
                return CommandFeedback.Err(args, "Server API unavailable.", "totem/altar/prep");
            }

            IServerPlayer? player = args.Caller.Player as IServerPlayer;
            if (player?.Entity is null)
            {
                return CommandFeedback.Err(args, "Must be run by a player.", "totem/altar/prep");
            }

            StringBuilder warnings = new StringBuilder();

            IBlockAccessor ba = sapi.World.BlockAccessor;
            BlockPos playerPos = player.Entity.Pos.AsBlockPos;

            Block? dias = sapi.World.GetBlock(new AssetLocation("game", "chiseledblock"));
            if (dias is null)
            {
                dias = ResolveAnyStoneBlock(sapi);
                warnings.AppendLine("  [WARN] game:chiseledblock not found; using stone placeholder for dias.");
            }

            Block? sandFill = sapi.World.GetBlock(new AssetLocation("game", "sand-chalk"));
            if (sandFill is null)
            {
                sandFill = ResolveAnyStoneBlock(sapi);
                warnings.AppendLine("  [WARN] game:sand-chalk not found; using stone placeholder for sand fill.");
            }

            Block? vertexBlock = sapi.World.GetBlock(new AssetLocation("rentevo", "totemdiasvertex"));
            if (vertexBlock is null)
            {
                vertexBlock = ResolveAnyStoneBlock(sapi);
                warnings.AppendLine("  [WARN] rentevo:totemdiasvertex not found; using stone placeholder for vertices.");
            }

            if (dias is null || sandFill is null || vertexBlock is null)
            {
                return CommandFeedback.Err(args, "Could not resolve any block type at all. Is the world loaded?", "totem/altar/prep");
            }

            Block? matBlock = sapi.World.GetBlock(new AssetLocation("game", "rockpolished-whitemarble"));
            if (matBlock is null)
            {
                matBlock = sandFill;
                warnings.AppendLine("  [WARN] game:rockpolished-whitemarble not found; using sand texture for dias.");
            }

            BlockPos diasPos = playerPos.Copy();
            ba.SetBlock(dias.BlockId, diasPos);
            ba.Commit();

            InitializeSolidMicroblock(ba, diasPos, matBlock, warnings, sapi);

            int floorY = diasPos.Y - 1;
            const int RADIUS = 7;
            int sandPlaced = 0;
            // The single gap is the corner at +7, +7. Example: a dias at (100, 64, 200) leaves
            // (107, 63, 207) empty, so sandPlaced ends at 224.
            int missingX = diasPos.X + RADIUS;
            int missingZ = diasPos.Z + RADIUS;

            for (int dx = -RADIUS; dx <= RADIUS; dx++)
            {
                for (int dz = -RADIUS; dz <= RADIUS; dz++)
                {
                    int x = diasPos.X + dx;
                    int z = diasPos.Z + dz;

                    // Only that one column is skipped. Every other floor position gets sand.
                    if (x == missingX && z == missingZ)
                    {
                        continue;
                    }

                    BlockPos pos = new BlockPos(x, floorY, z);
                    ba.SetBlock(sandFill.BlockId, pos);
                    sandPlaced++;
                }
            }

            BlockPos geoCenter = new BlockPos(diasPos.X, floorY, diasPos.Z);
            PentagramGeometry? geometry = PentagramGeometryComputer.Compute(sapi.World.Seed, geoCenter, 7);

            if (geometry is null || geometry.Vertices is null || geometry.Vertices.Length != 5)
            {
                return CommandFeedback.Err(args,
                    $"Pentagram computation failed at ({diasPos.X},{diasPos.Y},{diasPos.Z}). " +
                    $"Sand placed: {sandPlaced}. Dias placed but no vertices.",
                    "totem/altar/prep");
            }

            // Vertices are placed even though the floor is not transformed, so a later
            // floor-complete can proceed with all five already present.
            int verticesPlaced = 0;
            for (int i = 0; i < 5; i++)
            {
                BlockPos vPos = new BlockPos(geometry.Vertices[i].X, diasPos.Y, geometry.Vertices[i].Z);
                ba.SetBlock(vertexBlock.BlockId, vPos);

                if (ba.GetBlockEntity(vPos) is BETotemDiasVertex beVertex)
                {
                    beVertex.InitializeVertex(diasPos, i);
                }
                verticesPlaced++;
            }

            ba.Commit();

            BEBehaviorAltarDias? behavior = ba.GetBlockEntity(diasPos)?.GetBehavior<BEBehaviorAltarDias>();
            if (behavior is not null)
            {
                // Positions are stored first, then the five placements are reported, and watching
                // is started last with the vertex state already complete.
                behavior.SetVertexPositions(geometry.Vertices);
                for (int i = 0; i < 5; i++)
                {
                    behavior.OnVertexDiasPlaced(i);
                }
                // The behavior is put into its watching state directly, because prep never goes
                // through the steps that would normally start it.
                behavior.ForceActivateWatching(sapi);
            }
            else
            {
                warnings.AppendLine("  [WARN] Could not find BEBehaviorAltarDias on dias. Floor transformation will not trigger automatically.");
            }

            StringBuilder result = new StringBuilder();
            result.AppendLine("=== Altar Prep Complete ===");
            result.AppendLine($"Dias: ({diasPos.X}, {diasPos.Y}, {diasPos.Z})");
            result.AppendLine($"Sand fill: {sandPlaced}/225 blocks at Y={floorY}");
            result.AppendLine($"Vertices placed: {verticesPlaced}/5");
            for (int i = 0; i < 5; i++)
            {
                // Y is printed from the dias, where the blocks were actually placed, whereas setup
                // prints the geometry's Y.
                result.AppendLine($"  V{i}: ({geometry.Vertices[i].X}, {diasPos.Y}, {geometry.Vertices[i].Z})");
            }
            result.AppendLine($"Missing sand block: ({missingX}, {floorY}, {missingZ})");
            result.AppendLine("Place game:sand-chalk there to trigger floor-complete.");
            if (warnings.Length > 0)
            {
                result.AppendLine();
                result.AppendLine("Warnings:");
                result.Append(warnings);
            }

            return CommandFeedback.Ok(args, result.ToString().TrimEnd(), "totem/altar/prep");
        }

        /// <summary>
        /// Initializes a chiseled block position as a solid microblock with the
        /// given material, so it renders identical to the dias default placement.
        /// </summary>
        private static void InitializeSolidMicroblock(
            IBlockAccessor ba, BlockPos pos, Block materialBlock, StringBuilder warnings,
            ICoreServerAPI? sapi = null)
        {
            // Anything other than a microblock entity, including null, only adds a warning. The
            // placed block is then left as it is.
            BlockEntity? be = ba.GetBlockEntity(pos);
            if (be is not BlockEntityMicroBlock mbe)
            {
                warnings.AppendLine($"  [WARN] Placed chiseledblock at ({pos.X},{pos.Y},{pos.Z}) " +
                    $"but BE is {be?.GetType().Name ?? "<null>"}, not BlockEntityMicroBlock.");
                return;
            }

            // One material only. Index 0 of this array is the material every voxel will refer to.
            mbe.BlockIds = new[] { materialBlock.BlockId };

            BoolArray16x16x16 boolArr = new BoolArray16x16x16();
            // A new byte array is all zeros, so every voxel points at material index 0, which is
            // BlockIds[0] set above.
            byte[,,] materialArr = new byte[16, 16, 16];
            // Sets all 16*16*16 = 4096 voxels, which makes the block a full solid cube.
            for (int x = 0; x < 16; x++)
            {
                for (int y = 0; y < 16; y++)
                {
                    for (int z = 0; z < 16; z++)
                    {
                        boolArr[x, y, z] = true;
                    }
                }
            }

            mbe.SetData(boolArr, materialArr);

            // A chisel entity also tracks how much of each material is available. 4096 matches the
            // voxel count of the one material.
            if (mbe is BlockEntityChisel chisel)
            {
                chisel.AvailMaterialQuantities = new ushort[] { 4096 };
            }
        }

        /// <summary>
        /// Resolves any plausible stone block as a last-resort placeholder for
        /// commands that need some solid block.
        /// Strategy: try granite, then any game-domain "rock-" stone block,
        /// then any game-domain stone block.
        /// </summary>
        private static Block? ResolveAnyStoneBlock(ICoreServerAPI sapi)
        {
            Block? stone = sapi.World.GetBlock(new AssetLocation("game", "rock-granite"));
            if (stone is not null) return stone;

            // World.Blocks can hold null slots or blocks without a code, which are skipped. The
            // first match in registry order wins, so which rock is chosen depends on block load
            // order.
            foreach (Block block in sapi.World.Blocks)
            {
                if (block is null || block.Code is null) continue;
                if (block.Code.Domain != "game") continue;
                if (!block.Code.Path.StartsWith("rock-")) continue;
                if (block.BlockMaterial != EnumBlockMaterial.Stone) continue;
                return block;
            }

            // A second, broader pass drops the "rock-" prefix rule and accepts any game-domain
            // block with stone material.
            foreach (Block block in sapi.World.Blocks)
            {
                if (block is null) continue;
                if (block.Code is null) continue;
                if (block.Code.Domain != "game") continue;
                if (block.BlockMaterial != EnumBlockMaterial.Stone) continue;
                return block;
            }

            // Null only when the game domain has no stone block at all. Callers then treat that as
            // the "could not resolve any block" case.
            return null;
        }

        private static TextCommandResult HandlePrime(TextCommandCallingArgs args)
        {
            ICoreServerAPI? sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi is null)
            {
                return CommandFeedback.Err(args, "Server API unavailable.", "totem/altar/prime");
            }

            ValueTuple<BEBehaviorAltarDias, BlockPos>? nearest = FindNearestDias(args, sapi);
            if (nearest is null)
            {
                return CommandFeedback.Err(args, "No altar dias found within 20 blocks.", "totem/altar/prime");
            }

            (BEBehaviorAltarDias bh, BlockPos pos) = nearest.Value;
            ReadinessTier tier = bh.GetReadinessTier();
            AltarPhase phase = bh.Phase;

            // Requires at least the Gems tier. Lower tiers are refused before anything is changed.
            if (tier < ReadinessTier.Gems)
            {
                return CommandFeedback.Err(args,
                    $"Altar tier is {tier} — must be NoviceReady or higher. " +
                    "Run /ra totem altar setup first.",
                    "totem/altar/prime");
            }

            // Returns Ok rather than Err because doing nothing when the altar is past Dormant is
            // treated as a valid outcome.
            if (phase != AltarPhase.Dormant)
            {
                return CommandFeedback.Ok(args,
                    $"Altar is already in phase {phase}. " +
                    "No action taken (prime only works from Dormant).",
                    "totem/altar/prime");
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("=== Altar Prime ===");

            int totalSlots = bh.TotalPhosphoriteSlots;
            // A zero slot count is refused before the fill loop, which would otherwise do nothing
            // and still report success.
            if (totalSlots <= 0)
            {
                return CommandFeedback.Err(args,
                    "Phosphorite slot count is 0 — geometry may not have been " +
                    "computed. Run /ra totem altar setup to rebuild.",
                    "totem/altar/prime");
            }

            // Example: totalSlots 12 and before 4 give toAdd 8, so OnPhosphoritePlaced runs 8
            // times. If before already reaches the total, toAdd is zero or less and the loop does
            // not run.
            int before = bh.PhosphoriteFilled;
            int toAdd = totalSlots - before;
            for (int i = 0; i < toAdd; i++)
            {
                bh.OnPhosphoritePlaced();
            }
            // The count is read back from the behavior after the calls, so the reply shows the
            // result the behavior actually recorded.
            sb.AppendLine($"Phosphorite: {before} -> {bh.PhosphoriteFilled}/{totalSlots}");

            // The totem spot is one block above the dias.
            BlockPos totemPos = pos.UpCopy(1);
            Block? atTopSpot = sapi.World.BlockAccessor.GetBlock(totemPos);
            // The full code string including the domain is compared, so a totem block with any
            // other code is replaced below.
            string code = atTopSpot?.Code?.ToString() ?? "";
            if (code == "rentevo:totemplaceholder")
            {
                sb.AppendLine("Totem: already present on dias.");
            }
            else
            {
                Block? placeholder = sapi.World.GetBlock(new AssetLocation("rentevo", "totemplaceholder"));
                // BlockId 0 is also treated as unresolved, so the placement is skipped with a
                // warning rather than writing that id.
                if (placeholder is null || placeholder.BlockId == 0)
                {
                    sb.AppendLine("Warning: Could not resolve totemplaceholder block.");
                }
                else
                {
                    // Overwrites whatever occupies the spot above the dias without checking it.
                    sapi.World.BlockAccessor.SetBlock(placeholder.BlockId, totemPos);
                    sb.AppendLine($"Totem: placed at ({totemPos.X}, {totemPos.Y}, {totemPos.Z}).");
                }
            }

            sb.AppendLine();
            sb.AppendLine("Priming conditions are now met. The lifecycle tick runs ");
            sb.AppendLine("every ~1 second — watch the server log for the phase ");
            sb.AppendLine("transition: AltarPhase Dormant -> Primed.");
            sb.AppendLine();
            sb.AppendLine("After priming, you can:");
            sb.AppendLine("  1. Place 5 unique gems on the vertex dias.");
            sb.AppendLine("  2. Sit near the central dias (press sit key).");
            sb.AppendLine("  3. Wait 20 seconds for RitualActive transition.");
            sb.AppendLine("  Or: break the totem to test the revert-to-Dormant path.");

            return CommandFeedback.Ok(args, sb.ToString().TrimEnd(), "totem/altar/prime");
        }

        private static TextCommandResult HandleConsecrate(TextCommandCallingArgs args)
        {
            ICoreServerAPI? sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi is null)
            {
                return CommandFeedback.Err(args, "Server API unavailable.", "totem/altar/consecrate");
            }

            IServerPlayer? host = args.Caller.Player as IServerPlayer;
            if (host is null)
            {
                return CommandFeedback.Err(args, "Player context unavailable.", "totem/altar/consecrate");
            }

            // A null argument becomes empty and lands in the default case. Trim and lowercasing
            // let " Master " match.
            string tierArg = ((string)args[0] ?? "").Trim().ToLowerInvariant();
            MasteryTier overrideTier;
            // Only these four words are accepted. The tier is parsed before the costly dias scan,
            // so a bad word fails fast.
            switch (tierArg)
            {
                case "novice": overrideTier = MasteryTier.Novice; break;
                case "practiced": overrideTier = MasteryTier.Practiced; break;
                case "skilled": overrideTier = MasteryTier.Skilled; break;
                case "master": overrideTier = MasteryTier.Master; break;
                default:
                    return CommandFeedback.Err(args,
                        $"Unknown tier '{tierArg}'. Valid tiers: " +
                        "novice, practiced, skilled, master.",
                        "totem/altar/consecrate");
            }

            ValueTuple<BEBehaviorAltarDias, BlockPos>? nearest = FindNearestDias(args, sapi);
            if (nearest is null)
            {
                return CommandFeedback.Err(args, "No altar dias found within 20 blocks.", "totem/altar/consecrate");
            }

            (BEBehaviorAltarDias bh, BlockPos pos) = nearest.Value;

            ReadinessTier tier = bh.GetReadinessTier();
            // The same Gems gate as prime. The tier override bypasses gems and totem but not this
            // check.
            if (tier < ReadinessTier.Gems)
            {
                return CommandFeedback.Err(args,
                    $"Altar tier is {tier} — must be NoviceReady " +
                    "or higher. Run /ra totem altar setup first.",
                    "totem/altar/consecrate");
            }

            // Only one ritual per altar. A second start is refused here rather than left to the
            // behavior.
            if (bh.HasActiveRitual)
            {
                return CommandFeedback.Err(args,
                    "A ritual is already active at this altar. Let it finish " +
                    "or run /ra totem altar reset first.",
                    "totem/altar/consecrate");
            }

            // The behavior returns false when it cannot start. No state is reported back beyond
            // that flag.
            bool started = bh.ForceStartConsecration(sapi, host, overrideTier);
            if (!started)
            {
                return CommandFeedback.Err(args,
                    "ForceStartConsecration returned false — check server log for " +
                    "details (host.Begin may have rejected).",
                    "totem/altar/consecrate");
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("=== Consecrate (Test) ===");
            sb.AppendLine($"Altar at: ({pos.X}, {pos.Y}, {pos.Z})");
            sb.AppendLine($"Mastery tier override: {overrideTier}");
            sb.AppendLine();
            sb.AppendLine("Ritual host created and Begin() succeeded.");
            sb.AppendLine("The ritual is now ACTIVE — charge vertices with ");
            sb.AppendLine("temporal gears to advance the activation sequence.");

            return CommandFeedback.Ok(args, sb.ToString().TrimEnd(), "totem/altar/consecrate");
        }

        private static TextCommandResult HandleRecharge(TextCommandCallingArgs args)
        {
            ICoreServerAPI? sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi is null)
            {
                return CommandFeedback.Err(args, "Server API unavailable.", "totem/altar/recharge");
            }

            IServerPlayer? host = args.Caller.Player as IServerPlayer;
            if (host is null)
            {
                return CommandFeedback.Err(args, "Player context unavailable.", "totem/altar/recharge");
            }

            // Parsing and the gates below match consecrate exactly. Only the final behavior call
            // differs.
            string tierArg = ((string)args[0] ?? "").Trim().ToLowerInvariant();
            MasteryTier overrideTier;
            switch (tierArg)
            {
                case "novice": overrideTier = MasteryTier.Novice; break;
                case "practiced": overrideTier = MasteryTier.Practiced; break;
                case "skilled": overrideTier = MasteryTier.Skilled; break;
                case "master": overrideTier = MasteryTier.Master; break;
                default:
                    return CommandFeedback.Err(args,
                        $"Unknown tier '{tierArg}'. Valid tiers: " +
                        "novice, practiced, skilled, master.",
                        "totem/altar/recharge");
            }

            ValueTuple<BEBehaviorAltarDias, BlockPos>? nearest = FindNearestDias(args, sapi);
            if (nearest is null)
            {
                return CommandFeedback.Err(args, "No altar dias found within 20 blocks.", "totem/altar/recharge");
            }

            (BEBehaviorAltarDias bh, BlockPos pos) = nearest.Value;

            ReadinessTier tier = bh.GetReadinessTier();
            if (tier < ReadinessTier.Gems)
            {
                return CommandFeedback.Err(args,
                    $"Altar tier is {tier} — must be NoviceReady " +
                    "or higher. Run /ra totem altar setup first.",
                    "totem/altar/recharge");
            }

            if (bh.HasActiveRitual)
            {
                return CommandFeedback.Err(args,
                    "A ritual is already active at this altar. Let it finish " +
                    "or run /ra totem altar reset first.",
                    "totem/altar/recharge");
            }

            // Returns false when the recharge cannot start, which is reported as an error with a
            // pointer to the server log.
            bool started = bh.ForceStartRecharge(sapi, host, overrideTier);
            if (!started)
            {
                return CommandFeedback.Err(args,
                    "ForceStartRecharge returned false — check server log " +
                    "for details (host.Begin may have rejected).",
                    "totem/altar/recharge");
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("=== Recharge (Test) ===");
            sb.AppendLine($"Altar at: ({pos.X}, {pos.Y}, {pos.Z})");
            sb.AppendLine($"Mastery tier override: {overrideTier}");
            sb.AppendLine();
            sb.AppendLine("Recharge ritual host created and Begin() succeeded.");
            sb.AppendLine("Return to the altar center and crouch " +
                "to accumulate sit time.");

            return CommandFeedback.Ok(args, sb.ToString().TrimEnd(), "totem/altar/recharge");
        }

        private static TextCommandResult HandlePentagramPreview(TextCommandCallingArgs args)
        {
            ICoreServerAPI? sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi is null)
            {
                return CommandFeedback.Err(args, "Server API unavailable.", "totem/pentagram/preview");
            }

            IServerPlayer? host = args.Caller.Player as IServerPlayer;
            if (host is null)
            {
                return CommandFeedback.Err(args, "Must be run by a player.", "totem/pentagram/preview");
            }

            // The raw word is cast without a fallback. int.TryParse returns false on null, so a
            // missing value still ends in the integer error.
            string radiusStr = (string)args.Parsers[0].GetValue();
            int radius;
            if (!int.TryParse(radiusStr, out radius))
            {
                return CommandFeedback.Err(args, "Radius must be an integer.", "totem/pentagram/preview");
            }

            // Accepts 1 through 15 inclusive. Altar commands always use 7, so this range covers
            // that value and others for comparison.
            if (radius < 1 || radius > 15)
            {
                return CommandFeedback.Err(args, "Radius must be between 1 and 15 blocks.", "totem/pentagram/preview");
            }

            // The center is the player's own block, not the layer below as in setup. Nothing is
            // placed, and the geometry is only reported.
            BlockPos center = host.Entity.Pos.AsBlockPos.Copy();
            PentagramGeometry? geometry = PentagramGeometryComputer.Compute(sapi.World.Seed, center, radius);

            if (geometry is null || geometry.Vertices is null || geometry.Vertices.Length != 5)
            {
                return CommandFeedback.Err(args, "Pentagram computation failed.", "totem/pentagram/preview");
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("=== Pentagram Preview ===");
            sb.AppendLine($"Center: ({center.X}, {center.Y}, {center.Z})");
            sb.AppendLine($"Radius: {radius}");
            sb.AppendLine();
            sb.AppendLine("Outer Vertices (5):");
            for (int i = 0; i < 5; i++)
            {
                sb.AppendLine($"  V{i}: ({geometry.Vertices[i].X}, {geometry.Vertices[i].Y}, {geometry.Vertices[i].Z})");
            }
            sb.AppendLine();
            sb.AppendLine("Inner Vertices (5 intersections):");
            // The header is printed even when inner vertices are absent or not five, and in that
            // case the section is left empty.
            if (geometry.InnerVertices is not null && geometry.InnerVertices.Length == 5)
            {
                for (int i = 0; i < 5; i++)
                {
                    sb.AppendLine($"  I{i}: ({geometry.InnerVertices[i].X}, {geometry.InnerVertices[i].Y}, {geometry.InnerVertices[i].Z})");
                }
            }
            sb.AppendLine();
            sb.AppendLine($"Star-line blocks: {geometry.StarLineBlocks.Length}");

            return CommandFeedback.Ok(args, sb.ToString().TrimEnd(), "totem/pentagram/preview");
        }
    }
}
