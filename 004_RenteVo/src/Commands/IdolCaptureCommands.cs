using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using RenteVo.Idol;
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Commands
{
    /// <summary>
    /// Madness Shipyard build-capture commands — lets authors bake a real voxel shape
    /// into <see cref="IdolTemplate"/> data.
    ///
    /// Subcommands:
    ///  - <see cref="HandleStage2"/>: dry-run the Stage 2 completion evaluator. Runs
    ///    the Stage 2 evaluator, returns the diagnostic (success or failure reason),
    ///    and logs it to the server console. Use this to verify what the formation
    ///    scanner thinks about the player's current build.
    ///  - <see cref="HandleCaptureTemplate"/>: read the chiseled microblock the player is
    ///    looking at, convert it into <see cref="IdolTemplate.TierCanonicalVoxels"/>
    ///    data under the given tier key, merge the block palette into the template's
    ///    <see cref="IdolTemplate.MaterialPalette"/>/<see cref="IdolTemplate.RequiredMaterials"/>,
    ///    write the updated template as JSON, and re-register the in-memory copy so
    ///    subsequent runs use the new voxels immediately.
    ///  - <see cref="HandleMirrorCapture"/>: mirror a registered template along one axis.
    ///
    /// Authoring workflow this enables:
    ///   1. Chisel a tier shape at a known world location.
    ///   2. Face the block, open the chat, run <c>/ra idol capture &lt;templateId&gt; &lt;tier&gt;</c>.
    ///   3. The JSON lands in ModConfig/rentevo/captures/&lt;templateId&gt;.json
    ///      AND re-registers in memory, so you can immediately test it.
    ///   4. When iterating a tier, tear down the block and repeat — the captured JSON
    ///      replaces the previous tier voxel data in place.
    ///
    /// Authors who want to ship their captures with the mod can copy the JSON from the
    /// ModConfig directory into <c>assets/rentevo/config/idoltemplates/</c>.
    /// </summary>
    public static class IdolCaptureCommands
    {
        // -------------------------------------------------------------- /ra idol stage2

        /// <summary>
        /// Dry-run the Stage 2 formation evaluator
        /// (<see cref="MadnessConsecrationStage2.TryComplete"/>),
        /// returns the diagnostic, and dumps it to the chat + log.
        /// </summary>
        public static TextCommandResult HandleStage2(TextCommandCallingArgs args)
        {
            // A server player is required because the evaluator is anchored on the caller's
            // current block selection.
            var sapi = args.Caller.Entity.Api as ICoreServerAPI;
            var player = args.Caller.Player as IServerPlayer;
            if (sapi == null || player == null) return TextCommandResult.Error("Server player required.");

            var sel = ((IPlayer)player).CurrentBlockSelection;
            if (sel?.Position == null) return TextCommandResult.Error("Look at the consecration focus block.");

            // The formation is evaluated around the block the player is looking at, which should
            // be the consecration focus.
            var result = MadnessConsecrationStage2.TryComplete(sapi, player, sel.Position);
            string msg;
            if (result.IsComplete)
            {
                msg = $"Stage 2 COMPLETE! Formation tier: {result.FormationTier}, " +
                      $"inner={result.InnerSide}b, zone={result.TotalProtectedSide}x{result.TotalProtectedSide} XZ x {result.YExtent}Y, " +
                      $"idols: {result.IdolCount}";
                CommandLogHelper.DumpToServerLog(sapi, "idol/stage2", msg);
                return TextCommandResult.Success(msg);
            }

            // A formation that is not ready still returns Success, because the failure reason is
            // the diagnostic this dry run exists to show.
            msg = $"Stage 2 not ready: {result.FailureReason}";
            CommandLogHelper.DumpToServerLog(sapi, "idol/stage2", msg);
            return TextCommandResult.Success(msg);
        }

        // -------------------------------------------------------------- /ra idol capture

        /// <summary>
        /// Capture the chiseled microblock the player is looking at as the canonical voxel
        /// shape for a specific template tier. Writes the template JSON to the server's
        /// ModConfig data folder and re-registers the live copy in memory so subsequent
        /// tests see the new shape immediately.
        ///
        /// Usage: <c>/ra idol capture &lt;templateId&gt; &lt;tier&gt;</c> after chiseling a
        /// block to the archetype you want to capture.
        /// Tiers: novice, practiced, skilled, master.
        /// </summary>
        public static TextCommandResult HandleCaptureTemplate(TextCommandCallingArgs args)
        {
            var sapi = args.Caller.Entity.Api as ICoreServerAPI;
            var player = args.Caller.Player as IServerPlayer;
            if (sapi == null || player == null) return TextCommandResult.Error("Server player required.");

            // An empty or whitespace id is rejected here, so CaptureTemplateImpl never builds an
            // empty file name.
            string templateId = args[0] as string ?? "";
            if (string.IsNullOrWhiteSpace(templateId))
                return TextCommandResult.Error("Usage: /ra idol capture (templateId) (tier)");

            // Tier matching is case-insensitive only because the input is lowered first; the tier
            // constants are compared exactly.
            string tier = (args[1] as string ?? "").ToLowerInvariant();
            if (tier != IdolTemplate.TierNovice
                && tier != IdolTemplate.TierPracticed
                && tier != IdolTemplate.TierSkilled
                && tier != IdolTemplate.TierMaster)
            {
                return TextCommandResult.Error($"Unknown tier '{tier}'. Expected one of: {IdolTemplate.TierNovice}, {IdolTemplate.TierPracticed}, {IdolTemplate.TierSkilled}, {IdolTemplate.TierMaster}.");
            }

            return CaptureTemplateImpl(sapi, player, templateId, tier);
        }

        /// <summary>
        /// Shared capture body, also used by the capture-multi alias. The template is written to
        /// disk before it is registered, so a failed write leaves the live registry unchanged.
        /// </summary>
        internal static TextCommandResult CaptureTemplateImpl(
            ICoreServerAPI sapi,
            IServerPlayer player,
            string templateId,
            string tier)
        {
            // 1. Find the targeted microblock.
            var sel = ((IPlayer)player).CurrentBlockSelection;
            if (sel?.Position == null)
                return TextCommandResult.Error("Look at the chiseled block you want to capture.");

            var be = sapi.World.BlockAccessor.GetBlockEntity(sel.Position) as BlockEntityMicroBlock;
            if (be == null)
            {
                return TextCommandResult.Error("Targeted block is not a chiseled microblock (BlockEntityMicroBlock).");
            }
            if (be.VoxelCuboids == null || be.VoxelCuboids.Count == 0)
            {
                return TextCommandResult.Error("Targeted microblock has no voxel data to capture.");
            }

            // This copy is remapped in place below, so the block entity's own cuboid list is never
            // rewritten.
            var cuboidsSource = be.VoxelCuboids.ToArray();

            // 2. Resolve BlockIds palette indices -> AssetLocation codes (strings).
            //    The chiseled voxel format stores per-voxel palette INDEX in bits 24-31
            //    of each packed uint; those indices are remapped into the template
            //    palette below.
            var paletteNotes = new List<string>();
            if (be.BlockIds != null)
            {
                foreach (int bid in be.BlockIds)
                {
                    var b = sapi.World.GetBlock(bid);
                    if (b != null && b.Code != null)
                    {
                        paletteNotes.Add(b.Code.ToString());
                    }
                    else
                    {
                        // Unresolvable ids keep an empty placeholder so list positions still match
                        // the palette indices stored in the voxels.
                        paletteNotes.Add(string.Empty);
                    }
                }
            }

            // At least one non-empty material required — otherwise the captured template
            // would need a manual edit to set RequiredMaterials.
            bool anyMaterial = false;
            foreach (var m in paletteNotes)
            {
                if (!string.IsNullOrEmpty(m)) { anyMaterial = true; break; }
            }
            if (!anyMaterial)
            {
                return TextCommandResult.Error(
                    "Could not resolve any materials from the block's BlockIds palette.");
            }

            // 3. Resolve / create the template object.
            var reg = RenteVoModSystem.IdolTemplates;
            // The registry may be null; in that case the capture is treated as a new template and
            // re-registering is skipped.
            IdolTemplate? existing = reg?.Get(templateId);

            IdolTemplate target;
            // The existing template is copied into fresh collections, so writing this tier cannot
            // alter the registered instance before Register replaces it.
            if (existing != null)
            {
                // Capture against the EXISTING template so other tiers stay intact.
                target = new IdolTemplate
                {
                    TemplateId = existing.TemplateId,
                    DisplayNameLangKey = existing.DisplayNameLangKey,
                    TierCanonicalVoxels = new Dictionary<string, uint[]>(existing.TierCanonicalVoxels),
                    RequiredMaterials = (string[])existing.RequiredMaterials.Clone(),
                    MaterialPalette = (string[])existing.MaterialPalette.Clone(),
                    RitualAssociation = existing.RitualAssociation,
                    DesignComplexity = existing.DesignComplexity,
                    TierEffects = new Dictionary<string, TierEffectEntry>(existing.TierEffects),
                    RuinThreshold = existing.RuinThreshold,
                    LightHsv = existing.LightHsv == null ? null : (byte[])existing.LightHsv.Clone(),
                    MasteryUnlockCounts = new Dictionary<string, int>(existing.MasteryUnlockCounts),
                    FormationSpec = existing.FormationSpec
                };
            }
            else
            {
                // New template — seed with the id and display name key only.
                target = new IdolTemplate
                {
                    TemplateId = templateId,
                    DisplayNameLangKey = "rentevo:idol-" + templateId
                };
            }

            // 4. Merge BlockIds + remap voxel palette indices.
            //    Already-known codes are re-used; new codes are appended and the
            //    per-voxel index is rewritten to point at the new slot.
            var mergedPalette = new List<string>(target.MaterialPalette ?? System.Array.Empty<string>());
            // Maps a block-palette position to a template-palette position. Example: block palette
            // [granite, oak] over template palette [oak] appends granite at 1, giving remap [1,
            // 0].
            var indexRemap = new int[paletteNotes.Count];
            for (int i = 0; i < paletteNotes.Count; i++)
            {
                string code = paletteNotes[i];
                // Matching is exact and ordinal, so codes differing only in case get separate
                // slots, and an empty placeholder reuses an earlier empty slot.
                int existingIdx = mergedPalette.IndexOf(code);
                if (existingIdx < 0)
                {
                    mergedPalette.Add(code);
                    existingIdx = mergedPalette.Count - 1;
                }
                indexRemap[i] = existingIdx;
            }

            for (int i = 0; i < cuboidsSource.Length; i++)
            {
                uint packed = cuboidsSource[i];
                // The top byte always yields 0..255, so only the upper bound matters. Voxels whose
                // index lies past the block palette keep their original byte.
                int oldIdx = (int)((packed >> 24) & 0xFFu);
                if (oldIdx >= 0 && oldIdx < indexRemap.Length)
                {
                    int newIdx = indexRemap[oldIdx];
                    // Only bits 24-31 are replaced; the lower 24 bits holding the cuboid geometry
                    // are kept as is.
                    cuboidsSource[i] = (packed & 0x00FFFFFFu) | (((uint)(newIdx & 0xFF)) << 24);
                }
            }

            target.MaterialPalette = mergedPalette.ToArray();

            // also keep RequiredMaterials fresh so the compatibility gate knows about
            // the new material mix captured in this build.
            var requiredMerged = new List<string>();
            // Required materials are rebuilt from the whole merged palette. Empty placeholders are
            // skipped and case-insensitive duplicates are collapsed, so the count can be lower
            // than the palette size.
            foreach (var code in mergedPalette)
            {
                if (!string.IsNullOrEmpty(code) && !requiredMerged.Contains(code, StringComparer.OrdinalIgnoreCase))
                {
                    requiredMerged.Add(code);
                }
            }
            target.RequiredMaterials = requiredMerged.ToArray();

            // 5. Write the target tier into the template.
            target.TierCanonicalVoxels[tier] = cuboidsSource;

            // 6. Seed default TierEffects for a new template so the captured
            //    template isn't immediately unusable.
            if (existing == null)
            {
                // Only a new template is seeded. An existing template keeps the TierEffects it was
                // copied with.
                target.TierEffects = new Dictionary<string, TierEffectEntry>
                {
                    [IdolTemplate.TierNovice]    = new TierEffectEntry { EffectRadius = 5f },
                    [IdolTemplate.TierPracticed] = new TierEffectEntry { EffectRadius = 10f },
                    [IdolTemplate.TierSkilled]   = new TierEffectEntry { EffectRadius = 15f },
                    [IdolTemplate.TierMaster]    = new TierEffectEntry { EffectRadius = 20f }
                };
            }

            // 7. Persist to ModConfig/rentevo/captures/<templateId>.json.
            string dir = sapi.GetOrCreateDataPath(Path.Combine(
                "ModConfig",
                "rentevo",
                "captures"));

            // The template id becomes part of a file path, so ids containing separators or ".."
            // are checked before anything is written.
            string outPath = Path.Combine(dir, templateId + ".json");
            if (!IsInsideFolder(dir, outPath))
            {
                return TextCommandResult.Error($"Template id '{templateId}' must name a file inside the captures folder.");
            }
            try
            {
                string json = JsonConvert.SerializeObject(target, Formatting.Indented);
                File.WriteAllText(outPath, json);
            }
            catch (Exception ex)
            {
                // Returning here skips Register, so a failed write never leaves the registry ahead
                // of the file on disk.
                return TextCommandResult.Error($"Captured voxels but failed to write JSON: {ex.Message}");
            }

            // 8. Re-register the template so later runs use the newly captured voxels
            //    immediately.
            reg?.Register(target);

            // 9. Count filled voxels so the author can sanity-check the capture.
            var mask = new bool[4096];
            // 4096 cells is a 16x16x16 voxel grid. The filled count can differ from the cuboid
            // count, because one cuboid can cover many voxels.
            IdolValidator.ExpandCuboids(cuboidsSource, mask);
            int filledCount = IdolValidator.CountFilled(mask);

            // 10. Coverage: which tiers have voxel data now?
            var tiersCovered = new List<string>();
            // Coverage checks only the four known tier keys, in ladder order. Any other keys in
            // the dictionary are not reported.
            foreach (var t in new[] { IdolTemplate.TierNovice, IdolTemplate.TierPracticed, IdolTemplate.TierSkilled, IdolTemplate.TierMaster })
            {
                if (target.TierCanonicalVoxels.ContainsKey(t)) tiersCovered.Add(t);
            }

            var sb = new StringBuilder();
            sb.AppendLine($"Captured '{templateId}' :: {tier} tier");
            sb.AppendLine($"  Voxels: {cuboidsSource.Length} cuboids, {filledCount} filled");
            sb.AppendLine($"  Template palette now: {mergedPalette.Count} entries " +
                          $"({requiredMerged.Count} unique materials)");
            sb.AppendLine($"  Tiers authored so far: {string.Join(", ", tiersCovered)}");
            sb.AppendLine($"  Registered in-memory: yes (available immediately for /ra idol validate)");
            sb.AppendLine();
            sb.AppendLine($"Saved to: {outPath}");
            sb.AppendLine($"This capture auto-loads on every world start, so it already persists on this install.");
            sb.AppendLine($"  Authoring for the mod? Send this saved file to the mod author.");
            sb.AppendLine($"  Maintaining the repo? Copy it to assets/rentevo/config/idoltemplates/{templateId}.json to ship it.");
            if (existing != null)
            {
                sb.AppendLine();
                sb.AppendLine("Updated existing template. Carried forward all other tiers and gameplay fields unchanged.");
            }
            else
            {
                sb.AppendLine();
                sb.AppendLine("New template seeded. Baseline TierEffects installed (V3 only). " +
                              "Capture the remaining tiers to fill in the rest of the ladder.");
            }

            CommandLogHelper.DumpToServerLog(sapi, "idol/capture", sb.ToString());
            return TextCommandResult.Success(sb.ToString());
        }

        // -------------------------------------------------------------- /ra idol mirror-capture

        /// <summary>
        /// Mirror every cuboid in a registered template along one axis, then persist +
        /// re-register. Used to fix wheel-segment captures that were chiseled from the
        /// wrong wall side (see <see cref="IdolValidator.MirrorCuboidsX"/> and
        /// <see cref="IdolValidator.MirrorCuboidsY"/>).
        ///
        /// Usage: <c>/ra idol mirror-capture &lt;templateId&gt; &lt;x|y|z&gt;</c>
        /// </summary>
        public static TextCommandResult HandleMirrorCapture(TextCommandCallingArgs args)
        {
            var sapi = args.Caller.Entity.Api as ICoreServerAPI;
            if (sapi == null) return TextCommandResult.Error("Server API unavailable.");

            // The mirror command needs only the server API, not a player, because it works on
            // registry data rather than the world.
            string templateId = args[0] as string ?? "";
            if (string.IsNullOrWhiteSpace(templateId))
                return TextCommandResult.Error("Usage: /ra idol mirror-capture <templateId> <x|y|z>");

            string axis = (args[1] as string ?? "").Trim().ToLowerInvariant();
            if (axis != "x" && axis != "y" && axis != "z")
            {
                return TextCommandResult.Error(
                    "Axis must be 'x', 'y', or 'z'. For shipwright wheel segments chiseled from the " +
                    "wrong wall side, try 'x' first -- that flips left-right.");
            }

            var reg = RenteVoModSystem.IdolTemplates;
            if (reg == null) return TextCommandResult.Error("IdolTemplateRegistry not initialized.");

            var original = reg.Get(templateId);
            if (original == null)
                return TextCommandResult.Error($"Unknown template '{templateId}'. Run /ra idol templates to see what's registered.");

            // Build a working copy: mirror every tier's voxel array, copy everything else as-is.
            var mirrored = new IdolTemplate
            {
                TemplateId = original.TemplateId,
                DisplayNameLangKey = original.DisplayNameLangKey,
                TierCanonicalVoxels = new Dictionary<string, uint[]>(),
                RequiredMaterials = (string[])original.RequiredMaterials.Clone(),
                MaterialPalette = (string[])original.MaterialPalette.Clone(),
                RitualAssociation = original.RitualAssociation,
                DesignComplexity = original.DesignComplexity,
                TierEffects = new Dictionary<string, TierEffectEntry>(original.TierEffects),
                RuinThreshold = original.RuinThreshold,
                LightHsv = original.LightHsv == null ? null : (byte[])original.LightHsv.Clone(),
                MasteryUnlockCounts = new Dictionary<string, int>(original.MasteryUnlockCounts),
                FormationSpec = original.FormationSpec
            };

            int tiersMirrored = 0;
            var cuboidCounts = new List<string>();
            // Every stored tier is mirrored on the same axis, so all tiers stay consistent with
            // each other.
            foreach (var kvp in original.TierCanonicalVoxels)
            {
                // A null tier array is mirrored as empty and saved as an empty array.
                var src = kvp.Value ?? System.Array.Empty<uint>();
                uint[] dst = axis switch
                {
                    "x" => IdolValidator.MirrorCuboidsX(src),
                    "y" => IdolValidator.MirrorCuboidsY(src),
                    _   => IdolValidator.MirrorCuboidsZ(src),
                };
                mirrored.TierCanonicalVoxels[kvp.Key] = dst;
                tiersMirrored++;
                cuboidCounts.Add($"{kvp.Key}={dst.Length}");
            }

            // Persist + re-register so the next placeshape/analysis uses the mirrored shape.
            string dir = sapi.GetOrCreateDataPath(Path.Combine(
                "ModConfig",
                "rentevo",
                "captures"));
            string outPath = Path.Combine(dir, templateId + ".json");
            if (!IsInsideFolder(dir, outPath))
            {
                return TextCommandResult.Error($"Template id '{templateId}' must name a file inside the captures folder.");
            }
            try
            {
                string json = JsonConvert.SerializeObject(mirrored, Formatting.Indented);
                File.WriteAllText(outPath, json);
            }
            catch (Exception ex)
            {
                // The registry is not updated when the write fails, so the file and the live copy
                // never disagree.
                return TextCommandResult.Error($"Mirrored in memory but failed to write JSON: {ex.Message}. Live registry was NOT updated.");
            }

            reg.Register(mirrored);

            var sb = new StringBuilder();
            sb.AppendLine($"Mirrored '{templateId}' along {axis.ToUpperInvariant()}-axis");
            sb.AppendLine($"  Tiers updated: {tiersMirrored} ({string.Join(", ", cuboidCounts)} cuboids)");
            sb.AppendLine($"  Saved to: {outPath}");
            sb.AppendLine($"Live registry updated. Re-run /ra idol placeshape {templateId} master to verify orientation.");
            sb.AppendLine($"Mirroring twice along the same axis returns to the original shape -- safe to undo if needed.");

            CommandLogHelper.DumpToServerLog(sapi, "idol/mirror-capture", sb.ToString());
            return TextCommandResult.Success(sb.ToString());
        }

        private static bool IsInsideFolder(string baseDir, string path)
        {
            // A trailing separator is added so a sibling folder that shares the prefix (captures
            // vs captures2) cannot pass the prefix test.
            string baseFull = Path.GetFullPath(baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            // The comparison is ordinal and case-sensitive. Both paths are made absolute first, so
            // ".." segments are resolved before comparing.
            return full.StartsWith(baseFull, StringComparison.Ordinal);
        }
    }
}
