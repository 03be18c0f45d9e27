using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using RenteVo.Idol;
using RenteVo.Systems;

namespace RenteVo.Commands
{
    /// <summary>
    /// Helper for smoke-testing the pop-off trigger end-to-end
    /// without requiring the player to mentally pattern-match a grid
    /// of chisel strokes. Spawns a chiseled block one step off the
    /// face the player is looking at, filled with the template's
    /// canonical voxels for the requested tier MINUS one or more
    /// voxels (defaults to 1 — the "close by one voxel" case).
    /// After /ra idol prep, player adds the missing voxel(s) with the
    /// chisel; the per-voxel pop-off gate then fires as a natural
    /// chisel-strike event.
    ///
    /// HOW THE PLACED BLOCK IS SHAPED
    ///
    ///   1. Set game:chiseledblock at the target position.
    ///   2. Drive the BEMicroBlock directly with our template's
    ///      uint voxels (one 1x1x1 cuboid per filled cell).
    ///   3. Pin BlockIds = template's declared material palette so
    ///      the chisel's restore path picks the right material.
    ///   4. Bind the BE's BEBehaviorIdolTier to the template so chisel
    ///      events feed our pop-off gate.
    ///
    /// Permission gate: cheats; subcommand `idol/prep`.
    /// Args: templateId is OPTIONAL; default is the first registered
    /// template. tier (second arg) is OPTIONAL; default "novice".
    /// Missing-voxel count (third arg) is OPTIONAL; default 1; max
    /// (count-1) so the pattern is never emptied by the removal.
    /// </summary>
    public static class IdolPrepCommands
    {
        /// <summary>
        /// Builds a chiseled block holding the chosen tier's canonical voxels minus a few, at the
        /// air cell next to the looked-at face. Every failure path returns before SetBlock, except
        /// the behavior check, which runs after the block is already placed.
        /// </summary>
        public static TextCommandResult HandlePrep(TextCommandCallingArgs args)
        {
            var api = args.Caller.Entity?.Api as ICoreServerAPI;
            if (api == null) return CommandFeedback.Err(args, "Server API unavailable.", "idol/prep");

            var player = args.Caller.Player as IServerPlayer;
            if (player == null) return CommandFeedback.Err(args, "Must be run by a player.", "idol/prep");

            var selection = player.CurrentBlockSelection;
            if (selection?.Position == null || selection.Face == null)
            {
                return CommandFeedback.Err(args,
                    "Look at a block face first (prep places the prepped block one step off the face you're looking at).",
                    "idol/prep");
            }

            var cfg = RenteVoModSystem.IdolTemplates;
            if (cfg == null || cfg.Count == 0)
            {
                return CommandFeedback.Err(args, "No idol templates registered.", "idol/prep");
            }

            // An empty or absent first argument falls back to the first template in AllTemplates;
            // a named id that is not found reports every registered key.
            string templateId = args[0] as string;
            var tpl = !string.IsNullOrEmpty(templateId)
                ? cfg.Get(templateId)
                : System.Linq.Enumerable.FirstOrDefault(cfg.AllTemplates.Values);
            if (tpl == null)
            {
                string availIds = string.Join(", ", cfg.AllTemplates.Keys);
                return CommandFeedback.Err(args,
                    "Unknown templateId '" + templateId + "'. Available: " + availIds,
                    "idol/prep");
            }

            // Tier matching is case-insensitive because the argument is lowercased before it is
            // compared with the four accepted names.
            string tierArg = (args[1] as string ?? "").ToLowerInvariant();
            if (string.IsNullOrEmpty(tierArg)) tierArg = "novice";
            if (tierArg != "novice" && tierArg != "practiced"
                && tierArg != "skilled" && tierArg != "master")
            {
                return CommandFeedback.Err(args,
                    "Unknown tier '" + tierArg + "'. Use: novice | practiced | skilled | master.",
                    "idol/prep");
            }

            // A count below 1 is raised to 1, so the placed pattern is always at least one voxel
            // short.
            int dimBalance = (args[2] as int?) ?? 1;
            if (dimBalance < 1) dimBalance = 1;

            var fullCanonical = tpl.GetCanonicalVoxelsForTier(tierArg);
            // Computed apart from the lookup so the report can say when a tier without its own
            // voxels borrowed the master pattern.
            bool usedMasterFallback = !tpl.TierCanonicalVoxels.ContainsKey(tierArg);
            if (fullCanonical == null || fullCanonical.Length == 0)
            {
                return CommandFeedback.Err(args,
                    $"Template '{tpl.TemplateId}' has no canonical voxels " +
                    $"for tier '{tierArg}' (and no master-tier canonical to fall back on).",
                    "idol/prep");
            }

            // Build an index set from the canonical pattern, then
            // REMOVE count voxels (starting from the lowest filled grid
            // index). Build a uint voxel payload from the surviving
            // indices for the placed BE.
            var remainingBool = new bool[4096];
            // 4096 cells is the 16x16x16 microblock grid. The material grid runs parallel to the
            // bool grid, indexed x + z*16 + y*256.
            var remainingMat = new byte[4096];
            IdolValidator.ExpandCuboids(fullCanonical, remainingBool);
            IdolValidator.ExpandCuboidsMaterial(fullCanonical, remainingMat);
            int origCount = IdolValidator.CountFilled(remainingBool);
            if (origCount == 0)
            {
                return CommandFeedback.Err(args, "Canonical pattern for tier '" + tierArg + "' is empty.", "idol/prep");
            }
            // Capped at origCount - 1 so at least one voxel survives. Example: 5 filled voxels
            // with a request of 9 gives 4 removed and 1 left. With a single-voxel pattern the cap
            // is 0; the next line lifts it back to 1, and that removes the only voxel.
            int missing = Math.Min(dimBalance, origCount - 1);
            if (missing < 1) missing = 1;
            if (missing > origCount) missing = origCount;
            // Removal goes in ascending grid index, so the missing voxels are the lowest y layers
            // first, then lower z, then lower x.
            int actualMissing = RemoveVoxelsFromGrid(remainingBool, remainingMat, missing);

            var shortVoxels = PackFilledGridAsUnitCuboids(remainingBool, remainingMat);

            // Resolve material BlockIds from the template's palette (with
            // RequiredMaterials fallback).
            string[] palette = tpl.MaterialPalette.Length > 0 ? tpl.MaterialPalette : tpl.RequiredMaterials;
            // MaterialPalette wins when it is non-empty; RequiredMaterials is used only when the
            // palette is empty.
            if (palette.Length == 0)
            {
                return CommandFeedback.Err(args,
                    "Template '" + tpl.TemplateId + "' has no materials to place with.",
                    "idol/prep");
            }
            // A code that cannot be resolved keeps its slot as air (id 0), so every material index
            // in the voxels keeps pointing at its own palette entry.
            var paletteBlockIds = new List<int>();
            foreach (var matCode in palette)
            {
                var blk = api.World.GetBlock(new AssetLocation(matCode));
                if (blk == null)
                {
                    api.Logger.Warning("[RenteVo] /ra idol prep: cannot resolve material '" + matCode + "'; its slot is left as air.");
                }
                paletteBlockIds.Add(blk?.BlockId ?? 0);
            }
            if (!paletteBlockIds.Exists(id => id != 0))
            {
                return CommandFeedback.Err(args,
                    "Could not resolve any material block IDs for template '" + tpl.TemplateId + "'. " +
                    "Check that the required blocks exist in this world.",
                    "idol/prep");
            }

            // Compute the placement position: one block along the
            // clicked face's normal so the caller lands the new block
            // in the air space they were looking toward.
            var pos = selection.Position.AddCopy(selection.Face);

            // Only air (id 0) is accepted, so prep never overwrites an existing block.
            var existing = api.World.BlockAccessor.GetBlock(pos);
            if (existing.Id != 0)
            {
                return CommandFeedback.Err(args,
                    "Target position " + pos + " is occupied by " +
                    "'" + existing.Code + "'. Aim at a block face with empty air " +
                    "on the near side.",
                    "idol/prep");
            }

            // PLACE CHISELEDBLOCK + DRIVE IT AS A VANILLA BE MICROBLOCK.
            // Setting the block creates its block entity; we then
            // populate VoxelCuboids and BlockIds on it directly.
            var chiseledBlock = api.World.GetBlock(new AssetLocation("game", "chiseledblock"));
            if (chiseledBlock == null)
            {
                return CommandFeedback.Err(args,
                    "Cannot find game:chiseledblock. Vanilla chisel missing?",
                    "idol/prep");
            }
            // SetBlock creates the block entity, so the GetBlockEntity call below has to come
            // after this line.
            api.World.BlockAccessor.SetBlock(chiseledBlock.BlockId, pos);

            // BlockEntityChisel extends BlockEntityMicroBlock. The BE
            // must exist post-SetBlock for chiseledblock.
            var be = api.World.BlockAccessor.GetBlockEntity(pos) as Vintagestory.GameContent.BlockEntityMicroBlock;
            if (be == null)
            {
                return CommandFeedback.Err(args,
                    "Placed game:chiseledblock but got unexpected BE type (" + (api.World.BlockAccessor.GetBlockEntity(pos)?.GetType().Name ?? "null") + ").",
                    "idol/prep");
            }

            // Drive the BE: clear vanilla's default Init-time voxels,
            // populate VoxelCuboids from our uint voxel array,
            // set BlockIds from the template's material palette.
            be.VoxelCuboids.Clear();
            // The cuboid list is replaced outright, not merged with whatever the block entity held
            // after it was created.
            for (int i = 0; i < shortVoxels.Length; i++) be.VoxelCuboids.Add(shortVoxels[i]);
            be.BlockIds = paletteBlockIds.ToArray();

            // BlockEntityChisel adds AvailMaterialQuantities. The
            // base BlockEntityMicroBlock doesn't have it — only Chisel
            // does. Seed each material slot with its placed voxel count
            // so the player can chisel any missing voxel without
            // running out of that material's budget.
            var chiselBe = be as Vintagestory.GameContent.BlockEntityChisel;
            if (chiselBe != null)
            {
                // One slot per resolved material. Voxels whose material index falls outside the
                // list add nothing.
                chiselBe.AvailMaterialQuantities = new ushort[paletteBlockIds.Count];
                var cuboid = new Vintagestory.GameContent.CuboidWithMaterial();
                foreach (var v in shortVoxels)
                {
                    Vintagestory.GameContent.BlockEntityMicroBlock.FromUint(v, cuboid);
                    if (cuboid.Material < paletteBlockIds.Count)
                    {
                        // Each 1x1x1 cuboid adds its SizeXYZ (1) to its material's count. The sum
                        // is clamped to the ushort maximum of 65535.
                        chiselBe.AvailMaterialQuantities[cuboid.Material] = (ushort)Math.Min(65535, chiselBe.AvailMaterialQuantities[cuboid.Material] + cuboid.SizeXYZ);
                    }
                }
                // Give plenty of headroom: floor every slot at 4096.
                for (int i = 0; i < chiselBe.AvailMaterialQuantities.Length; i++)
                {
                    // The floor of 4096 (a full 16³ block) makes the counted totals above matter
                    // only when they exceed 4096, which unit voxels in one block cannot do.
                    chiselBe.AvailMaterialQuantities[i] = Math.Max(chiselBe.AvailMaterialQuantities[i], (ushort)4096);
                }
            }

            // The tier one step along the tier order from the requested
            // tier becomes the BE's last pop-off tier.
            string pText = GetTierBelow(tierArg);
            // Novice counts as a fresh placement: it gets no name, and its LastPopOffTier is
            // whatever GetTierBelow returns for novice.
            bool freshPlacement = (tierArg == "novice");
            var idolBeh = be.GetBehavior<BEBehaviorIdolTier>();
            if (idolBeh == null)
            {
                return CommandFeedback.Err(args,
                    "Placed chiseled block has no BEBehaviorIdolTier. AssetsFinalize registration in RenteVo.cs did not attach the behavior. This is a mod init bug.",
                    "idol/prep");
            }
            // Set TemplateId + LastPopOffTier only; the BE baseline is
            // otherwise left as placed.
            idolBeh.TemplateId = tpl.TemplateId;
            // Null is stored as an empty string, and the activation event fires only when a tier
            // was actually assigned.
            idolBeh.LastPopOffTier = pText ?? "";
            if (!string.IsNullOrEmpty(idolBeh.LastPopOffTier))
            {
                idolBeh.RaiseActivated(IdolActivationReason.Placed);
            }

            // For tier "novice" the name is cleared to null; for higher
            // tiers we stamp a tier-named plain-text name.
            string display = Lang.GetIfExists(tpl.DisplayNameLangKey) ?? tpl.TemplateId;
            string visibleText;
            if (freshPlacement)
            {
                // A null BlockName lets the chiseled block show its default name.
                be.BlockName = null;
                visibleText = "(unnamed chiseled stone)";
            }
            else
            {
                // On this branch pText can be null, for example when the requested tier is last in
                // TIER_ORDER, and it is passed on as it is.
                var pTier = IdolItem.FormatQualityTierPlain(pText);
                be.BlockName = pTier + " " + display;
                visibleText = pTier;
            }

            // Sends the new voxels, materials and name to clients; without this the placed shape
            // would not be seen.
            be.MarkDirty(true, null);

            var sb = new StringBuilder();
            sb.AppendLine($"Prepped {tpl.TemplateId} @ {pos} " +
                          $"(visible={visibleText}, missing {actualMissing}/{origCount} voxels of {tierArg} canonical)");
            sb.AppendLine($"  LastPopOffTier  = '{(string.IsNullOrEmpty(pText) ? "(unset)" : pText)}' " +
                          $"(next chisel advance targets '{tierArg}')");
            sb.AppendLine($"  Voxel cuboids emitted = {shortVoxels.Length} (1x1x1 packed)");
            sb.AppendLine($"  Materials = [{string.Join(", ", palette)}]");
            if (usedMasterFallback)
            {
                sb.AppendLine("  Note: template has no per-tier voxels for " +
                              $"'{tierArg}'; used master-tier canonical as fallback.");
            }
            sb.AppendLine("  Add the missing voxels with the chisel to trigger the V3 pop-off gate.");
            CommandLogHelper.DumpToServerLog(api, "idol/prep", sb.ToString());
            return CommandFeedback.Ok(args, sb.ToString(), "idol/prep");
        }

