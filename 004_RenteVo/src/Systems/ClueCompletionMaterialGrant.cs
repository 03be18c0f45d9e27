using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using RenteVo.Config;
using RenteVo.Idol;
using RenteVo.Systems.Probes;
using RenteVo.Util;

namespace RenteVo.Systems;

/// <summary>
/// Grants the materials a player needs to physically build a multiblock totem at the
/// moment a scroll clue reaches its terminal stage. The grant is driven by
/// <see cref="ClueProbeManager.OnClueAdvanced"/>, so subscribing once here covers every
/// way a clue can advance.
///
/// What it grants is derived from the registries rather than configured per clue: the
/// clue's multiblock manifest lists subcomponents, each of which names an
/// <see cref="IdolTemplate"/>, and that template's required materials (or, failing that,
/// its material palette) are the blocks the build asks for. The shipwright
/// sanctification clue has no manifest of its own and instead grants the materials for
/// four shipyard corner totems.
/// </summary>
public static class ClueCompletionMaterialGrant
{
    /// <summary>
    /// One needed material, aggregated across every subcomponent of a totem.
    /// <c>NormalizedCode</c> is the aggregation key, <c>RawCode</c> is the code exactly as
    /// the template wrote it (resolved against the live registry at grant time), and
    /// <c>SegmentCount</c> is the number of copies the build needs before the multiplier
    /// is applied.
    /// </summary>
    public readonly struct MaterialNeed
    {
        public readonly string NormalizedCode;
        public readonly string RawCode;
        public readonly int SegmentCount;

        public MaterialNeed(string normalizedCode, string rawCode, int segmentCount)
        {
            NormalizedCode = normalizedCode;
            RawCode = rawCode;
            SegmentCount = segmentCount;
        }
    }

    private const string ShipwrightSanctificationClueId = "shipwright-sanctification";
    private const string ShipyardCornerTotemTemplateId = "shipyard-corner-totem";
    private const int CornerTotemCount = 4;

    private static ICoreServerAPI sapi;
    private static bool installed;

    public static void Install(
        ICoreServerAPI api)
    {
        // The API reference is refreshed even when the handler is already subscribed, so a
        // repeated Install never adds a second subscription.
        sapi = api;
        if (installed)
        {
            return;
        }
        ClueProbeManager.OnClueAdvanced += OnClueAdvancedHandler;
        installed = true;
    }

    public static void Uninstall()
    {
        if (!installed)
        {
            return;
        }
        // Unsubscribing and clearing sapi together means later grant calls return the "not
        // installed" reason instead of touching a stale API.
        ClueProbeManager.OnClueAdvanced -= OnClueAdvancedHandler;
        sapi = null;
        installed = false;
    }

    /// <summary>
    /// Fires on every clue advance. Acts only on the advance that reaches the clue's
    /// terminal stage (the later of its last scroll stage and its required action
    /// stages), and only for clues that have a registered multiblock manifest or are the
    /// shipwright sanctification clue. Intermediate advances are no-ops.
    /// </summary>
    private static void OnClueAdvancedHandler(
        IServerPlayer player,
        string clueId,
        int newActionStage,
        double currentGameHours)
    {
        // Guards against an event raised after Uninstall has cleared the API.
        if (sapi == null)
        {
            return;
        }
        RitualConfig config = RenteVoModSystem.Config;
        if (config == null || !config.ClueCompletionMaterialGrantEnabled)
        {
            return;
        }
        MultiblockManifest manifest = RenteVoModSystem.MultiblockManifests?.Get(clueId);
        bool isSanctification = string.Equals(clueId, ShipwrightSanctificationClueId, StringComparison.OrdinalIgnoreCase);
        // Only manifest clues and the sanctification clue grant. When a clue has both, the
        // manifest takes precedence below.
        if (manifest == null && !isSanctification)
        {
            return;
        }
        var definition = RenteVoModSystem.ScrollClues?.Get(clueId);
        // An empty stage list would make the terminal stage depend only on RequiredActionStages,
        // so such clues are skipped entirely.
        if (definition == null || definition.Stages.Count == 0)
        {
            return;
        }
        // The terminal stage is the later of the last scroll stage index and the required action
        // stages. With 4 stages and RequiredActionStages 5 the grant fires at stage 5, not 3.
        // Advances at or past it all pass, so a repeated terminal advance grants again.
        int terminalStage = Math.Max(definition.Stages.Count - 1, definition.RequiredActionStages);
        if (newActionStage < terminalStage)
        {
            return;
        }
        if (manifest != null)
        {
            GrantForClue(player, clueId, manifest, config.ClueCompletionMaterialMultiplier);
            return;
        }
        GrantForCornerTotem(player, config.ClueCompletionMaterialMultiplier);
    }

