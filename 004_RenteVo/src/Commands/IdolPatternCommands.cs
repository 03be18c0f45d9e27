/*
 * Backs the idol subcommands with static handlers that read the mod-wide registries and config on
 * RenteVoModSystem. Each handler builds a text reply, writes the same text to the server log
 * through CommandLogHelper, and returns it as the command result. Grant and revoke hand the real
 * knowledge changes to IdolPatternRewardOutcome. The offer check inspects the micro block the
 * caller is looking at and stops early with a report if it is committed, lacks the idol behavior,
 * or has an empty palette. Otherwise it gives a verdict for each single-block template and each
 * unlocked manifest segment, then marks the position dirty so the live trigger looks at it again.
 */
using System.Collections.Generic;
using System.Text;
using RenteVo.Gui;
using RenteVo.Idol;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Commands;

/// <summary>
/// Chat commands for idol pattern / knowledge management.
///
/// Handlers are subcommand targets wired by <see cref="IdolCommands"/> under the
/// single <c>idol</c> root:
///   /idol templates                      -- List all registered templates + hashes + voxel counts
///   /idol grant &lt;templateId|all&gt;         -- Grant a known pattern to the calling player
///   /idol revokepatterns                 -- Clear the calling player's learned patterns
///   /idol offercheck                     -- Dry-run the commitment-offer matcher for the
///                                           chiseled block the caller is looking at
/// </summary>
public static class IdolPatternCommands
{
    /// <summary>
    /// Reports each template's metadata, the number of master-tier cuboids, the filled voxel count
    /// and the effect radius for each tier. A missing or empty registry returns a plain success
    /// message, not an error.
    /// </summary>
    public static TextCommandResult HandleListTemplates(TextCommandCallingArgs args)
    {
        var registry = RenteVoModSystem.IdolTemplates;
        if (registry == null || registry.Count == 0)
        {
            return TextCommandResult.Success("No idol templates registered.");
        }

        var sb = new StringBuilder();
        sb.AppendLine($"Registered Idol Templates ({registry.Count}):");
        // sapi is used only for the log dump here, and it is null when the caller has no entity.
        var sapi = args.Caller.Entity?.Api as ICoreServerAPI;

        foreach (var (id, template) in registry.AllTemplates)
        {
            sb.AppendLine($"\n{template.TemplateId}");
            sb.AppendLine($"  Display: {template.DisplayNameLangKey}");
            sb.AppendLine($"  Ritual: {template.RitualAssociation}");
            sb.AppendLine($"  Complexity: {template.DesignComplexity}");
            sb.AppendLine($"  Materials: {string.Join(", ", template.RequiredMaterials)}");

            var masterVoxels = template.GetCanonicalVoxelsForTier("master");
            sb.AppendLine($"  Master voxels: {masterVoxels.Length} cuboids");

            // The master shape is stored as cuboids, so it is expanded into a 4096-cell boolean
            // grid before counting. Cells covered by overlapping cuboids are counted once, so the
            // filled count can be lower than the summed cuboid volumes.
            var expanded = new bool[4096];
            IdolValidator.ExpandCuboids(masterVoxels, expanded);
            int filled = IdolValidator.CountFilled(expanded);
            sb.AppendLine($"  Filled voxels: {filled} / 4096");

            sb.AppendLine($"  Tier effects:");
            foreach (var (tier, entry) in template.TierEffects)
            {
                // A tier can have effects without a canonical voxel set of its own, and Y/N shows
                // whether TierCanonicalVoxels has an entry for it.
                string hasCanonical = template.TierCanonicalVoxels.ContainsKey(tier) ? "Y" : "N";
                // F0 rounds the radius to a whole number, so 7.6 prints as 8.
                sb.AppendLine($"    {tier}: radius={entry.EffectRadius:F0}, canonical={hasCanonical}");
            }
        }

        CommandLogHelper.DumpToServerLog(sapi, "idol/templates", sb.ToString());
        return TextCommandResult.Success(sb.ToString());
    }

