/*
 * Server-side handlers for the /ra idol subcommands that inspect, score and place chiseled idol
 * shapes and probe ritual formations. Each public handler first resolves the calling server player
 * and a target, either the looked-at block or the player's standing block. It then reads the
 * shared RenteVoModSystem.IdolTemplates registry, hands shape comparison to IdolValidator and
 * formation search to FormationSpec.DetectFromPlacement, and builds a text report that is copied
 * to the server log through CommandLogHelper and returned as the command result. Single-block
 * placement writes a chiseledblock and fills its cuboids and material ids in one call. Multiblock
 * placement resolves every segment up front, then places one segment per server callback, 500 ms
 * apart, firing the cascade dispatcher after each.
 */
using RenteVo.Idol;
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Commands
{
    /// <summary>
    /// Shape-placement and diagnostic subcommands of the /ra commands.
    /// </summary>
    public static class IdolPlacementCommands
    {
        // ───── Validation Diagnostic ─────

        public static TextCommandResult HandleValidateTarget(TextCommandCallingArgs args)
        {
            // Reports on the chiseled block under the crosshair: its materials and filled voxel
            // count, and for every registered template whether its materials are present, the
            // first exact-match tier and its ruin similarity against the master shape. The casts
            // give null for a caller that is not a server player, and the method then returns an
            // error.
            var sapi = args.Caller.Entity.Api as ICoreServerAPI;
            var player = args.Caller.Player as IServerPlayer;

            if (sapi == null || player == null)
                return TextCommandResult.Error("Server player required.");

            var sel = player.CurrentBlockSelection;
            if (sel?.Position == null)
                return TextCommandResult.Error("Look at a block first.");

            // Only a BlockEntityMicroBlock is accepted here; an empty cell or any other block
            // entity gives the not-chiseled error.
            var mbe = sapi.World.BlockAccessor.GetBlockEntity(sel.Position) as BlockEntityMicroBlock;
            if (mbe == null)
                return TextCommandResult.Error("Target is not a chiseled block.");

            var registry = RenteVoModSystem.IdolTemplates;
            if (registry == null || registry.Count == 0)
                return TextCommandResult.Error("No idol templates registered.");

            // Block codes are collected case-insensitively, so codes that differ only in case
            // count once. This set is what MaterialsPresent tests each template's
            // RequiredMaterials against.
            var materialSet = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            if (mbe.BlockIds != null)
            {
                foreach (int bid in mbe.BlockIds)
                {
                    var blk = sapi.World.GetBlock(bid);
                    if (blk != null) materialSet.Add(blk.Code.ToString());
                }
            }

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Idol Validation at {sel.Position}:");
            sb.AppendLine($"  Materials: {string.Join(", ", materialSet)}");
            sb.AppendLine($"  Cuboids: {mbe.VoxelCuboids.Count}");

            // One cell per voxel of the 16×16×16 chisel grid. ExpandCuboids marks every voxel
            // covered by any cuboid so that CountFilled can count them.
            bool[] grid = new bool[4096];
            IdolValidator.ExpandCuboids(mbe.VoxelCuboids, grid);
            int filled = IdolValidator.CountFilled(grid);
            sb.AppendLine($"  Filled voxels: {filled}");

            // Set as soon as any template reaches an exact tier; the closing "no match" line is
            // printed only when none did.
            bool anyExactMatch = false;
            foreach (var kvp in registry.AllTemplates)
            {
                var tpl = kvp.Value;
                bool matPresent = IdolValidator.MaterialsPresent(tpl.RequiredMaterials, materialSet);
                sb.AppendLine($"\n  {tpl.TemplateId}:");
                sb.AppendLine($"    Materials present: {(matPresent ? "YES" : "NO")}");
                // A template whose materials are missing lists what it needs and skips the shape
                // checks, so no tier or ruin line is printed for it.
                if (!matPresent)
                {
                    sb.AppendLine($"    (Needs: {string.Join(", ", tpl.RequiredMaterials)})");
                    continue;
                }

                string? exactTier = null;
                // Tiers are tried in TIER_ORDER and the loop stops at the first exact match, so
                // the reported tier is the earliest matching one. Tiers with no canonical voxels
                // are skipped without a line.
                foreach (var tier in IdolValidator.TIER_ORDER)
                {
                    if (!tpl.TierCanonicalVoxels.ContainsKey(tier)) continue;
                    var tierVoxels = tpl.GetCanonicalVoxelsForTier(tier);
                    // CheckNextTier reports whether the candidate cuboids match this tier's shape
                    // exactly and at which quarter-turn. BestRotation * 90 turns that count into
                    // degrees, for example 2 gives 180°.
                    var nextResult = IdolValidator.CheckNextTier(mbe.VoxelCuboids, tierVoxels);
                    if (nextResult.IsExactMatch)
                    {
                        exactTier = tier;
                        sb.AppendLine($"    Exact-match tier: {tier} (rotation {nextResult.BestRotation * 90}°)");
                        break;
                    }
                }

                // Ruin similarity always compares against the master canonical shape, whatever
                // tier matched, using the template's own threshold.
                var ruinResult = IdolValidator.CheckRuinThreshold(
                    mbe.VoxelCuboids,
                    tpl.GetCanonicalVoxelsForTier("master"),
                    tpl.GetRuinThreshold());
                sb.AppendLine($"    Ruin similarity vs master: {ruinResult.Similarity:F3} " +
                    $"(threshold {ruinResult.RuinThreshold:F2}, ruined={ruinResult.IsRuined})");

                if (exactTier != null)
                {
                    anyExactMatch = true;
                    // The radius is looked up only for the matched tier, so a template without an
                    // exact match prints no radius.
                    float effRadius = tpl.GetEffectRadius(exactTier);
                    sb.AppendLine($"    Effect radius: {effRadius:F0} blocks");
                    sb.AppendLine($"    *** EXACT MATCH AT '{exactTier}' TIER ***");
                }
                else
                {
                    sb.AppendLine("    Quality tier: (no exact-match tier)");
                }
            }

            if (!anyExactMatch)
                sb.AppendLine("\nNo template match above threshold.");

            // The same report text goes to the server log and back to the caller.
            CommandLogHelper.DumpToServerLog(sapi, "idol/validate", sb.ToString());
            return TextCommandResult.Success(sb.ToString());
        }

        // ───── Placement Preview ─────

        public static TextCommandResult HandleCheckPlacement(TextCommandCallingArgs args)
        {
            // Simulates placing the chosen template's idol at the player's standing block. For
            // each tier it runs formation detection as if an idol of that tier had just been
            // placed there, and prints one table row per tier.
            var sapi = args.Caller.Entity.Api as ICoreServerAPI;
            var player = args.Caller.Player as IServerPlayer;
            if (sapi == null || player == null)
                return TextCommandResult.Error("Server player required.");

            var registry = RenteVoModSystem.IdolTemplates;
            if (registry == null || registry.Count == 0)
                return TextCommandResult.Error("No idol templates registered.");

            // Without an argument the first registry key is used; the Count check above guarantees
            // that First has an element.
            string chosenId = args.LastArg as string
                ?? System.Linq.Enumerable.First(registry.AllTemplates.Keys);
            IdolTemplate? tpl = registry.Get(chosenId);
            if (tpl == null) return TextCommandResult.Error("Unknown template: " + chosenId);

            // With no formation spec there is nothing to probe, so the command stops before
            // building the table.
            FormationSpec? formationSpec = tpl.GetEffectiveFormationSpec();
            if (formationSpec == null)
                return TextCommandResult.Error("Template '" + chosenId + "' declares no formationSpec. " +
                    "Nothing to probe.");

            // The block holding the player's position is the probe anchor; nothing is placed in
            // the world.
            BlockPos probePos = ((Entity)player.Entity).Pos.AsBlockPos;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Idol Placement Probe at {probePos}:");
            sb.AppendLine($"  Template: {chosenId}  (spec kind: {formationSpec.Kind})");
            sb.AppendLine($"  Anchor = player's standing block (simulated placement site).");
            sb.AppendLine();
            sb.AppendLine("  Tier       | Completes? | Formations | Notes");
            sb.AppendLine("  -----------+------------+------------+-------------------------");

            foreach (string tier in IdolValidator.TIER_ORDER)
            {
                List<FormationDetectionResult> results;
                try
                {
                    // A throwing detector only spoils its own row: the catch writes an ERROR row
                    // and the loop moves on to the next tier.
                    results = formationSpec.DetectFromPlacement(sapi.World, probePos, tier, tpl);
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"  {tier,-10} | ERROR      | -          | {ex.GetType().Name}: {ex.Message}");
                    continue;
                }

                // Both strings are padded to roughly the width of the header's "Completes?" column
                // so that the table stays aligned.
                string completesCol = results.Count > 0 ? "YES       " : "no         ";
                string notes;
                if (results.Count == 0)
                    notes = "no complete formation for this tier";
                else
                {
                    var parts = new System.Collections.Generic.List<string>();
                    foreach (var r in results)
                    {
                        // Box-corner semantics: zone = 3 * InnerSide on XZ; Y cap = ceil(3*InnerSide/2).
                        int xzDim = 3 * r.InnerSide;
                        // Worked example: InnerSide 5 gives xzDim 15 and yCap ceil(7.5) = 8,
                        // printed as zone=15x15x8.
                        int yCap = (int)System.Math.Ceiling(xzDim / 2.0);
                        parts.Add($"tier={r.FormationTier} inner={r.InnerSide}b " +
                                  $"zone={xzDim}x{xzDim}x{yCap}");
                    }
                    notes = string.Join("; ", parts);
                }
                sb.AppendLine($"  {tier,-10} | {completesCol} | {results.Count,-10} | {notes}");
            }

            sb.AppendLine();
            sb.AppendLine("  Tip: this command simulates placement. To probe an already-placed idol's " +
                          "formation state, use /ra idol checkformation (look at the idol first).");

            CommandLogHelper.DumpToServerLog(sapi, "idol/checkplacement", sb.ToString());
            return TextCommandResult.Success(sb.ToString());
        }

        // ───── Formation Inspection ─────

        public static TextCommandResult HandleCheckFormation(TextCommandCallingArgs args)
        {
            // Reports the formations an already-placed idol completes. Detection runs from the
            // looked-at idol using the tier stamped on it, not a tier given in the command.
            var sapi = args.Caller.Entity.Api as ICoreServerAPI;
            var player = args.Caller.Player as IServerPlayer;
            if (sapi == null || player == null)
                return TextCommandResult.Error("Server player required.");

            var sel = player.CurrentBlockSelection;
            if (sel?.Position == null)
                return TextCommandResult.Error("Look at an idol block first.");

            BlockPos pos = sel.Position;
            BlockEntity? be = sapi.World.BlockAccessor.GetBlockEntity(pos);
            if (be == null) return TextCommandResult.Error("No block entity at " + pos + ".");

            // Each guard returns early with its own error. The block must carry a
            // BEBehaviorIdolTier that marks it as a ritual idol, must not be ruined, and must have
            // a LastPopOffTier, because that stamp is the tier detection runs with.
            var idolBehavior = be.GetBehavior<BEBehaviorIdolTier>();
            if (idolBehavior == null || !idolBehavior.IsRitualIdol)
                return TextCommandResult.Error("Targeted block is not a recognised ritual idol " +
                    "(no BEBehaviorIdolTier stamp).");

            if (idolBehavior.IsRuined)
                return TextCommandResult.Error("Targeted idol is ruined; formations ignore ruined corners.");

            if (string.IsNullOrEmpty(idolBehavior.LastPopOffTier))
                return TextCommandResult.Error("Targeted idol has no LastPopOffTier stamp.");

            // The template comes from the idol's own TemplateId stamp, not from a command
            // argument.
            IdolTemplate? tpl = RenteVoModSystem.IdolTemplates?.Get(idolBehavior.TemplateId);
            if (tpl == null)
                return TextCommandResult.Error("Unknown template '" + idolBehavior.TemplateId + "'.");

            FormationSpec? formationSpec = tpl.GetEffectiveFormationSpec();
            if (formationSpec == null)
                return TextCommandResult.Error("Template '" + idolBehavior.TemplateId +
                    "' declares no formationSpec. No ritual formation possible.");

            // Detection is anchored on the looked-at idol's position, with its stamped tier.
            List<FormationDetectionResult> results = formationSpec.DetectFromPlacement(
                sapi.World, pos, idolBehavior.LastPopOffTier, tpl);

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Formation check at {pos} (template '{tpl.TemplateId}', " +
                          $"spec kind '{formationSpec.Kind}'):");
            sb.AppendLine($"  Anchor idol tier: {idolBehavior.LastPopOffTier}");
            sb.AppendLine($"  Completed formations: {results.Count}");

            // An empty result still returns success, along with a hint, so both the log and the
            // chat show what was checked.
            if (results.Count == 0)
            {
                sb.AppendLine("  (No complete formation found. For box-corner templates, check that " +
                    "3 same-template peers sit at the corners of a square of the tier-appropriate " +
                    "edge length with tier >= the candidate formation tier.)");
                CommandLogHelper.DumpToServerLog(sapi, "idol/checkformation", sb.ToString());
                return TextCommandResult.Success(sb.ToString());
            }

            for (int i = 0; i < results.Count; i++)
            {
                FormationDetectionResult r = results[i];
                // Box-corner semantics: zone = 3 * InnerSide on XZ; Y cap = ceil(3*InnerSide/2).
                int xzDim = 3 * r.InnerSide;
                int yCap = (int)System.Math.Ceiling(xzDim / 2.0);
                sb.AppendLine($"  [{i + 1}] tier={r.FormationTier} innerSide={r.InnerSide}b " +
                              $"zone={xzDim}x{xzDim} XZ x {yCap}Y");
                sb.AppendLine($"      centroid=({r.Centroid.X:F1}, {r.Centroid.Y:F1}, {r.Centroid.Z:F1})");
                foreach (BlockPos c in r.CornerPositions)
                    sb.AppendLine($"      corner @ {c}");
            }

            CommandLogHelper.DumpToServerLog(sapi, "idol/checkformation", sb.ToString());
            return TextCommandResult.Success(sb.ToString());
        }

        // ───── Shape Placement ─────

        /// <summary>
        /// Places an idol block with the specified quality-tier shape.
        /// /ra idol placeshape [template=effigy] [tier=master]
        /// rotation suffix accepted as extra positional arg (0..3 = 0/90/180/270 deg CW).
        /// For multiblock templates, loads each per-segment canonical shape
        /// at its required offset.
        /// </summary>
        public static TextCommandResult HandlePlaceShape(TextCommandCallingArgs args)
        {
            var sapi = args.Caller.Entity.Api as ICoreServerAPI;
            var player = args.Caller.Player as IServerPlayer;
            if (sapi == null || player == null)
                return TextCommandResult.Error("Server player required.");

            var blockSel = player.CurrentBlockSelection;
            if (blockSel?.Position == null)
                return TextCommandResult.Error("Look at a block first.");

            var registry = RenteVoModSystem.IdolTemplates;
            if (registry == null || registry.Count == 0)
                return TextCommandResult.Error("No idol templates registered.");

            // Positional arguments are the template id (defaulting to the first registry key), the
            // tier (defaulting to master) and an optional rotation count.
            string templateId = args[0] as string ?? System.Linq.Enumerable.First(registry.AllTemplates.Keys);
            string tierStr = args[1] as string ?? "master";

            int rotation = 0;
            // Rotation is reduced into 0..3 even for negative input: -1 gives ((-1 % 4) + 4) % 4 =
            // 3, and 6 gives 2. A missing or non-int argument leaves 0.
            if (args[2] is int rotPre) rotation = ((rotPre % 4) + 4) % 4;

            // Multiblock path: place each segment of the manifest at its
            // computed offset. Falls through to single-block placement when
            // templateId is not a multiblock manifest.
            var manifests = RenteVoModSystem.MultiblockManifests;
            var manifest = manifests?.Get(templateId);
            // The manifest lookup runs before the template lookup, so an id that names a
            // multiblock manifest takes that path even if a template with the same id exists.
            if (manifest != null)
            {
                return HandlePlaceShapeMultiblock(
                    sapi, player, manifest, tierStr, rotation, blockSel);
            }

            IdolTemplate? template = registry.Get(templateId);
            if (template == null) return TextCommandResult.Error("Unknown template: " + templateId);
            // The new block goes into the cell next to the looked-at face, not into the looked-at
            // block itself.
            BlockPos targetPos = blockSel.Position.AddCopy(blockSel.Face);

            var chiselBlock = sapi.World.GetBlock(new AssetLocation("game", "chiseledblock"));
            if (chiselBlock == null) return TextCommandResult.Error("Cannot find game:chiseledblock.");

            // The chiseledblock is written first so that its block entity exists when the
            // following GetBlockEntity asks for it.
            sapi.World.BlockAccessor.SetBlock(chiselBlock.BlockId, targetPos);

            var mbe = sapi.World.BlockAccessor.GetBlockEntity(targetPos) as BlockEntityChisel;
            if (mbe == null) return TextCommandResult.Error("Failed to create chiseled-block entity.");

            // Rotation 0 uses the canonical array as is; any other value has RotateCuboidsY turn
            // it by that many quarter turns about Y.
            uint[] canonical = template.GetCanonicalVoxelsForTier(tierStr);
            uint[] rotated = rotation == 0 ? canonical : IdolValidator.RotateCuboidsY(canonical, rotation);
            // Any cuboids the new entity starts with are cleared, so only the template shape
            // remains.
            mbe.VoxelCuboids.Clear();
            foreach (uint c in rotated) mbe.VoxelCuboids.Add(c);

            // Material names that do not resolve to a block keep their slot as air (id 0), so
            // cuboid material indices still line up with RequiredMaterials.
            var materialIds = new List<int>();
            foreach (string mat in template.RequiredMaterials)
            {
                var b = sapi.World.GetBlock(new AssetLocation(mat));
                materialIds.Add(b?.BlockId ?? 0);
            }
            mbe.BlockIds = materialIds.ToArray();
            // MarkDirty(true) runs once voxels and material ids are both in place, so a single
            // update carries the whole shape.
            mbe.MarkDirty(true);

            string rotNote = rotation == 0 ? "" : $" (rotated {rotation * 90} deg CW)";
            string msg = $"Placed {tierStr} {templateId} shape at {targetPos}{rotNote}.";
            CommandLogHelper.DumpToServerLog(sapi, "idol/placeshape", msg);
            return TextCommandResult.Success(msg);
        }

        /// <summary>
        /// Multiblock placement handler. Loads each segment's canonical
        /// shape at its designated offset, throttled to one block per
        /// step-delay tick (500ms). The cascade dispatcher is triggered
        /// after each segment lands.
        /// </summary>
        private static TextCommandResult HandlePlaceShapeMultiblock(
            ICoreServerAPI sapi,
            IServerPlayer player,
            MultiblockManifest manifest,
            string quality,
            int rotation,
            BlockSelection blockSel)
        {
            // All segment offsets are measured from the cell beside the looked-at face.
            BlockPos anchor = blockSel.Position.AddCopy(blockSel.Face);

            var templates = RenteVoModSystem.IdolTemplates;
            if (templates == null)
                return TextCommandResult.Error("IdolTemplateRegistry not initialized.");

            // Every segment is resolved and checked before anything is placed. A missing template
            // or an empty tier shape therefore returns an error with the world untouched.
            var steps = new List<MultiblockPlacementStep>(manifest.Subcomponents.Count);
            foreach (var sub in manifest.Subcomponents)
            {
                var tpl = templates.Get(sub.TemplateId);
                if (tpl == null)
                {
                    return TextCommandResult.Error(
                        $"Subcomponent template '{sub.TemplateId}' not in registry. " +
                        $"Make sure all per-segment captures for '{manifest.MultiblockId}' " +
                        $"have been loaded (check /ra idol templates).");
                }
                // A tier whose canonical array is empty counts as missing for multiblock
                // placement.
                if (tpl.GetCanonicalVoxelsForTier(quality).Length == 0)
                {
                    return TextCommandResult.Error(
                        $"Subcomponent '{sub.Id}' template has no '{quality}'-tier " +
                        $"canonical voxels. Capture {quality} for {sub.TemplateId} first.");
                }

                // Only the XZ offset is turned by the rotation; Dy is added unchanged, and the
                // anchor's dimension is carried into each position.
                var (dx, dz) = DormantAssemblyData.RotatePlacementOffset(sub.Dx, sub.Dz, rotation);
                var pos = new BlockPos(anchor.X + dx, anchor.Y + sub.Dy, anchor.Z + dz, anchor.dimension);
                steps.Add(new MultiblockPlacementStep(sub, tpl, pos));
            }

            var chiselBlock = sapi.World.GetBlock(new AssetLocation("game", "chiseledblock"));
            if (chiselBlock == null) return TextCommandResult.Error("Cannot find game:chiseledblock.");

            // First block lands immediately; subsequent blocks are paced.
            TryPlaceMultiblockStep(
                sapi, player, manifest, steps, quality, rotation, chiselBlock.BlockId, 0);

            string rotNote = rotation == 0 ? "" : $" (rotated {rotation * 90} deg CW)";
            // This message returns right after the first step. Later steps run from callbacks
            // after the command has already finished.
            string msg =
                $"Placing {manifest.MultiblockId} ({steps.Count} segments) " +
                $"at anchor {anchor}{rotNote}; one block every 0.5s.";
            CommandLogHelper.DumpToServerLog(sapi, "idol/placeshape", msg);
            return TextCommandResult.Success(msg);
        }

        /// <summary>
        /// One step of the paced multiblock-placement loop. Aborts the walk
        /// with an inline error if the target position is already occupied
        /// (so the executing player sees the failure, not just the server
        /// log). Otherwise places the chiselblock, loads its shape, stamps
        /// subcomponent linkage, fires OnTrigger so cascade can progress
        /// after each segment, and schedules the next step.
        /// </summary>
        private static void TryPlaceMultiblockStep(
            ICoreServerAPI sapi,
            IServerPlayer player,
            MultiblockManifest manifest,
            List<MultiblockPlacementStep> steps,
            string quality,
            int rotation,
            int chiselBlockId,
            int stepIndex)
        {
            // Each call handles steps[stepIndex] and, on success, schedules a call for stepIndex +
            // 1. An index past the end ends the chain.
            if (stepIndex >= steps.Count) return;
            var step = steps[stepIndex];

            // Collision check: only air is accepted. Anything non-air blocks
            // the walk so we never silently overwrite another block.
            var existing = sapi.World.BlockAccessor.GetBlock(step.Pos);
            if (existing != null && existing.BlockId != 0)
            {
                SendChainMessage(player,
                    $"Abort: {manifest.MultiblockId} placement halted at " +
                    $"step {stepIndex + 1}/{steps.Count}. " +
                    $"Subcomponent '{step.Sub.Id}' target {step.Pos} is occupied by " +
                    $"'{existing.Code}'. Earlier steps left in place; clean up manually.");
                // Returning here schedules no further callback, which stops the chain; segments
                // already placed stay in the world.
                return;
            }

            // The target was air, so the chiseledblock is written into an empty cell.
            sapi.World.BlockAccessor.SetBlock(chiselBlockId, step.Pos);

            // If no BlockEntityChisel appears after SetBlock, the chain also stops here and tells
            // the player in chat.
            if (sapi.World.BlockAccessor.GetBlockEntity(step.Pos) is not BlockEntityChisel mbe)
            {
                SendChainMessage(player,
                    $"Abort: failed to create chiseledblock BE at {step.Pos} for subcomponent '{step.Sub.Id}'.");
                return;
            }

            uint[] canonical = step.Template.GetCanonicalVoxelsForTier(quality);
            uint[] rotated = rotation == 0
                ? canonical
                : IdolValidator.RotateCuboidsY(canonical, rotation);

            mbe.VoxelCuboids.Clear();
            foreach (uint c in rotated) mbe.VoxelCuboids.Add(c);

            // Material ids follow the order of RequiredMaterials, with 0 for names that resolve to
            // no block, so cuboid material indices still point at the right slots.
            var materialIds = new List<int>();
            foreach (string mat in step.Template.RequiredMaterials)
            {
                var b = sapi.World.GetBlock(new AssetLocation(mat));
                materialIds.Add(b?.BlockId ?? 0);
            }
            mbe.BlockIds = materialIds.ToArray();
            mbe.MarkDirty(true);

            // Stamp subcomponent linkage.
            var subBe = mbe.GetBehavior<BEBehaviorMultiblockSubcomponent>();
            // Linkage is written only when the block entity carries the subcomponent behavior.
            // Without it the segment gets only its shape and materials.
            if (subBe != null)
            {
                subBe.MultiblockTemplateId   = manifest.MultiblockId;
                subBe.MultiblockSubcomponentId = step.Sub.Id;
                // Stores the inverse quarter-turn: rotation 1 gives (4 - 1) & 3 = 3, rotation 3
                // gives 1, and rotation 0 gives 4 & 3 = 0.
                subBe.Rotation               = (4 - rotation) & 3;
                subBe.WireframeStep          = WireframeStepForTier(quality);
                mbe.MarkDirty(true);
            }

            // A throwing cascade trigger is logged and the chain carries on, so one failed trigger
            // does not stop the remaining segments.
            try
            {
                MultiblockCascadeDispatcher.OnTrigger(sapi, step.Pos, player);
            }
            catch (Exception ex)
            {
                sapi.Logger.Error(
                    $"[RenteVo] Multi-placement cascade trigger at {step.Pos} " +
                    $"(step {stepIndex + 1}/{steps.Count}) threw: {ex.Message}");
            }

            int nextIndex = stepIndex + 1;
            // The callback closes over the same steps list and arguments, so every later step uses
            // the quality and rotation given to the command.
            if (nextIndex < steps.Count)
            {
                // 500 ms per block = 0.5 s breather for cascade to respond
                // to each new arrival before the next one drops in.
                sapi.Event.RegisterCallback(_ =>
                    TryPlaceMultiblockStep(
                        sapi, player, manifest, steps, quality, rotation,
                        chiselBlockId, nextIndex),
                    500);
            }
            else
            {
                // Last step landed; report back if the anchor is still a chiseled block.
                bool anchorAccessible = sapi.World.BlockAccessor.GetBlockEntity(steps[0].Pos)
                    is BlockEntityChisel;
                // This message is sent only when steps[0].Pos still holds a BlockEntityChisel
                // after the last step; otherwise the method ends without a message.
                if (anchorAccessible)
                {
                    SendChainMessage(player,
                        $"Placed all {steps.Count} segments of {manifest.MultiblockId}. " +
                        $"Cascade did NOT fire (quality '{quality}' likely below W4, or a sibling " +
                        $"check failed). Run /ra idol multiblock check " +
                        $"on any segment to see the validator's verdict.");
                }
            }
        }

        /// <summary>
        /// 1-based wireframe-step matching the quality tier: novice=1 …
        /// master=4. 0 means "don't change the renderer's current step."
        /// </summary>
        private static int WireframeStepForTier(string tier)
        {
            // The comparison ignores case, and any other tier string gives 0.
            if (string.Equals(tier, "novice",    StringComparison.OrdinalIgnoreCase)) return 1;
            if (string.Equals(tier, "practiced", StringComparison.OrdinalIgnoreCase)) return 2;
            if (string.Equals(tier, "skilled",   StringComparison.OrdinalIgnoreCase)) return 3;
            if (string.Equals(tier, "master",    StringComparison.OrdinalIgnoreCase)) return 4;
            return 0;
        }

        /// <summary>
        /// Server-side chat line that lands in the executing player's chat.
        /// </summary>
        private static void SendChainMessage(IServerPlayer player, string text)
        {
            // A null player returns at once, so callers on the callback chain need no check of
            // their own.
            if (player == null) return;
            try
            {
                player.SendMessage(GlobalConstants.GeneralChatGroup, text,
                    EnumChatType.Notification);
            }
            catch
            {
                // Never let messaging fail break the caller.
            }
        }

        /// <summary>
        /// Immutable bundle of one segment's spec, its resolved template and its rotated world
        /// position. HandlePlaceShapeMultiblock computes these up front and every
        /// TryPlaceMultiblockStep callback reads them.
        /// </summary>
        private readonly struct MultiblockPlacementStep
        {
            public readonly MultiblockSubcomponentSpec Sub;
            public readonly IdolTemplate Template;
            public readonly BlockPos Pos;
            public MultiblockPlacementStep(MultiblockSubcomponentSpec sub, IdolTemplate template, BlockPos pos)
            {
                Sub = sub; Template = template; Pos = pos;
            }
        }

        // ───── Match Detail ─────

        public static TextCommandResult HandleShowScore(TextCommandCallingArgs args)
        {
            // Shows how the looked-at chiseled block compares with every tier of one template,
            // with filled voxel counts per tier. It then gives the ruin similarity and best
            // rotation against the master shape.
            var sapi = args.Caller.Entity.Api as ICoreServerAPI;
            var player = args.Caller.Player as IServerPlayer;
            if (sapi == null || player == null)
                return TextCommandResult.Error("Server player required.");

            var sel = player.CurrentBlockSelection;
            if (sel?.Position == null)
                return TextCommandResult.Error("Look at a chiseled block first.");

            var mbe = sapi.World.BlockAccessor.GetBlockEntity(sel.Position) as BlockEntityMicroBlock;
            if (mbe == null)
                return TextCommandResult.Error("Target is not a chiseled block.");

            var registry = RenteVoModSystem.IdolTemplates;
            // The template id falls back to the first registry key, then to an empty string. A
            // missing argument with an empty or absent registry therefore ends in the Unknown
            // template error.
            string templateId = args.LastArg as string
                ?? (registry != null ? System.Linq.Enumerable.FirstOrDefault(registry.AllTemplates.Keys) : null)
                ?? "";
            var template = registry?.Get(templateId);
            if (template == null) return TextCommandResult.Error("Unknown template: " + templateId);

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Match Detail: {templateId}:");
            sb.AppendLine($"  Candidate cuboids: {mbe.VoxelCuboids.Count}");

            uint[] canonicalMaster = template.GetCanonicalVoxelsForTier("master");
            sb.AppendLine($"  Master canonical cuboids: {canonicalMaster.Length}");

            sb.AppendLine("\n  Per-tier exact-match check:");
            string? exactTier = null;
            foreach (string tier in IdolValidator.TIER_ORDER)
            {
                // Tiers without a canonical shape still get a line saying so, where the validate
                // command skips them without output.
                if (!template.TierCanonicalVoxels.ContainsKey(tier))
                {
                    sb.AppendLine($"    {IdolItem.FormatQualityTier(tier)}: (no canonical defined)");
                    continue;
                }
                uint[] tierVoxels = template.GetCanonicalVoxelsForTier(tier);
                // Candidate and canonical filled counts are printed for every tier, whether or not
                // it matched, to show how far off a non-exact shape is.
                var nextResult = IdolValidator.CheckNextTier(mbe.VoxelCuboids, tierVoxels);
                string matchStr = nextResult.IsExactMatch
                    ? $"EXACT (rotation {nextResult.BestRotation * 90}°)"
                    : $"not exact";
                sb.AppendLine($"    {IdolItem.FormatQualityTier(tier)}: {matchStr} " +
                              $"(candidate filled {nextResult.CandidateFilled}, canonical filled {nextResult.CanonicalFilled})");
                // Only the first exact tier in TIER_ORDER is kept, though every tier is still
                // checked and printed.
                if (exactTier == null && nextResult.IsExactMatch)
                    exactTier = tier;
            }

            var ruinResult = IdolValidator.CheckRuinThreshold(
                mbe.VoxelCuboids, canonicalMaster, template.GetRuinThreshold());
            sb.AppendLine($"\n  Ruin similarity vs master: {ruinResult.Similarity:F4} " +
                          $"(best rotation {ruinResult.BestRotation * 90}°, " +
                          $"threshold {ruinResult.RuinThreshold:F2}, ruined={ruinResult.IsRuined})");

            if (exactTier != null)
            {
                sb.AppendLine($"\n  Best exact-match tier: {IdolItem.FormatQualityTier(exactTier)} " +
                              $"(effect radius {template.GetEffectRadius(exactTier):F0})");
            }
            else
            {
                sb.AppendLine("\n  No exact-match tier. Use /ra idol analyze to see the pop-off-path " +
                              "(next-tier-up) check against a placed idol's current stamp.");
            }

            CommandLogHelper.DumpToServerLog(sapi, "idol/score", sb.ToString());
            return TextCommandResult.Success(sb.ToString());
        }

        // ───── Trial: idol formation placement ─────

        /// <summary>
        /// Place a 4-corner idol formation in one command. Expects:
        ///   /ra idol formation &lt;templateId&gt; &lt;tier&gt; &lt;side&gt; [yOffset]
        /// Places the NW / NE / SW / SE corners of a square of the given side,
        /// centred on the player's block; the SE corner is raised by yOffset.
        /// Then runs formation detection from the SE corner.
        /// </summary>
        public static TextCommandResult HandleFormation(TextCommandCallingArgs args)
        {
            // The server API comes from the player's entity world when a player is present, and
            // from the caller entity otherwise.
            IServerPlayer? player = args.Caller.Player as IServerPlayer;
            ICoreServerAPI? sapi = player is not null
                ? (ICoreServerAPI)((Entity)player.Entity).World.Api
                : args.Caller.Entity?.Api as ICoreServerAPI;

            if (player == null || sapi == null)
            {
                string serr = "/ra idol formation must be invoked by a player.";
                CommandLogHelper.DumpToServerLog(sapi!, "idol/formation", serr);
                return TestOutput.Error(serr);
            }

            string? templateId = args[0] as string;
            string? tierArg = args[1] as string;
            // Missing or non-int arguments become 0 through GetValueOrDefault. A missing side then
            // fails the side <= 0 check below, and a missing yOffset puts all four corners at the
            // player's Y.
            int side = (args[2] as int?).GetValueOrDefault();
            int yOffset = (args[3] as int?).GetValueOrDefault();

            if (string.IsNullOrEmpty(templateId) || string.IsNullOrEmpty(tierArg) || side <= 0)
            {
                string usage =
                    "Usage: /ra idol formation <templateId> <tier> <side> [yOffset]\n" +
                    "  templateId : e.g. madness_effigy\n" +
                    "  tier       : novice | practiced | skilled | master\n" +
                    "  side       : inner edge length in blocks (1+)\n" +
                    "  yOffset    : (optional) Y offset for the 4th corner (default 0)";
                CommandLogHelper.DumpToServerLog(sapi, "idol/formation", usage);
                return TestOutput.Error(usage);
            }

            IdolTemplate? template = RenteVoModSystem.IdolTemplates?.Get(templateId);
            if (template == null)
            {
                string terr = $"Unknown template: '{templateId}'.";
                CommandLogHelper.DumpToServerLog(sapi, "idol/formation", terr);
                return TestOutput.Error(terr);
            }

            // Resolve tier case-insensitively against the canonical tier list.
            bool tierOk = false;
            // On a case-insensitive match, tierArg is replaced with the spelling from TIER_ORDER,
            // so later lookups such as EdgeByTier use that spelling.
            foreach (string known in IdolValidator.TIER_ORDER)
            {
                if (string.Equals(known, tierArg, StringComparison.OrdinalIgnoreCase))
                {
                    tierOk = true;
                    tierArg = known;
                    break;
                }
            }
            if (!tierOk)
            {
                string tierErr =
                    $"Unknown tier: '{tierArg}'. Valid tiers: {string.Join(", ", IdolValidator.TIER_ORDER)}";
                CommandLogHelper.DumpToServerLog(sapi, "idol/formation", tierErr);
                return TestOutput.Error(tierErr);
            }

            // Square of the given side, centred on the player's foot block.
            BlockPos playerBlock = ((Entity)player.Entity).Pos.AsBlockPos;
            string testTier = tierArg!;
            // Example: a player at (10, 64, 10) with side 4 gives half 2 and corners (8,64,8),
            // (12,64,8), (8,64,12) and (12,64+yOffset,12). Opposite corners always lie side apart,
            // but with odd sides integer division shifts the square: side 3 gives half 1 and X
            // from 9 to 12.
            int half = side / 2;
            var positions = new BlockPos[]
            {
                new BlockPos(playerBlock.X - half,        playerBlock.Y,           playerBlock.Z - half),
                new BlockPos(playerBlock.X - half + side, playerBlock.Y,           playerBlock.Z - half),
                new BlockPos(playerBlock.X - half,        playerBlock.Y,           playerBlock.Z - half + side),
                new BlockPos(playerBlock.X - half + side, playerBlock.Y + yOffset, playerBlock.Z - half + side),
            };
            string[] labels = { "NW", "NE", "SW", "SE" };

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"/ra idol formation: placing {testTier} {templateId} " +
                          $"square (side={side}, yOffset={yOffset})");
            sb.AppendLine($"  Centre: {playerBlock}");

            FormationSpec? formationSpec = template.GetEffectiveFormationSpec();
            if (formationSpec == null)
            {
                sb.AppendLine("  WARNING: template has no FormationSpec. Idols will be placed but no " +
                              "formation can activate.");
            }
            else if (formationSpec is BoxCornerFormationSpec bcs)
            {
                // These checks only add warnings to the report; placement goes ahead whatever they
                // say.
                if (bcs.EdgeByTier.TryGetValue(testTier, out int allowed))
                {
                    if (side > allowed)
                        sb.AppendLine($"  WARNING: side={side} exceeds {testTier} max edge={allowed}. " +
                                      "Formation WILL NOT activate at this tier.");
                    else
                        sb.AppendLine($"  Tier max edge: {allowed} (side {side} is within range).");
                }
                else
                {
                    sb.AppendLine($"  WARNING: tier '{testTier}' not in EdgeByTier. Formation may not activate.");
                }

                // Warns when the raised SE corner sits more than 5 blocks off the others in Y, the
                // limit the warning text names.
                if (Math.Abs(yOffset) > 5)
                    sb.AppendLine($"  WARNING: |yOffset|={Math.Abs(yOffset)} > MAX_Y_SPREAD=5. Y-spread validation WILL fail.");
            }

            bool allOk = true;
            // All four corners are attempted even after a failure, so the report covers each one;
            // detection runs only if all succeeded.
            for (int i = 0; i < 4; i++)
            {
                // Log lines from PlaceIdolBlock are appended to the report, tagged with the
                // current corner's label.
                bool ok = IdolWorldPlacer.PlaceIdolBlock(
                    sapi, template, testTier, positions[i],
                    (tag, msg) => sb.AppendLine($"  [{labels[i]}] {tag}: {msg}"));
                if (ok) sb.AppendLine($"  [{labels[i]}] Placed at {positions[i]}  OK");
                else { sb.AppendLine($"  [{labels[i]}] FAILED at {positions[i]}"); allOk = false; }
            }

            if (!allOk)
            {
                sb.AppendLine("\n  One or more placements failed. Formation detection skipped.");
                CommandLogHelper.DumpToServerLog(sapi, "idol/formation", sb.ToString());
                return TestOutput.Error(sb.ToString());
            }

            sb.AppendLine();
            if (formationSpec != null)
            {
                BlockPos anchor = positions[3]; // SE spawn is the detection anchor
                try
                {
                    // Detection uses the same tier the idols were placed with.
                    var results = formationSpec.DetectFromPlacement(
                        sapi.World, anchor, testTier, template);
                    sb.AppendLine($"  Formation detection (anchor={anchor}):");
                    sb.AppendLine($"  Completed formations: {results.Count}");
                    if (results.Count == 0)
                    {
                        sb.AppendLine("  No formation detected. Possible causes:");
                        sb.AppendLine("    - side exceeds tier's max edge");
                        sb.AppendLine("    - Y spread > 5 blocks");
                        sb.AppendLine("    - template has no FormationSpec or EdgeByTier entry");
                    }
                    else
                    {
                        for (int i = 0; i < results.Count; i++)
                        {
                            FormationDetectionResult r = results[i];
                            // Box-corner outer footprint along the active outer edge.
                            int outer = r.InnerSide + 2 * r.TierMaxEdge;
                            // Example: InnerSide 4 and TierMaxEdge 6 give outer 4 + 12 = 16 and
                            // yCap ceil(9.0) = 9, printed as zone=16x16x18. Unlike the other
                            // commands, this zone is built from TierMaxEdge.
                            int yCap = (int)Math.Ceiling(3.0 * r.TierMaxEdge / 2.0);
                            sb.AppendLine($"  [{i + 1}] tier={r.FormationTier} inner={r.InnerSide} " +
                                          $"tierMaxEdge={r.TierMaxEdge} zone={outer}x{outer}x{2 * yCap}");
                            sb.AppendLine($"      centroid=({r.Centroid.X:F1}, {r.Centroid.Y:F1}, {r.Centroid.Z:F1})");
                            foreach (BlockPos corner in r.CornerPositions)
                                sb.AppendLine($"      corner @ ({corner.X}, {corner.Y}, {corner.Z})");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A detection exception is reported as a failed command, and the four placed
                    // idols stay in the world.
                    sb.AppendLine($"  Detection threw: {ex.GetType().Name}: {ex.Message}");
                    CommandLogHelper.DumpToServerLog(sapi, "idol/formation", sb.ToString());
                    return TestOutput.Error(sb.ToString());
                }
            }
            else
            {
                sb.AppendLine("  (No FormationSpec -- skipping detection.)");
            }

            CommandLogHelper.DumpToServerLog(sapi, "idol/formation", sb.ToString());
            return TestOutput.Success(sb.ToString());
        }
    }
}