    /// <summary>
    /// Grants the materials for the four shipyard corner totems. Returns a summary of
    /// what was granted, or a short reason when nothing was.
    /// </summary>
    public static string GrantForCornerTotem(
        IServerPlayer player,
        float multiplier)
    {
        if (sapi == null)
        {
            return "material grant system not installed.";
        }
        // The sanctification grant has no manifest and depends entirely on this template being
        // registered.
        IdolTemplate template = RenteVoModSystem.IdolTemplates?.Get(ShipyardCornerTotemTemplateId);
        if (template == null)
        {
            ModLog.Warn(
                sapi.Logger,
                "ClueCompletionMaterialGrant: shipyard-corner-totem template not registered; no sanctification grant made.");
            return "shipyard-corner-totem template not registered.";
        }
        List<MaterialNeed> needs = ComputeCornerTotemNeeds(template);
        if (needs.Count == 0)
        {
            ModLog.Warn(
                sapi.Logger,
                "ClueCompletionMaterialGrant: no materials derivable for the shipyard corner totem " +
                "(template has an empty material list). No grant made.");
            return "no materials derivable for the shipyard corner totem.";
        }

        var grantedSummaries = new List<string>(needs.Count);
        foreach (MaterialNeed need in needs)
        {
            int granted = ApplyMultiplier(need.SegmentCount, multiplier);
            // Each material is resolved against the live block registry at grant time. An unknown
            // code is logged and skipped, and the remaining materials are still granted.
            Block block = sapi.World.GetBlock(new AssetLocation(need.RawCode));
            if (block == null)
            {
                ModLog.Warn(
                    sapi.Logger,
                    $"ClueCompletionMaterialGrant: material " +
                    $"'{need.RawCode}' for the corner totem does not " +
                    $"resolve to a block; skipping it.");
                continue;
            }
            GiveInBatches(player, block, granted);
            grantedSummaries.Add($"{granted}x {MaterialDisplayNames.Resolve(need.RawCode)}");
        }

        // No chat message is sent when nothing resolved, so the player never sees an empty grant
        // list.
        if (grantedSummaries.Count == 0)
        {
            return "all corner-totem materials failed to resolve; nothing granted (see server log).";
        }

        string structureDisplayName = Lang.Get(template.DisplayNameLangKey);
        // When no translation exists, Lang.Get returns the key itself. That case falls back to the
        // template id so the message never shows a raw lang key.
        if (string.IsNullOrEmpty(structureDisplayName) || structureDisplayName == template.DisplayNameLangKey)
        {
            structureDisplayName = ShipyardCornerTotemTemplateId;
        }
        string grantedList = string.Join(", ", grantedSummaries);
        player.SendMessage(
            GlobalConstants.GeneralChatGroup,
            Lang.Get("rentevo:clue-materials-granted", structureDisplayName, grantedList),
            EnumChatType.CommandError);

        string traceSummary = $"granted materials for '{ShipwrightSanctificationClueId}' " +
                              $"({structureDisplayName} x{CornerTotemCount} corners): {grantedList}";
        ModLog.Debug(sapi.Logger, "ClueCompletionMaterialGrant: " + player.PlayerName + " " + traceSummary);
        return traceSummary;
    }

