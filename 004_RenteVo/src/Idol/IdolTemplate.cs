using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Vintagestory.API.Server;

namespace RenteVo.Idol
{
    /// <summary>
    /// An idol template defines the platonic reference for one creature or boss entity.
    /// Loaded from config/idoltemplates/*.json.
    /// </summary>
    public class IdolTemplate
    {
        /// <summary>The tier names, as the capture commands read them (the same as Util.IdolTiers).</summary>
        public const string TierNovice = RenteVo.Util.IdolTiers.NOVICE, TierPracticed = RenteVo.Util.IdolTiers.PRACTICED,
            TierSkilled = RenteVo.Util.IdolTiers.SKILLED, TierMaster = RenteVo.Util.IdolTiers.MASTER;

        /// <summary>Unique template identifier, e.g. "ward_niflheimr_boss".</summary>
        [JsonProperty("templateId")]
        public string TemplateId { get; set; } = "";

        /// <summary>Display name lang key, e.g. "rentevo:idol.template.ward_niflheimr_boss".</summary>
        [JsonProperty("displayNameLangKey")]
        public string DisplayNameLangKey { get; set; } = "";

        /// <summary>
        /// Canonical voxel data for each tier, keyed by tier name.
        /// </summary>
        [JsonProperty("tierCanonicalVoxels")]
        public Dictionary<string, uint[]> TierCanonicalVoxels { get; set; } = new();