    public static TextCommandResult HandleGrantPattern(TextCommandCallingArgs args)
    {
        var sapi = args.Caller.Entity?.Api as ICoreServerAPI;
        var sp = args.Caller.Player as IServerPlayer;
        // Both values are required because the grant calls below take the server API and the
        // server player.
        if (sapi == null || sp == null)
        {
            return TextCommandResult.Error("Server player required.");
        }

        var registry = RenteVoModSystem.IdolTemplates;
        if (registry == null || registry.Count == 0)
        {
            return TextCommandResult.Error("No idol templates registered.");
        }

        // When LastArg is null or not a string, the template id falls back to "all" and every
        // pattern is granted.
        string templateId = args.LastArg as string ?? "all";

        // The comparison ignores case, so "ALL" or "All" also takes the grant-everything branch.
        if (templateId.Equals("all", System.StringComparison.OrdinalIgnoreCase))
        {
            IdolPatternRewardOutcome.GrantAllPatterns(sapi, sp, registry);
            string msg = $"Granted all {registry.Count} idol patterns.";
            CommandLogHelper.DumpToServerLog(sapi, "idol/grant", msg);
            return TextCommandResult.Success(msg);
        }

        // Unknown ids are rejected before any grant call, and the error lists every registered
        // key.
        if (registry.Get(templateId) == null)
        {
            string available = string.Join(", ", registry.AllTemplates.Keys);
            return TextCommandResult.Error($"Unknown template: '{templateId}'. Available: {available}");
        }

        IdolPatternRewardOutcome.GrantPattern(sapi, sp, templateId);
        string result = $"Granted idol pattern: {templateId}";
        CommandLogHelper.DumpToServerLog(sapi, "idol/grant", result);
        return TextCommandResult.Success(result);
    }

    public static TextCommandResult HandleRevokePatterns(TextCommandCallingArgs args)
    {
        var sapi = args.Caller.Entity?.Api as ICoreServerAPI;
        var sp = args.Caller.Player as IServerPlayer;
        // Unlike grant, this needs only the player, and it accepts an empty registry because only
        // null is rejected.
        if (sp == null)
        {
            return TextCommandResult.Error("Server player required.");
        }

        var registry = RenteVoModSystem.IdolTemplates;
        if (registry == null)
        {
            return TextCommandResult.Error("No idol templates registered.");
        }

        IdolPatternRewardOutcome.RevokeAllPatterns(sp, registry);
        CommandLogHelper.DumpToServerLog(sapi, "idol/revoke", "Revoked all idol pattern knowledge.");
        return TextCommandResult.Success("Revoked all idol pattern knowledge.");
    }