    /// <summary>
    /// The materials for the shipyard corner totems: each distinct material of the
    /// template (its required materials, or its palette when none are listed), once per
    /// corner.
    /// </summary>
    public static List<MaterialNeed> ComputeCornerTotemNeeds(IdolTemplate template)
    {
        var needs = new List<MaterialNeed>();
        if (template == null)
        {
            return needs;
        }
        // An empty RequiredMaterials array falls back to the palette just as null does; the
        // pattern only picks it when it has at least one entry.
        string[] materials = template.RequiredMaterials is { Length: > 0 }
            ? template.RequiredMaterials
            : template.MaterialPalette;
        if (materials == null || materials.Length == 0)
        {
            return needs;
        }
        // A material repeated in the template is granted once, at CornerTotemCount copies, so four
        // corners need four of each distinct material.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string materialCode in materials)
        {
            if (string.IsNullOrEmpty(materialCode))
            {
                continue;
            }
            string normalized = MaterialNormalization.Normalize(materialCode);
            if (seen.Add(normalized))
            {
                // The count is fixed at CornerTotemCount per distinct material; the multiplier is
                // applied later, at grant time.
                needs.Add(new MaterialNeed(normalized, materialCode, CornerTotemCount));
            }
        }
        return needs;
    }

    /// <summary>
    /// Grants the materials derived from a clue's multiblock manifest. Returns a summary
    /// of what was granted, or a short reason when nothing was.
    /// </summary>
    public static string GrantForClue(
        IServerPlayer player,
        string clueId,
        MultiblockManifest manifest,
        float multiplier)
    {
        if (sapi == null)
        {
            return "material grant system not installed.";
        }
        IdolTemplateRegistry templates = RenteVoModSystem.IdolTemplates;
        if (templates == null)
        {
            return "idol template registry unavailable.";
        }
        // Templates missing from the registry are skipped inside ComputeMaterialNeeds rather than
        // failing the whole grant.
        List<MaterialNeed> needs = ComputeMaterialNeeds(manifest, id => templates.Get(id));
        if (needs.Count == 0)
        {
            ModLog.Warn(
                sapi.Logger,
                $"ClueCompletionMaterialGrant: no materials derivable " +
                $"for '{clueId}' — segment templates missing or have " +
                $"empty material lists. No grant made.");
            return "no materials derivable for '" + clueId + "' (segment templates missing or empty).";
        }

        var grantedSummaries = new List<string>(needs.Count);
        foreach (MaterialNeed need in needs)
        {
            int granted = ApplyMultiplier(need.SegmentCount, multiplier);
            Block block = sapi.World.GetBlock(new AssetLocation(need.RawCode));
            if (block == null)
            {
                ModLog.Warn(
                    sapi.Logger,
                    $"ClueCompletionMaterialGrant: material " +
                    $"'{need.RawCode}' for '{clueId}' does not resolve " +
                    $"to a block; skipping it.");
                continue;
            }
            GiveInBatches(player, block, granted);
            grantedSummaries.Add($"{granted}x {MaterialDisplayNames.Resolve(need.RawCode)}");
        }

        if (grantedSummaries.Count == 0)
        {
            return "all materials for '" + clueId + "' failed to resolve; nothing granted (see server log).";
        }

        string structureDisplayName = Lang.Get(manifest.DisplayNameLangKey);
        // Same untranslated-key check as above, falling back to the clue id.
        if (string.IsNullOrEmpty(structureDisplayName) || structureDisplayName == manifest.DisplayNameLangKey)
        {
            structureDisplayName = clueId;
        }
        string grantedList = string.Join(", ", grantedSummaries);
        player.SendMessage(
            GlobalConstants.GeneralChatGroup,
            Lang.Get("rentevo:clue-materials-granted", structureDisplayName, grantedList),
            EnumChatType.CommandError);

        string traceSummary = $"granted materials for '{clueId}' " +
                              $"({structureDisplayName}): {grantedList}";
        ModLog.Debug(sapi.Logger, "ClueCompletionMaterialGrant: " + player.PlayerName + " " + traceSummary);
        return traceSummary;
    }