        /// <summary>
        /// Block codes required for material validation.
        /// </summary>
        [JsonProperty("requiredMaterials")]
        public string[] RequiredMaterials { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Palette mapping for the material index stored in each voxel's high byte.
        /// Index 0 = first entry, etc.
        /// </summary>
        [JsonProperty("materialPalette")]
        public string[] MaterialPalette { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Idol category, e.g. "ward", "battle", "component" or "anchor".
        /// </summary>
        [JsonProperty("category")]
        public string Category { get; set; } = "ward";

        /// <summary>
        /// For battle idols: the category of battle totem this idol supports.
        /// Empty for ward idols.
        /// </summary>
        [JsonProperty("totemTypeId")]
        public string TotemTypeId { get; set; } = "";

        /// <summary>
        /// For ward idols: the ritual type whose casting requirement this idol satisfies.
        /// Empty for battle idols.
        /// </summary>
        [JsonProperty("ritualAssociation")]
        public string RitualAssociation { get; set; } = "";

        /// <summary>
        /// Design complexity: 1 = simple blocky shape, 2 = moderate, 3 = complex custom.
        /// </summary>
        [JsonProperty("designComplexity")]
        public int DesignComplexity { get; set; } = 1;

        /// <summary>
        /// Per-tier effect configuration for battle idols.
        /// Maps tier name ("novice"/"practiced"/"skilled"/"master") to effect data.
        /// </summary>
        [JsonProperty("tierEffects")]
        public Dictionary<string, TierEffectEntry> TierEffects { get; set; } = new();

        /// <summary>
        /// Whether carving this idol requires a gem carving site.
        /// </summary>
        [JsonProperty("requiresGemCarvingSite")]
        public bool RequiresGemCarvingSite { get; set; }

        /// <summary>
        /// Spatial layout contract for battle idols on a totem's runic ring. Null for ward/component idols.
        /// </summary>
        [JsonProperty("formationSpec")]
        public FormationSpec FormationSpec { get; set; }

        /// <summary>
        /// Returns the resolved formation spec for placement validation. Battle idols without an
        /// explicit authored spec default to a single idol formation.
        /// </summary>
        public FormationSpec GetEffectiveFormationSpec()
        {
            // An authored spec always wins; only battle idols without one get a single-idol
            // default, and all other categories return null.
            if (FormationSpec != null)
                return FormationSpec;
            if (Category?.ToLowerInvariant() == "battle")
                return new SingleIdolFormationSpec();
            return null;
        }

        /// <summary>
        /// Returns the effect radius for a given tier, or 0 if not configured.
        /// </summary>
        public float GetEffectRadius(string tierName)
        {
            // Lookup uses the dictionary's default case-sensitive comparer, so tier names must
            // match the JSON keys exactly.
            return TierEffects.TryGetValue(tierName, out var entry) ? entry.EffectRadius : 0f;
        }

        /// <summary>
        /// Returns true if this template represents a battle totem idol.
        /// </summary>
        public bool IsBattleTotem => string.Equals(Category, "battle", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns true if this template represents a component idol.
        /// </summary>
        public bool IsComponent => string.Equals(Category, "component", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns true if this template represents an anchor idol.
        /// </summary>
        public bool IsAnchor => string.Equals(Category, "anchor", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Number of successful hits needed to reach each mastery tier.
        /// </summary>
        [JsonProperty("masteryUnlockCounts")]
        public Dictionary<string, int> MasteryUnlockCounts { get; set; } = new();

        /// <summary>
        /// Gets hits required to unlock a given mastery tier.
        /// Returns int.MaxValue if tier not found (never reachable).
        /// </summary>
        public int GetMasteryUnlockCount(string tierName)
        {
            // An unknown tier returns int.MaxValue, which no hit count can reach.
            return MasteryUnlockCounts.TryGetValue(tierName, out var count) ? count : int.MaxValue;
        }

        /// <summary>
        /// Ruin threshold: 0.0–1.0. When shape match score drops below this value,
        /// the idol is considered ruined.
        /// Default: 0.5 (idol is ruined when more than half is missing).
        /// </summary>
        [JsonProperty("ruinThreshold")]
        public float RuinThreshold { get; set; } = 0.5f;

        /// <summary>
        /// Gets the ruin threshold for this template.
        /// </summary>
        public float GetRuinThreshold() => RuinThreshold;

        /// <summary>
        /// Optional point-source HSV at full master intensity (hue, saturation, max V).
        /// </summary>
        [JsonProperty("lightHsv")]
        public byte[] LightHsv { get; set; }

        /// <summary>
        /// Per-tier V scale in 1/20ths:
        /// novice 6, practiced 9, skilled 14, master 20.
        /// </summary>
        public byte[] GetLightHsvForTier(string tierName)
        {
            // Fewer than three HSV bytes, or no tier name, means no light.
            if (LightHsv == null || LightHsv.Length < 3 || string.IsNullOrEmpty(tierName))
                return null;
            // Tier names are lowercased first, so "Master" and "master" give the same scale.
            int scale20 = tierName.ToLowerInvariant() switch
            {
                "novice" => 6,
                "practiced" => 9,
                "skilled" => 14,
                "master" => 20,
                _ => 0
            };
            if (scale20 == 0)
                return null;
            // Adding 10 before dividing by 20 rounds to nearest: V 200 at novice gives
            // (1200+10)/20 = 60.
            int vx = Math.Clamp((LightHsv[2] * scale20 + 10) / 20, 0, 255);
            // Hue and saturation are copied unchanged; only V is scaled.
            return new[] { LightHsv[0], LightHsv[1], (byte)vx };
        }

        /// <summary>
        /// Returns the canonical voxel array for a given tier.
        /// Falls back to master tier if the requested tier isn't defined,
        /// then to empty array if no tiers are defined at all.
        /// </summary>
        public uint[] GetCanonicalVoxelsForTier(string tierName)
        {
            // A missing tier falls back to master, so lower tiers may share the master shape.
            if (TierCanonicalVoxels.TryGetValue(tierName, out var voxels))
                return voxels;
            if (TierCanonicalVoxels.TryGetValue("master", out var masterVoxels))
                return masterVoxels;
            return Array.Empty<uint>();
        }
    }

    /// <summary>
    /// Effect configuration for a single tier of a battle idol.
    /// </summary>
    public class TierEffectEntry
    {
        /// <summary>Radius of effect in blocks.</summary>
        [JsonProperty("effectRadius")]
        public float EffectRadius { get; set; }
    }

    /// <summary>
    /// Registry of all loaded idol templates.
    /// </summary>
    public class IdolTemplateRegistry
    {
        /// <summary>
        /// Template ids are matched ignoring case, so ids that differ only in case overwrite one
        /// another.
        /// </summary>
        private readonly Dictionary<string, IdolTemplate> _templates = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>All registered templates.</summary>
        public IReadOnlyDictionary<string, IdolTemplate> AllTemplates => _templates;

        /// <summary>
        /// Gets a template by ID, or null if not found.
        /// </summary>
        public IdolTemplate Get(string templateId)
        {
            return _templates.TryGetValue(templateId, out var template) ? template : null;
        }

        /// <summary>
        /// Registers a new template. Overwrites if ID already exists.
        /// </summary>
        public void Register(IdolTemplate template)
        {
            // A later file with the same id replaces an earlier one without warning.
            _templates[template.TemplateId] = template;
        }

        /// <summary>
        /// Removes all templates from the registry.
        /// </summary>
        public void Clear()
        {
            _templates.Clear();
        }

        /// <summary>
        /// Gets the number of registered templates.
        /// </summary>
        public int Count => _templates.Count;

        /// <summary>
        /// Loads all idol templates from the mod assets directory.
        /// Skips files in the multiblock/ subfolder.
        /// </summary>
        public int LoadFromAssets(ICoreServerAPI sapi, string modDomain)
        {
            int loaded = 0;
            var assets = sapi.Assets.GetMany("config/idoltemplates/", modDomain);
            foreach (var asset in assets)
            {
                // Paths containing /multiblock/ are skipped here, so files in that folder are
                // never registered as idol templates.
                if (asset.Location.Path.Contains("/multiblock/", StringComparison.OrdinalIgnoreCase))
                    continue;

                try
                {
                    var json = asset.ToText();
                    var template = JsonConvert.DeserializeObject<IdolTemplate>(json);
                    // A template without an id cannot be keyed, so it is logged and skipped.
                    if (template != null && !string.IsNullOrEmpty(template.TemplateId))
                    {
                        Register(template);
                        loaded++;
                        // This lookup falls back to an empty array, so a template with no master
                        // tier logs zero cuboids instead of failing.
                        var masterCount = template.GetCanonicalVoxelsForTier("master").Length;
                        sapi.Logger.Notification($"[RenteVo] Loaded idol template: {template.TemplateId} " +
                            $"({masterCount} master cuboids, {template.RequiredMaterials.Length} materials, " +
                            $"{template.TierEffects.Count} tier effects, ruin={template.RuinThreshold:F2})");
                    }
                    else
                    {
                        sapi.Logger.Warning($"[RenteVo] Idol template at {asset.Location} " +
                            $"deserialized to null or has empty TemplateId. Skipping.");
                    }
                }
                catch (Exception ex)
                {
                    // One bad file is logged and skipped; the rest still load, and the return
                    // value counts only the successes.
                    sapi.Logger.Warning($"[RenteVo] Failed to load idol template from {asset.Location}: {ex.Message}");
                }
            }
            return loaded;
        }

        /// <summary>
        /// Gets all templates whose ritual association matches.
        /// </summary>
        public IEnumerable<IdolTemplate> GetByRitual(string ritualAssociation)
        {
            foreach (var kv in _templates)
            {
                // Templates with an empty association match only an empty argument.
                if (string.Equals(kv.Value.RitualAssociation, ritualAssociation, StringComparison.OrdinalIgnoreCase))
                    yield return kv.Value;
            }
        }
    }
}