    /// <summary>
    /// Dry-run the commitment-offer matcher for the chiseled block the caller
    /// is looking at. Reports the normalized palette, the (undecayed) knowledge
    /// gate state, and per-entry missing-material verdicts. No player reloads
    /// needed — re-run with different palettes / patterns to test.
    /// </summary>
    public static TextCommandResult HandleOfferCheck(TextCommandCallingArgs args)
    {
        var sapi = args.Caller.Entity?.Api as ICoreServerAPI;
        var sp = args.Caller.Player as IServerPlayer;
        if (sapi == null || sp == null)
        {
            return TextCommandResult.Error("Server player required.");
        }

        // The target is the block the server player currently has selected. With no selection or
        // no position there is nothing to inspect.
        var sel = sp.CurrentBlockSelection;
        if (sel?.Position == null)
        {
            return TextCommandResult.Error("Look at a chiseled block first.");
        }

        var pos = sel.Position;
        // The as-cast gives null for any block entity that is not a BlockEntityMicroBlock, and for
        // positions with no block entity.
        var be = sapi.World.BlockAccessor.GetBlockEntity(pos) as BlockEntityMicroBlock;
        if (be == null)
        {
            return TextCommandResult.Error("Target is not a chiseled / micro block.");
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Commitment-offer check @ {pos}");

        // State report up front — a block that never joins the multiblock is
        // the usual reason "nothing pops".
        var subBehavior = be.GetBehavior<BEBehaviorMultiblockSubcomponent>();
        var idolBehavior = be.GetBehavior<BEBehaviorIdolTier>();
        // The checks run in a fixed order: multiblock commitment, then a missing idol behavior,
        // then a single-block commitment. Each one ends the check with a success report, because
        // the output is diagnostic.
        if (subBehavior != null && subBehavior.IsCommitted)
        {
            sb.AppendLine($"Already committed to multiblock '{subBehavior.MultiblockTemplateId}' " +
                          $"(segment='{subBehavior.MultiblockSubcomponentId}', " +
                          $"rotation={subBehavior.Rotation}, " +
                          $"wireframeStep={subBehavior.WireframeStep}).");
            sb.AppendLine("Committed blocks never re-offer; break and re-place to start over.");
            CommandLogHelper.DumpToServerLog(sapi, "idol/offercheck", sb.ToString());
            return TextCommandResult.Success(sb.ToString());
        }
        if (idolBehavior == null)
        {
            sb.AppendLine("BEBehaviorIdolTier missing -- the AssetsFinalize attach didn't reach this " +
                          "block; offers can never fire here.");
            CommandLogHelper.DumpToServerLog(sapi, "idol/offercheck", sb.ToString());
            return TextCommandResult.Success(sb.ToString());
        }
        if (idolBehavior.IsRitualIdol)
        {
            sb.AppendLine($"Already committed to single-block template '{idolBehavior.TemplateId}'. " +
                          "Committed blocks never re-offer.");
            CommandLogHelper.DumpToServerLog(sapi, "idol/offercheck", sb.ToString());
            return TextCommandResult.Success(sb.ToString());
        }

        var raw = new List<string>();
        // Every palette id is resolved to its block code. Ids that resolve to no block are
        // skipped, so raw can be shorter than BlockIds.
        if (be.BlockIds != null)
        {
            foreach (int id in be.BlockIds)
            {
                var b = sapi.World.GetBlock(id);
                if (b != null)
                {
                    raw.Add(b.Code.ToString());
                }
            }
        }
        // The normalized palette is a set, so block codes that normalize to the same material
        // collapse into one entry.
        var normalized = MaterialNormalization.NormalizeSet(raw);
        sb.AppendLine($"Palette (raw): {string.Join(", ", raw)}");
        sb.AppendLine($"Palette (normalized): {string.Join(", ", normalized)}");
        // The emptiness test uses the raw list, checked after both palettes have been printed.
        if (raw.Count == 0)
        {
            sb.AppendLine("Empty palette -- nothing to match.");
            CommandLogHelper.DumpToServerLog(sapi, "idol/offercheck", sb.ToString());
            return TextCommandResult.Success(sb.ToString());
        }

        int currentHash = BEBehaviorIdolTier.ComputeMaterialsHash(be.BlockIds);
        // A stored hash of 0 is treated as "no dismissal recorded". Suppression is reported only
        // when a nonzero stored hash equals the hash of the current BlockIds.
        if (idolBehavior.DismissedMaterialsHash != 0
            && idolBehavior.DismissedMaterialsHash == currentHash)
        {
            sb.AppendLine("Suppressed: the popup was dismissed for this exact palette. " +
                          "Changing the palette re-arms it.");
        }
        else
        {
            sb.AppendLine("Dismissal suppression: none.");
        }

        bool gateOn = RenteVoModSystem.Config.EnforceIdolKnowledgeGate;
        // With the gate off, knowledge stays null. Below, that makes every template count as known
        // and leaves every multiblock segment unlocked.
        var knowledge = gateOn
            ? new ServerPatternKnowledgeSource(sp, sapi.World.Calendar.TotalHours)
            : null;
        sb.AppendLine($"Knowledge gate: {(gateOn ? "ENFORCED" : "OFF (dev: everything offered)")}");

        // Shared by both sections. Segment verdicts add to it through the ref parameter of
        // AppendSegmentVerdict.
        int offerCount = 0;

        // Single-block templates.
        var registry = RenteVoModSystem.IdolTemplates;
        var msRegistry = RenteVoModSystem.MultiblockManifests;
        if (registry != null)
        {
            sb.AppendLine("Single-block templates:");
            foreach (var kvp in registry.AllTemplates)
            {
                var tpl = kvp.Value;
                // Multiblock segment templates are verdicted under the manifest
                // section below, so listing them here would double-print.
                if (msRegistry?.GetManifestByTemplateId(tpl.TemplateId) != null)
                {
                    continue;
                }
                var missing = MissingMaterials(tpl.RequiredMaterials, normalized);
                bool knows = knowledge == null
                    || GrimoireVisibilityPredicates.ShouldShowPatternRow(tpl.TemplateId, knowledge);
                // Missing materials take precedence. A template that both lacks materials and is
                // hidden by the gate is reported only as missing materials.
                if (missing.Count == 0 && knows)
                {
                    sb.AppendLine($"  {tpl.TemplateId}: WOULD OFFER");
                    offerCount++;
                }
                else if (missing.Count > 0)
                {
                    sb.AppendLine($"  {tpl.TemplateId}: no -- missing material(s): {string.Join(", ", missing)}");
                }
                else
                {
                    sb.AppendLine($"  {tpl.TemplateId}: no -- Pattern section not visible " +
                                  "(knowledge gate)");
                }
            }
        }

        // Multiblocks.
        if (msRegistry != null)
        {
            foreach (var kvp in msRegistry.AllManifests)
            {
                var manifest = kvp.Value;
                sb.AppendLine($"Multiblock '{manifest.MultiblockId}':");

                // Clue gate (authoritative, undecayed): the umbrella is hidden
                // until stage 1. Per-segment: only unlockedSegments qualify.
                int unlockedSegments = manifest.Subcomponents.Count;
                if (knowledge != null)
                {
                    int stage = knowledge.GetClueStage(manifest.MultiblockId);
                    bool fullyDecoded = knowledge.IsClueFullyDecoded(manifest.MultiblockId);
                    unlockedSegments = GrimoireVisibilityPredicates.UnlockedSegmentCount(
                        knowledge, manifest.MultiblockId, manifest.Subcomponents.Count);
                    sb.AppendLine($"  Clue stage={stage}, fullyDecoded={fullyDecoded}, " +
                                  $"unlocked segments={unlockedSegments}/{manifest.Subcomponents.Count}");
                    // With zero segments unlocked, the whole manifest is skipped and none of its
                    // segments get a verdict.
                    if (unlockedSegments == 0)
                    {
                        sb.AppendLine("  Umbrella locked -- advance the clue past s0 first.");
                        continue;
                    }
                }

                for (int i = 0; i < manifest.Subcomponents.Count; i++)
                {
                    var sub = manifest.Subcomponents[i];
                    // Segments unlock in index order. With 3 subcomponents and unlockedSegments =
                    // 2, indices 0 and 1 get verdicts and index 2 prints as locked.
                    if (i >= unlockedSegments)
                    {
                        sb.AppendLine($"  {sub.Id}: locked (needs clue progress)");
                        continue;
                    }
                    // Segments are gated here only by clue progress. AppendSegmentVerdict then
                    // checks just the template's presence and its materials.
                    AppendSegmentVerdict(sb, registry, sub, normalized, ref offerCount);
                }
            }
        }

        // Picks the plural from the count: 1 prints "1 entry", 3 prints "3 entries".
        sb.AppendLine(offerCount > 0
            ? $"{offerCount} entr{(offerCount == 1 ? "y" : "ies")} would be offered."
            : "Nothing qualifies -- no popup.");

        // Mark the position dirty so the offer trigger evaluates it fresh —
        // re-running /idol offercheck after swapping the palette just works.
        RenteVoModSystem.PopOffHandler?.MarkPositionDirty(pos, sp.PlayerUID);
        sb.AppendLine("Trigger re-armed (position marked dirty): a qualifying palette pops within ~200ms.");

        CommandLogHelper.DumpToServerLog(sapi, "idol/offercheck", sb.ToString());
        return TextCommandResult.Success(sb.ToString());
    }

    /// <summary>
    /// Normalizes the required materials with the same normalization used for the palette, so both
    /// sides compare in one form. It returns the normalized names not found, in required order. An
    /// empty requirement list returns an empty list, which counts as qualifying.
    /// </summary>
    private static List<string> MissingMaterials(string[] required, HashSet<string> normalizedCandidates)
    {
        var missing = new List<string>();
        string[] normalizedRequired = MaterialNormalization.NormalizeArray(required);
        for (int i = 0; i < normalizedRequired.Length; i++)
        {
            if (!normalizedCandidates.Contains(normalizedRequired[i]))
            {
                missing.Add(normalizedRequired[i]);
            }
        }
        return missing;
    }

    /// <summary>
    /// The verdict line prints the template's required materials as stored, next to the missing
    /// ones in normalized form. A segment whose template is not in the registry is reported as not
    /// offered and does not add to offerCount.
    /// </summary>
    private static void AppendSegmentVerdict(
        StringBuilder sb,
        IdolTemplateRegistry? registry,
        MultiblockSubcomponentSpec sub,
        HashSet<string> normalizedCandidates,
        ref int offerCount)
    {
        var tpl = registry?.Get(sub.TemplateId);
        if (tpl == null)
        {
            sb.AppendLine($"  {sub.Id}: no -- template '{sub.TemplateId}' not registered " +
                          $"(capture missing?)");
            return;
        }
        var missing = MissingMaterials(tpl.RequiredMaterials, normalizedCandidates);
        if (missing.Count == 0)
        {
            sb.AppendLine($"  {sub.Id}: WOULD OFFER " +
                          $"(required: {string.Join(", ", tpl.RequiredMaterials)})");
            offerCount++;
        }
        else
        {
            sb.AppendLine($"  {sub.Id}: no -- missing material(s): {string.Join(", ", missing)} " +
                          $"(required: {string.Join(", ", tpl.RequiredMaterials)})");
        }
    }
}