    /// <summary>
    /// Gives <paramref name="count"/> of <paramref name="block"/> split into max-stack
    /// batches; a batch that doesn't fit in the inventory is dropped at the player's feet.
    /// </summary>
    private static void GiveInBatches(IServerPlayer player, Block block, int count)
    {
        int remaining = count;
        while (remaining > 0)
        {
            // Stacks never exceed the block's max stack size, so 150 of a 64-stack block goes out
            // as 64, 64 and 22.
            int batch = Math.Min(remaining, block.MaxStackSize);
            var stack = new ItemStack(block, batch);
            if (!player.InventoryManager.TryGiveItemstack(stack, false))
            {
                // Overflow is spawned half a block above the player's position so the grant is
                // never lost when the inventory is full.
                sapi.World.SpawnItemEntity(stack, player.Entity.Pos.XYZ.Add(0, 0.5, 0), null);
            }
            // The batch is subtracted whether it was given or dropped, so the loop always ends
            // after ceil(count / MaxStackSize) passes.
            remaining -= batch;
        }
    }

    /// <summary>
    /// Scales a per-material segment count by the multiplier (a non-positive multiplier
    /// counts as 1), rounding up and resolving to at least 1.
    /// </summary>
    public static int ApplyMultiplier(int baseCount, float multiplier)
    {
        // A zero or negative multiplier would scale every grant down to the floor of 1, so it is
        // treated as no scaling.
        if (multiplier <= 0f)
        {
            multiplier = 1f;
        }
        // Ceiling rounds any fractional scale up, so 3 segments at 1.5 gives 5 rather than 4. A
        // zero base count still becomes 1 here, because the result is floored at 1.
        int scaled = (int)Math.Ceiling(a: baseCount * multiplier);
        return scaled >= 1 ? scaled : 1;
    }

    /// <summary>
    /// Derives a manifest's material needs: for each subcomponent, looks up its template
    /// via <paramref name="templateLookup"/> and takes its required materials (or its
    /// palette when none are listed), deduplicated within the subcomponent. A material
    /// counts once per subcomponent that contains it; the first raw code seen is kept.
    /// </summary>
    public static List<MaterialNeed> ComputeMaterialNeeds(
        MultiblockManifest manifest,
        Func<string, IdolTemplate> templateLookup)
    {
        var needs = new List<MaterialNeed>();
        if (manifest == null || templateLookup == null)
        {
            return needs;
        }
        // The index map keeps the needs list in first-seen order while letting later subcomponents
        // bump an existing entry. Keys compare case-insensitively, matching the per-segment set.
        var indexByCode = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var seenInSegment = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (MultiblockSubcomponentSpec spec in manifest.Subcomponents)
        {
            IdolTemplate template = templateLookup(spec.TemplateId);
            if (template == null)
            {
                continue;
            }
            string[] materials = template.RequiredMaterials is { Length: > 0 }
                ? template.RequiredMaterials
                : template.MaterialPalette;
            if (materials == null || materials.Length == 0)
            {
                continue;
            }
            // Deduplication is per subcomponent, so a material listed twice in one template counts
            // once, while two subcomponents sharing a material count twice. For example, three
            // subcomponents that all use the same plank give SegmentCount 3.
            seenInSegment.Clear();
            foreach (string materialCode in materials)
            {
                if (string.IsNullOrEmpty(materialCode))
                {
                    continue;
                }
                string normalized = MaterialNormalization.Normalize(materialCode);
                if (!seenInSegment.Add(normalized))
                {
                    continue;
                }
                if (indexByCode.TryGetValue(normalized, out int index))
                {
                    MaterialNeed existing = needs[index];
                    // MaterialNeed is a readonly struct, so the list slot is replaced with a new
                    // value carrying the incremented count; the first raw code seen stays the one
                    // that is resolved and shown.
                    needs[index] = new MaterialNeed(existing.NormalizedCode, existing.RawCode, existing.SegmentCount + 1);
                }
                else
                {
                    indexByCode[normalized] = needs.Count;
                    needs.Add(new MaterialNeed(normalized, materialCode, 1));
                }
            }
        }
        return needs;
    }
}