        // ----------------------------------------------------------
        // Private helpers
        // ----------------------------------------------------------

        // Removes `count` voxels from the grid (in place). Walks
        // forward from the first grid index and clears the first
        // filled cells it finds. Returns the actual count removed
        // (may be less than requested when the pattern only has
        // that many voxels).
        private static int RemoveVoxelsFromGrid(bool[] boolGrid, byte[] matGrid, int count)
        {
            // Cleared cells get material 0xFF, the same marker the packer reads as "no material".
            int removed = 0;
            for (int i = 0; i < boolGrid.Length && removed < count; i++)
            {
                if (boolGrid[i])
                {
                    boolGrid[i] = false;
                    matGrid[i] = 0xFF;
                    removed++;
                }
            }
            return removed;
        }

        // Pack a filled grid into 1x1x1 microblock cuboids, one per
        // filled cell. Same-material runs are not merged.
        //
        // Packed format (within a single 16³ microblock):
        //   x1, y1, z1, x2, y2, z2  (4-bit each, inclusive)
        //   plus material index from bit 24.
        private static uint[] PackFilledGridAsUnitCuboids(bool[] boolGrid, byte[] matGrid)
        {
            var result = new List<uint>();
            for (int y = 0; y < 16; y++)
            {
                for (int z = 0; z < 16; z++)
                {
                    for (int x = 0; x < 16; x++)
                    {
                        // The loops run x fastest, then z, then y, matching the index layout used
                        // for the expanded grids.
                        int idx = x + z * 16 + y * 16 * 16;
                        if (!boolGrid[idx]) continue;
                        byte m = matGrid[idx];
                        // The 0xFF marker falls back to palette slot 0 so a packed voxel never
                        // carries material 255.
                        if (m == 0xFF) m = 0; // no material recorded; default to palette index 0
                        //   cx1 = x, cy1 = z, cz1 = y, cx2 = x, cy2 = z, cz2 = y
                        //   mat = material
                        uint sVal = (uint)(x & 0xF)
                                       | ((uint)(z & 0xF) << 4)
                                       | ((uint)(y & 0xF) << 8)
                                       | ((uint)(x & 0xF) << 12)
                                       | ((uint)(z & 0xF) << 16)
                                       | ((uint)(y & 0xF) << 20)
                                       | ((uint)m << 24);
                        result.Add(sVal);
                    }
                }
            }
            return result.ToArray();
        }

        // Tier-index helper: returns the tier following `tier` in
        // IdolValidator's canonical tier list, or null.
        private static string GetTierBelow(string tier)
        {
            int idx = System.Array.IndexOf(IdolValidator.TIER_ORDER, tier);
            if (idx < 0) return null;
            int pIdx = idx + 1;
            if (pIdx >= IdolValidator.TIER_ORDER.Length) return null;
            return IdolValidator.TIER_ORDER[pIdx];
        }
    }
}
