/*
 * Server chat-command handlers that give idol items, build a test arrangement of idols in the
 * world, or hand out carving tools and materials to the calling player. Each handler first
 * requires a server API and a server player, then looks up templates in the static
 * RenteVoModSystem.IdolTemplates registry. Each template's RequiredMaterials codes are resolved to
 * block ids in list order, because that order is the material index used by idol stacks and
 * microblock cuboids. Anything that does not fit in the inventory is dropped as an item entity
 * half a block above the player. Each successful result is written to the server log through
 * CommandLogHelper before being returned.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RenteVo.Idol;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.API.MathTools;

namespace RenteVo.Commands
{
    public static class IdolInventoryCommands
    {
        /// <summary>
        /// Arguments are template id, quality and count; a missing one falls back to the first
        /// registry key, "novice" and 1. Validation happens in full before anything is given, so an
        /// unknown template, quality or material returns an error and the player receives nothing.
        /// </summary>
        public static TextCommandResult HandleGiveIdol(TextCommandCallingArgs args)
        {
            var sapi = args.Caller.Entity.Api as ICoreServerAPI;
            var player = args.Caller.Player as IServerPlayer;
            if (sapi == null || player == null)
                return TextCommandResult.Error("Server player required.");

            var registry = RenteVoModSystem.IdolTemplates;
            if (registry == null || registry.Count == 0)
                return TextCommandResult.Error("No idol templates registered.");

            // The fallback key depends on the enumeration order of AllTemplates, not on any
            // declared default.
            string templateId = args[0] as string ?? registry.AllTemplates.Keys.First();
            string quality = args[1] as string ?? "novice";
            int count = (args[2] as int?) ?? 1;

            var template = registry.Get(templateId);
            if (template == null)
                return TextCommandResult.Error($"Unknown template: '{templateId}'. Available: {string.Join(", ", registry.AllTemplates.Keys)}");

            // "novice" passes in any letter case even if TIER_ORDER lacks it; every other quality
            // must pass TIER_ORDER's own Contains check exactly as typed.
            if (!IdolValidator.TIER_ORDER.Contains(quality) && !quality.Equals("novice", System.StringComparison.OrdinalIgnoreCase))
                return TextCommandResult.Error($"Unknown quality: '{quality}'. Use: novice, practiced, skilled, master");

            // The ids keep the order of RequiredMaterials, so index i in the stack refers to the
            // i-th required material.
            var materialIds = new List<int>();
            foreach (string mat in template.RequiredMaterials)
            {
                var block = sapi.World.GetBlock(new AssetLocation(mat));
                if (block != null)
                    materialIds.Add(block.BlockId);
                else
                    return TextCommandResult.Error($"Cannot resolve material: {mat}");
            }

            var stack = IdolItem.CreateIdolStack(sapi, template, quality, materialIds.ToArray(), count);
            if (stack == null)
                return TextCommandResult.Error("Failed to create idol stack. Is the idol item type registered?");

            // A partial or failed insert falls back to spawning the stack in the world, so the
            // item is never silently lost.
            if (!player.InventoryManager.TryGiveItemstack(stack))
            {
                sapi.World.SpawnItemEntity(stack, player.Entity.Pos.XYZ.Add(0, 0.5, 0));
            }

            string tierName = IdolItem.FormatQualityTier(quality);
            // The message reports the requested count and the raw template id, not what actually
            // landed in the inventory.
            string feedback = $"Gave {count}x {tierName} {template.TemplateId}.";
            CommandLogHelper.DumpToServerLog(sapi, "idol/give", feedback);
            return TextCommandResult.Success(feedback);
        }

        /// <summary>
        /// The idol template is always "madness-ward-idol", and the only argument read is the last
        /// one, the target quality. The setup is anchored one block above the block the player is
        /// looking at.
        /// </summary>
        public static TextCommandResult HandleFullSetup(TextCommandCallingArgs args)
        {
            var sapi = args.Caller.Entity.Api as ICoreServerAPI;
            var player = args.Caller.Player as IServerPlayer;
            if (sapi == null || player == null)
                return TextCommandResult.Error("Server player required.");

            var selection = player.CurrentBlockSelection;
            if (selection?.Position == null)
                return TextCommandResult.Error("Look at a block to place the setup on.");

            var registry = RenteVoModSystem.IdolTemplates;
            if (registry == null || registry.Count == 0)
                return TextCommandResult.Error("No idol templates registered.");

            var template = registry.Get("madness-ward-idol");
            if (template == null)
                return TextCommandResult.Error("Ward idol template not found.");

            // Target quality is the last CLI arg; default practiced.
            string targetQuality = (args.LastArg as string) ?? "practiced";

            // The lantern is placed only if its block code resolves; otherwise the focus position
            // is left unchanged and the setup continues.
            var focusPos = selection.Position.AddCopy(BlockFacing.UP);
            var lanternBlock = sapi.World.GetBlock(new AssetLocation("game", "lantern-large-up-copper"));
            if (lanternBlock != null)
                sapi.World.BlockAccessor.SetBlock(lanternBlock.BlockId, focusPos);

            float radius = template.GetEffectRadius(targetQuality);
            // The idols sit half the effect radius out, truncated, with a floor of 3. For a radius
            // of 10 this gives 5; for a radius of 4 it gives 2, which is raised to 3.
            int dist = System.Math.Max(3, (int)(radius * 0.5f));

            // The four offsets are (dx, dz) pairs at the focus height, with north on negative z
            // and east on positive x.
            var idolOffsets = new[] {
                (0, -dist, "North"), (0, dist, "South"),
                (dist, 0, "East"), (-dist, 0, "West")
            };

            // This lookup runs after the lantern is placed, so an error here still leaves the
            // lantern standing.
            var microBlock = sapi.World.GetBlock(new AssetLocation("game", "microblock"));
            if (microBlock == null)
                return TextCommandResult.Error("Cannot find game:microblock.");

            // Unlike the give command, materials that fail to resolve do not abort here; each keeps
            // its slot as air (id 0), so cuboid material indices still line up with the list.
            var materialIds = new List<int>();
            foreach (string mat in template.RequiredMaterials)
            {
                var block = sapi.World.GetBlock(new AssetLocation(mat));
                materialIds.Add(block?.BlockId ?? 0);
            }

            // Pre-built voxel grid at the target quality
            uint[] voxels = template.GetCanonicalVoxelsForTier(targetQuality);

            int idolCount = 0;
            foreach (var (dx, dz, label) in idolOffsets)
            {
                var pos = focusPos.AddCopy(dx, 0, dz);
                // SetBlock overwrites whatever occupies the spot, so existing blocks around the
                // focus are replaced.
                sapi.World.BlockAccessor.SetBlock(microBlock.BlockId, pos);

                // If no microblock entity appears, that spot is skipped and not counted, so the
                // reported idol count can be below four.
                var be = sapi.World.BlockAccessor.GetBlockEntity(pos) as BlockEntityMicroBlock;
                if (be == null) continue;

                // Clearing first ensures the spot holds only the canonical grid, not a merge with
                // earlier cuboids.
                be.VoxelCuboids.Clear();
                foreach (var v in voxels) be.VoxelCuboids.Add(v);
                be.BlockIds = materialIds.ToArray();
                // The true argument asks clients to redraw the block as well as saving the change.
                be.MarkDirty(true);
                idolCount++;
            }

            var sb = new StringBuilder();
            sb.AppendLine($"Stage 2 test setup placed at {focusPos}:");
            sb.AppendLine($"  Focus: {focusPos}");
            sb.AppendLine($"  Idols: {idolCount} at {targetQuality} quality, {dist} blocks out");
            sb.AppendLine("  Use '/ra idol stage2' while looking at the focus to complete.");

            CommandLogHelper.DumpToServerLog(sapi, "idol/setup", sb.ToString());
            return TextCommandResult.Success(sb.ToString());
        }

        public static TextCommandResult HandleGiveMaterials(TextCommandCallingArgs args)
        {
            var sapi = args.Caller.Entity.Api as ICoreServerAPI;
            var player = args.Caller.Player as IServerPlayer;
            if (sapi == null || player == null)
                return TextCommandResult.Error("Server player required.");

            var registry = RenteVoModSystem.IdolTemplates;
            if (registry == null || registry.Count == 0)
                return TextCommandResult.Error("No idol templates registered.");

            // Args: <templateId> [count]. Count defaults to 4 and is clamped to 1..64;
            // the command hands out as many stacks as needed.
            string templateId = args[0] as string ?? registry.AllTemplates.Keys.First();
            int count = (args[1] as int?) ?? 4;
            if (count < 1) count = 1;
            if (count > 64) count = 64;

            var template = registry.Get(templateId);
            if (template == null)
                return TextCommandResult.Error($"Unknown template: '{templateId}'. Available: {string.Join(", ", registry.AllTemplates.Keys)}");

            // Each material is given twice the requested count, for example 4 gives 8 blocks and
            // the maximum of 64 gives 128.
            int totalPerMaterial = count * 2;
            var sb = new StringBuilder();
            sb.AppendLine($"Materials for {templateId} x{count}:");

            // Tools first. The chisel works only when the hammer is also in inventory
            // (vanilla chiseling requirement), so players need both available on day one.
            GiveSingleTool(sapi, player, sb, "game:chisel-copper", "copper chisel");
            GiveSingleTool(sapi, player, sb, "game:hammer-copper", "copper hammer");

            foreach (string mat in template.RequiredMaterials)
            {
                var assetLoc = new AssetLocation(mat);
                var block = sapi.World.GetBlock(assetLoc);
                if (block == null)
                {
                    // An unknown code is only noted in the report, and the remaining materials are
                    // still given.
                    sb.AppendLine($"  ! Unknown material: {mat}");
                    continue;
                }

                // Give the material in chunks that respect MaxStackSize; default is 64
                // for blocks, so guard against the rare block with a different cap.
                int remaining = totalPerMaterial;
                int stackCap = block.MaxStackSize > 0 ? block.MaxStackSize : 64;
                while (remaining > 0)
                {
                    // With 128 to give and a cap of 64, the loop makes two stacks of 64; with a
                    // cap of 32 it makes four stacks of 32.
                    int chunk = System.Math.Min(stackCap, remaining);
                    var stack = new ItemStack(block, chunk);
                    if (!player.InventoryManager.TryGiveItemstack(stack))
                        sapi.World.SpawnItemEntity(stack, player.Entity.Pos.XYZ.Add(0, 0.5, 0));
                    remaining -= chunk;
                }
                sb.AppendLine($"  + {totalPerMaterial} {mat}");
            }

            sb.AppendLine();
            sb.AppendLine($"Sculpting workflow:");
            sb.AppendLine($"  (you must keep the hammer in inventory the whole time. Vanilla chiseling requires it.)");
            // The guide names the first required material as the block to carve.
            sb.AppendLine($"  1. Place a {template.RequiredMaterials[0]} block.");
            sb.AppendLine($"  2. Hold the chisel (hammer must be in inventory) and right-click the block to begin chiseling.");
            sb.AppendLine($"  3. The chisel guide overlay will show green (add) / orange (remove) wireframes.");
            sb.AppendLine($"  4. When the match score crosses 0.80 the block pops off into an idol item.");
            sb.AppendLine($"     (Requires that you have been granted the pattern: /ra idol grant {templateId})");

            CommandLogHelper.DumpToServerLog(sapi, "idol/materials", sb.ToString());
            return TextCommandResult.Success(sb.ToString());
        }

        /// <summary>
        /// Tools are resolved as items rather than blocks and given one at a time. A code that does
        /// not resolve adds a "!" line to the report and lets the rest of the command carry on.
        /// </summary>
        private static void GiveSingleTool(ICoreServerAPI sapi, IServerPlayer player,
            StringBuilder sb, string assetCode, string displayName)
        {
            var item = sapi.World.GetItem(new AssetLocation(assetCode));
            if (item == null)
            {
                sb.AppendLine($"  ! Could not resolve {assetCode}");
                return;
            }
            var stack = new ItemStack(item, 1);
            if (!player.InventoryManager.TryGiveItemstack(stack))
                sapi.World.SpawnItemEntity(stack, player.Entity.Pos.XYZ.Add(0, 0.5, 0));
            sb.AppendLine($"  + 1 {displayName}");
        }
    }
}
