/*
 * Fills the mod's shared registries and runtime state from JSON assets, world capture files and
 * save data, and patches one vanilla block. The three asset loaders share one pattern: list the
 * files under a config folder of the mod's domain, parse each .json into a definition and register
 * it, and count successes and failures so that one bad file never stops the rest. Idol templates
 * come from two sources, capture files in the world's ModConfig folder and templates built in
 * code. The ward, battle and shipyard builders look up their id first, so a capture only takes
 * precedence if it was registered before them. OnSaveGameLoaded restores each saved bag on its
 * own, falls back to empty state when a bag is missing or unreadable, then loads and starts the
 * managers, marks the load complete and may schedule the Lazarus run.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenteVo.Config;
using RenteVo.Idol;
using RenteVo.Systems;
using RenteVo.Totem;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo
{
    public partial class RenteVoModSystem : ModSystem
    {
        // ---- Deferred-load registry-write helpers ----

        private void AttachHullMarkerBehaviorToChiseledBlock(ICoreAPI api)
        {
            // If the vanilla chiseled block is not in the registry, the method returns without
            // logging or patching anything.
            Block chiseled = api.World.GetBlock(new AssetLocation("game:chiseledblock"));
            if (chiseled == null) return;

            // A block with no block-entity behaviors has a null array here, so it is treated as
            // empty and the new behavior becomes the only entry.
            BlockEntityBehaviorType[] existing = chiseled.BlockEntityBehaviors ?? new BlockEntityBehaviorType[0];
            // A name check makes the method idempotent: calling it twice, or after a JSON patch
            // already added the behavior, leaves the array unchanged. Null slots are skipped
            // rather than dereferenced.
            for (int i = 0; i < existing.Length; i++)
            {
                BlockEntityBehaviorType b = existing[i];
                if (b != null && b.Name == "ShipwrightHullMarker")
                {
                    Mod.Logger.Debug("[RenteVo] game:chiseledblock"
                        + " already has ShipwrightHullMarker"
                        + " behavior attached; skipping.");
                    return;
                }
            }

            // Arrays have a fixed size, so the list grows by copying into a new array one slot
            // longer and appending. For example, two existing behaviors give a replacement of
            // length 3 with the hull marker last. All earlier entries keep their order.
            BlockEntityBehaviorType[] replacement = new BlockEntityBehaviorType[existing.Length + 1];
            System.Array.Copy(existing, replacement, existing.Length);
            // The behavior is added with no properties, so whatever reads this entry gets no JSON
            // configuration from it.
            replacement[existing.Length] = new BlockEntityBehaviorType
            {
                Name = "ShipwrightHullMarker",
                properties = null
            };
            // The block's property is replaced with the new array as a whole, and the old array
            // itself is never written to.
            chiseled.BlockEntityBehaviors = replacement;
            Mod.Logger.Notification("[RenteVo] Attached ShipwrightHullMarker"
                + " behavior to game:chiseledblock"
                + " (now " + replacement.Length + " BE behaviors).");
        }

        private void LoadRitualDefinitions(ICoreAPI api)
        {
            // The last argument asks the asset manager to load each asset's content as well, which
            // is why ToText can be called on every entry below. Subfolders under config/rituals/
            // come back too, so the extension filter is what keeps non-JSON files out.
            List<IAsset> assets = api.Assets.GetMany("config/rituals/", MOD_ID, true);
            int loaded = 0;
            int errors = 0;
            foreach (IAsset asset in assets)
            {
                // The comparison ignores case, so both "a.json" and "a.JSON" are parsed. Any other
                // extension is skipped without counting as a success or a failure.
                if (!asset.Location.Path.EndsWith(".json", System.StringComparison.OrdinalIgnoreCase)) continue;
                // The full domain-qualified location is passed to the parser and used in the
                // generic error message, so a failure points to the file that caused it.
                string assetKey = asset.Location.ToString();
                try
                {
                    // Malformed JSON throws from JObject.Parse and is caught by the general
                    // handler below. Schema problems that FromJson reports come through as
                    // RitualDefinitionParseException.
                    RitualDefinition d = RitualDefinition.FromJson(JObject.Parse(asset.ToText()), assetKey);
                    Rituals.Register(d);
                    loaded++;
                }
                catch (RitualDefinitionParseException e)
                {
                    // Only the exception message is logged here, with no asset key added. The
                    // catch for the general Exception must come after this one, or it would take
                    // these exceptions as well.
                    Mod.Logger.Error("[RenteVo] " + e.Message);
                    errors++;
                }
                catch (System.Exception e)
                {
                    Mod.Logger.Error("[RenteVo] [" + assetKey + "] failed to load ritual: " + e.Message);
                    errors++;
                }
            }
            // The failure count appears only when it is nonzero. For example, 3 parsed files and 1
            // bad file log "Loaded 3 ritual definition(s), 1 failed.", while 3 and 0 log "Loaded 3
            // ritual definition(s)."
            Mod.Logger.Notification("[RenteVo] Loaded " + loaded + " ritual definition(s)" +
                (errors > 0 ? ", " + errors + " failed." : "."));
        }

        // Load multiblock manifests from assets/config/idoltemplates/multiblock/*.json.
        private void LoadMultiblockManifests(ICoreAPI api)
        {
            // This works the same way as LoadRitualDefinitions, including the recursive listing
            // and the case-insensitive .json filter, but the results go to the MultiblockManifests
            // registry.
            List<IAsset> assets = api.Assets.GetMany("config/idoltemplates/multiblock/", MOD_ID, true);
            int loaded = 0;
            int errors = 0;
            foreach (IAsset asset in assets)
            {
                if (!asset.Location.Path.EndsWith(".json", System.StringComparison.OrdinalIgnoreCase)) continue;
                string assetKey = asset.Location.ToString();
                try
                {
                    RenteVo.Idol.MultiblockManifest m =
                        RenteVo.Idol.MultiblockManifestLoader.FromJson(JObject.Parse(asset.ToText()), assetKey);
                    // Register is only reached after FromJson has returned, so a file that fails
                    // to parse never leaves a partial manifest in the registry.
                    MultiblockManifests.Register(m);
                    loaded++;
                }
                catch (RenteVo.Idol.MultiblockManifestParseException e)
                {
                    // A manifest-specific parse error is logged by its message alone. Any other
                    // exception, including malformed JSON, gets the asset key prefixed by the next
                    // handler.
                    Mod.Logger.Error("[RenteVo] " + e.Message);
                    errors++;
                }
                catch (System.Exception e)
                {
                    Mod.Logger.Error("[RenteVo] [" + assetKey + "] failed to load multiblock manifest: " + e.Message);
                    errors++;
                }
            }
            Mod.Logger.Notification("[RenteVo] Loaded " + loaded + " multiblock manifest(s)"
                + (errors > 0 ? ", " + errors + " failed." : "."));
        }

        // Load scroll-clue definitions from assets/config/clues/*.json into the
        // shared ScrollClues catalog.
        private void LoadScrollClueDefinitions(ICoreAPI api)
        {
            // Clue files are found and filtered exactly as rituals and manifests are, and each one
            // is parsed into a ScrollClueDefinition.
            List<IAsset> assets = api.Assets.GetMany("config/clues/", MOD_ID, true);
            int loaded = 0;
            int errors = 0;
            foreach (IAsset asset in assets)
            {
                if (!asset.Location.Path.EndsWith(".json", System.StringComparison.OrdinalIgnoreCase)) continue;
                string assetKey = asset.Location.ToString();
                try
                {
                    RenteVo.Systems.ScrollClueDefinition d = RenteVo.Systems.ScrollClueDefinition.FromJson(JObject.Parse(asset.ToText()), assetKey);
                    // Definitions land in the ScrollClues catalog in the order the asset manager
                    // lists them. How duplicate ids are handled is left to Register.
                    ScrollClues.Register(d);
                    loaded++;
                }
                catch (RenteVo.Systems.ScrollClueParseException e)
                {
                    Mod.Logger.Error("[RenteVo] " + e.Message);
                    errors++;
                }
                catch (System.Exception e)
                {
                    Mod.Logger.Error("[RenteVo] [" + assetKey + "] failed to load scroll clue: " + e.Message);
                    errors++;
                }
            }
            // The summary prints even when no clue files exist, and then reports "Loaded 0 scroll
            // clue definition(s)."
            Mod.Logger.Notification("[RenteVo] Loaded " + loaded + " scroll clue definition(s)" +
                (errors > 0 ? ", " + errors + " failed." : "."));
        }

        // Registers the in-code placeholder idol templates. A ward idol template with the same id
        // that is already registered (shipped asset or capture) is left in place.
        private void RegisterPlaceholderIdolTemplates(ICoreServerAPI sapi)
        {
            // Mad Scientist Ward Idol: the master tier uses the generated placeholder shape, the
            // lower tiers use progressively degraded copies of it.
            var placeholderVox = IdolShapeBuilder.GeneratePlaceholderWardIdol();
            // Each tier has its own voxel array. Master gets the generated shape, and skilled,
            // practiced and novice get GenerateDegradedWardIdol results at 0.93, 0.88 and 0.80, so
            // the factor falls as the tier falls. All four are built before the existence check,
            // even when the template is then skipped.
            var madScientist = new IdolTemplate
            {
                TemplateId = "madness-ward-idol",
                DisplayNameLangKey = "rentevo:idol-madness-ward",
                Category = "ward",
                RequiredMaterials = new string[] { "game:rockpolished-granite", "game:rockpolished-basalt" },
                RitualAssociation = "madness-consecration",
                DesignComplexity = 2,
                TierEffects = new Dictionary<string, TierEffectEntry>
                {
                    ["novice"]    = new TierEffectEntry { EffectRadius = 5f },
                    ["practiced"] = new TierEffectEntry { EffectRadius = 10f },
                    ["skilled"]   = new TierEffectEntry { EffectRadius = 15f },
                    ["master"]    = new TierEffectEntry { EffectRadius = 20f },
                },
                RuinThreshold = 0.50f,
                LightHsv = new byte[] { 45, 5, 28 },
                MasteryUnlockCounts = new Dictionary<string, int>
                {
                    ["practiced"] = 3,
                    ["skilled"] = 3,
                    ["master"] = 3,
                    ["devoted"] = 8,
                    ["elder"] = 18,
                },
                FormationSpec = new BoxCornerFormationSpec
                {
                    EdgeByTier = new Dictionary<string, int>
                    {
                        ["novice"]    = 5,
                        ["practiced"] = 10,
                        ["skilled"]   = 15,
                        ["master"]    = 20,
                    }
                },
                TierCanonicalVoxels = new Dictionary<string, uint[]>
                {
                    ["master"]    = placeholderVox,
                    ["skilled"]   = IdolShapeBuilder.GenerateDegradedWardIdol(0.93f),
                    ["practiced"] = IdolShapeBuilder.GenerateDegradedWardIdol(0.88f),
                    ["novice"]    = IdolShapeBuilder.GenerateDegradedWardIdol(0.80f),
                },
            };
            // A real template (shipped asset or capture) takes precedence over the placeholder.
            if (IdolTemplates.Get(madScientist.TemplateId) != null)
            {
                // Nothing in the existing template is changed. The in-code definition above is
                // simply dropped.
                Mod.Logger.Notification("[RenteVo] Skipped placeholder '" + madScientist.TemplateId +
                    "' -- a real template (shipped asset or capture) is already registered.");
            }
            else
            {
                // The log line reads the master tier's voxel count through
                // GetCanonicalVoxelsForTier, plus the sizes of the tier-effect and mastery
                // dictionaries. With the values above it reports 4 tier effects and 5 mastery
                // tiers configured.
                IdolTemplates.Register(madScientist);
                Mod.Logger.Notification("[RenteVo] Registered placeholder idol template: " + madScientist.TemplateId +
                    " (" + madScientist.GetCanonicalVoxelsForTier("master").Length + " cuboids, " +
                    madScientist.TierEffects.Count + " tier effects, " +
                    "ruin=" + madScientist.RuinThreshold.ToString("F2") + ", " +
                    "mastery tiers configured: " + madScientist.MasteryUnlockCounts.Count + ")");
            }

            // Central altar component template.
            var altarComponent = new IdolTemplate
            {
                TemplateId = "altar-dias-central",
                DisplayNameLangKey = "rentevo:altar-dias-central",
                Category = "component",
                RequiredMaterials = new string[] { "game:rockpolished-whitemarble" },
                RitualAssociation = "",
                DesignComplexity = 1,
                RuinThreshold = 0.50f,
            };
            // Both altar component templates are registered without a prior lookup, unlike the
            // ward, battle and shipyard templates. They carry no tier effects, formation spec or
            // voxels, and have an empty ritual association.
            IdolTemplates.Register(altarComponent);
            Mod.Logger.Notification("[RenteVo] Registered component placeholder template: " +
                altarComponent.TemplateId + " (category=" + altarComponent.Category + ")");

            // Altar vertex component template.
            var altarVertex = new IdolTemplate
            {
                TemplateId = "altar-dias-vertex",
                DisplayNameLangKey = "rentevo:altar-dias-vertex",
                Category = "component",
                RequiredMaterials = new string[] { "game:rockpolished-andesite" },
                RitualAssociation = "",
                DesignComplexity = 1,
                RuinThreshold = 0.50f,
            };
            // This mirrors the central altar component. The only differences are the id, the
            // language key and the single required material.
            IdolTemplates.Register(altarVertex);
            Mod.Logger.Notification("[RenteVo] Registered component placeholder template: " +
                altarVertex.TemplateId + " (category=" + altarVertex.Category + ")");

            // Five battle totem placeholder templates, one per totem type.
            RegisterBattleTotemPlaceholders(sapi);

            // Shipyard sanctification corner placeholder template.
            RegisterShipyardCornerPlaceholder(sapi);
        }

        // Registers five placeholder battle-totem templates under the IDs "battle-totem-<type>"
        // for type in {ironfang, barkskin, fletchwind, timbersaw, stoneshear}. Each template is
        // category="battle" with a singleIdol formation and a single placeholder voxel. A type
        // whose template is already registered is skipped.
        private void RegisterBattleTotemPlaceholders(ICoreServerAPI sapi)
        {
            // The config is read once, so every totem type is built from the same TotemAuraRadius
            // value.
            RenteVo.Config.RitualConfig cfg = Config;
            string[] types = new string[]
            {
                "ironfang",
                "barkskin",
                "fletchwind",
                "timbersaw",
                "stoneshear",
            };

            // Single placeholder voxel shared by all tiers.
            const uint CANONICAL_VOXEL = 16773120u;
            // One array instance is shared by all four tiers of every totem template this method
            // builds, so changing its contents would change every tier of all five templates.
            uint[] canonical = new uint[] { CANONICAL_VOXEL };

            int registered = 0;
            for (int i = 0; i < types.Length; i++)
            {
                string type = types[i];
                string templateId = "battle-totem-" + type;
                // The check runs per type, so an existing template for one type only skips that
                // type and the rest are still registered. The count logged at the end covers only
                // the templates added here.
                if (IdolTemplates.Get(templateId) != null) continue; // captured/asset template wins

                // Tier radii are offsets from the configured aura radius. With TotemAuraRadius at
                // 8, novice is 8, practiced 13, skilled 18 and master 23.
                IdolTemplate t = new IdolTemplate
                {
                    TemplateId = templateId,
                    DisplayNameLangKey = "rentevo:totem-" + type,
                    Category = "battle",
                    TotemTypeId = type,
                    RitualAssociation = "battle-totem-consecration",
                    DesignComplexity = 1,
                    RequiredMaterials = new string[] { "game:rockpolished-granite" },
                    MaterialPalette = new string[] { "game:rockpolished-granite" },
                    RuinThreshold = 0.50f,
                    FormationSpec = new SingleIdolFormationSpec(),
                    // Per-type default presence color.
                    LightHsv = RenteVo.Totem.TotemVisualConfig.GetDefaultLightHsv(type),
                    // Multi-tier effect radii.
                    TierEffects = new Dictionary<string, TierEffectEntry>
                    {
                        ["novice"]    = new TierEffectEntry { EffectRadius = cfg.TotemAuraRadius },
                        ["practiced"] = new TierEffectEntry { EffectRadius = cfg.TotemAuraRadius + 5f },
                        ["skilled"]   = new TierEffectEntry { EffectRadius = cfg.TotemAuraRadius + 10f },
                        ["master"]    = new TierEffectEntry { EffectRadius = cfg.TotemAuraRadius + 15f },
                    },
                    MasteryUnlockCounts = new Dictionary<string, int>
                    {
                        ["practiced"] = 3,
                        ["skilled"]   = 3,
                        ["master"]    = 3,
                    },
                    TierCanonicalVoxels =
                    {
                        ["novice"]    = canonical,
                        ["practiced"] = canonical,
                        ["skilled"]   = canonical,
                        ["master"]    = canonical,
                    },
                };
                // The nested TierCanonicalVoxels initializer has no "new", so C# adds the four
                // entries to the dictionary the property already holds rather than assigning a new
                // one.
                IdolTemplates.Register(t);
                registered++;
            }
            // The "(5 types)" suffix is fixed text, so when some types were skipped, a line such
            // as "Registered 2 ... (5 types)" means three were already present.
            Mod.Logger.Notification("[RenteVo] Registered " + registered
                + " battle totem placeholder template(s) (5 types).");
        }

        // Shipyard sanctification corner-totem placeholder.
        private void RegisterShipyardCornerPlaceholder(ICoreServerAPI sapi)
        {
            // Skip if a production template (asset-shipped or capture) already owns this ID.
            if (IdolTemplates.Get("shipyard-corner-totem") != null) return;

            // This array is separate from the battle totems' array but holds the same single
            // value, and all four tiers of this template share it.
            uint[] canonical = new uint[]
            {
                16773120u, // single placeholder voxel
            };

            // The formation is ShipyardBoxFormationSpec, built with no settings, rather than the
            // per-tier edge lengths used by the ward idol's BoxCornerFormationSpec.
            IdolTemplate t = new IdolTemplate
            {
                TemplateId = "shipyard-corner-totem",
                DisplayNameLangKey = "rentevo:idol-shipyard-corner-totem",
                Category = "ward", // same category as the madness-ward idol
                RequiredMaterials = new string[] { "game:rockpolished-granite" },
                MaterialPalette = new string[] { "game:rockpolished-granite" },
                RitualAssociation = "shipwright-sanctification",
                DesignComplexity = 2,
                RuinThreshold = 0.50f,
                FormationSpec = new ShipyardBoxFormationSpec(),
                // The tier effect is identical (zero radius) across Novice..Master.
                TierEffects = new Dictionary<string, TierEffectEntry>
                {
                    ["novice"]    = new TierEffectEntry { EffectRadius = 0f },
                    ["practiced"] = new TierEffectEntry { EffectRadius = 0f },
                    ["skilled"]   = new TierEffectEntry { EffectRadius = 0f },
                    ["master"]    = new TierEffectEntry { EffectRadius = 0f },
                },
                MasteryUnlockCounts = new Dictionary<string, int>
                {
                    ["practiced"] = 3,
                    ["skilled"]   = 3,
                    ["master"]    = 3,
                },
                TierCanonicalVoxels =
                {
                    ["novice"]    = canonical,
                    ["practiced"] = canonical,
                    ["skilled"]   = canonical,
                    ["master"]    = canonical,
                },
            };

            // Registration happens only if the guard at the top found no template with this id.
            // The log text is fixed and is not built from the template's fields.
            IdolTemplates.Register(t);
            Mod.Logger.Notification("[RenteVo] Registered placeholder ward template: "
                + "shipyard-corner-totem (category=ward, formation=shipyardBox, all 4 mastery tiers use placeholder cube voxels).");
        }

        /// <summary>
        /// Templates found here are registered without any lookup, so loading captures before the
        /// in-code templates is what lets a capture keep its id.
        /// </summary>
        private void LoadCapturedIdolTemplates(ICoreServerAPI sapi)
        {
            // The path is resolved under the game's data folder as ModConfig/<mod id>/captures.
            string captureDir = sapi.GetOrCreateDataPath(System.IO.Path.Combine(
                "ModConfig", MOD_ID, "captures"));
            // A missing folder is an expected case, so it is logged as a notification and nothing
            // is loaded.
            if (!System.IO.Directory.Exists(captureDir))
            {
                Mod.Logger.Notification("[RenteVo] No capture directory found at " + captureDir +
                    "; skipping captured-template load.");
                return;
            }

            // Only *.json files directly inside the folder are read, because GetFiles is called
            // without a recursive search option.
            string[] files = System.IO.Directory.GetFiles(captureDir, "*.json");
            int loaded = 0;
            foreach (string file in files)
            {
                try
                {
                    string json = System.IO.File.ReadAllText(file);
                    // Json.NET fills the template straight from the file. A literal "null"
                    // document gives null, which is caught by the check below.
                    var template = Newtonsoft.Json.JsonConvert.DeserializeObject<IdolTemplate>(json);
                    // A template with a blank id is rejected, because the registries look
                    // templates up by that id.
                    if (template == null || string.IsNullOrWhiteSpace(template.TemplateId))
                    {
                        Mod.Logger.Warning("[RenteVo] Capture file " + System.IO.Path.GetFileName(file) +
                            " deserialized to null or missing TemplateId; skipping.");
                        continue;
                    }
                    // Collect the tiers that carry canonical voxels; a capture without any is skipped.
                    int nonEmptyTierCount = 0;
                    System.Collections.Generic.List<string> nonEmptyTiers = new System.Collections.Generic.List<string>();
                    // A capture counts as usable if at least one tier holds a non-null, non-empty
                    // voxel array. For example, a file with master empty and novice holding 40
                    // voxels is kept, and nonEmptyTiers then lists only "novice".
                    if (template.TierCanonicalVoxels != null)
                    {
                        foreach (System.Collections.Generic.KeyValuePair<string, uint[]> kv in template.TierCanonicalVoxels)
                        {
                            if (kv.Value != null && kv.Value.Length > 0)
                            {
                                nonEmptyTierCount++;
                                nonEmptyTiers.Add(kv.Key);
                            }
                        }
                    }
                    if (nonEmptyTierCount == 0)
                    {
                        Mod.Logger.Warning("[RenteVo] Capture " + template.TemplateId +
                            " has no canonical voxels for any tier; skipping.");
                        continue;
                    }

                    // Registration comes before the logging work below, so an exception while
                    // building the log line would still count as a load failure even though the
                    // template is already registered.
                    IdolTemplates.Register(template);
                    loaded++;
                    // Highest authored tier's voxel set, used for the cuboid count in the log.
                    uint[] topVox = null;
                    // The tiers are tried from highest to lowest, and the first one for which
                    // GetCanonicalVoxelsForTier returns a non-empty array supplies the logged
                    // count. A capture with only practiced and novice authored reports the
                    // practiced count.
                    string[] tierPriority = new string[] { "master", "skilled", "practiced", "novice" };
                    for (int pi = 0; pi < tierPriority.Length; pi++)
                    {
                        uint[] v = template.GetCanonicalVoxelsForTier(tierPriority[pi]);
                        if (v != null && v.Length > 0) { topVox = v; break; }
                    }
                    Mod.Logger.Notification("[RenteVo] Loaded captured idol template: " +
                        template.TemplateId + " (" +
                        (topVox != null ? topVox.Length : 0) + " cuboids, " +
                        "tiers authored: " + string.Join(", ", nonEmptyTiers) + ")");
                }
                catch (System.Exception e)
                {
                    // A bad file, whether from unreadable JSON or an I/O error, is logged by file
                    // name and the loop moves on to the next one.
                    Mod.Logger.Error("[RenteVo] Failed to load capture file " +
                        System.IO.Path.GetFileName(file) + ": " + e.Message);
                }
            }
            // The summary is skipped when nothing loaded, so a folder with only rejected files
            // leaves just the per-file warnings.
            if (loaded > 0)
            {
                Mod.Logger.Notification("[RenteVo] Loaded " + loaded + " captured idol template(s) from " + captureDir);
            }
        }

        private void OnSaveGameLoaded()
        {
            // Without a server API nothing is restored, and neither lifecycle bookend is emitted.
            if (sapi == null) return;

            // The bookend is emitted with true as its second argument before any bag is read. It
            // is emitted again with false after saveGameLoadedCompleted is set, so the two calls
            // bracket the whole restore.
            EmitLifecycleSavegameBookend(false, true);

            // Load scroll-uniqueness, clue progression, and clue cooldown. Each bag loads
            // independently; a bag that fails to load starts fresh.
            Dictionary<string, List<string>> scrollUniqueSnap;
            string scrollUniqueReason;
            // The load is treated as successful only if TryLoad returns true and the value it
            // gives back is non-null. Otherwise the reason string is logged and the store is reset
            // to empty, so no state from an earlier world is left behind.
            if (SaveEnvelopeIO.TryLoad<Dictionary<string, List<string>>>(
                    sapi, SCROLL_UNIQUENESS_SAVEKEY, 1,
                    out scrollUniqueSnap, out scrollUniqueReason)
                && scrollUniqueSnap != null)
            {
                ScrollUniqueness.LoadSnapshot(scrollUniqueSnap);
                Mod.Logger.Notification("[RenteVo] Loaded scroll-uniqueness for " +
                    scrollUniqueSnap.Count + " player(s).");
            }
            else
            {
                Mod.Logger.Notification("[RenteVo] Scroll-uniqueness not loaded (" + scrollUniqueReason + "). Starting fresh.");
                // Passing an empty dictionary, rather than skipping the call, makes sure the store
                // replaces whatever it held before.
                ScrollUniqueness.LoadSnapshot(new Dictionary<string, List<string>>());
            }

            Dictionary<string, Dictionary<string, double[]>> clueProgressionSnap;
            string clueProgressionReason;
            // Clue progression is keyed by player, then by clue, and each entry holds an array of
            // doubles.
            if (SaveEnvelopeIO.TryLoad<Dictionary<string, Dictionary<string, double[]>>>(
                    sapi, CLUE_PROGRESSION_SAVEKEY, 1,
                    out clueProgressionSnap, out clueProgressionReason)
                && clueProgressionSnap != null)
            {
                ClueProgression.LoadSnapshot(clueProgressionSnap);
                Mod.Logger.Notification("[RenteVo] Loaded clue-progression for " +
                    clueProgressionSnap.Count + " player(s).");
            }
            else
            {
                Mod.Logger.Notification("[RenteVo] Clue-progression not loaded (" + clueProgressionReason + "). Starting fresh.");
                ClueProgression.LoadSnapshot(new Dictionary<string, Dictionary<string, double[]>>());
            }

            Dictionary<string, Dictionary<string, double>> clueCooldownSnap;
            string clueCooldownReason;
            // Cooldowns are kept per player and per clue as a single double each, restored under
            // their own save key with their own fallback.
            if (SaveEnvelopeIO.TryLoad<Dictionary<string, Dictionary<string, double>>>(
                    sapi, CLUE_COOLDOWN_SAVEKEY, 1,
                    out clueCooldownSnap, out clueCooldownReason)
                && clueCooldownSnap != null)
            {
                ClueCooldown.LoadSnapshot(clueCooldownSnap);
                Mod.Logger.Notification("[RenteVo] Loaded clue-acquisition-cooldown for " +
                    clueCooldownSnap.Count + " player(s).");
            }
            else
            {
                Mod.Logger.Notification("[RenteVo] Clue-acquisition-cooldown not loaded (" + clueCooldownReason + "). Starting fresh.");
                ClueCooldown.LoadSnapshot(new Dictionary<string, Dictionary<string, double>>());
            }

            // Ley-line per-hotspot cooldown. Entries older than the configured window are
            // pruned on load.
            Dictionary<string, double> leyLineSnap;
            string leyLineReason;
            if (SaveEnvelopeIO.TryLoad<Dictionary<string, double>>(
                    sapi, LEYLINE_COOLDOWN_SAVEKEY, 1,
                    out leyLineSnap, out leyLineReason)
                && leyLineSnap != null)
            {
                LeyLineCooldowns.LoadSnapshot(leyLineSnap);
                // Ley-line stamps are pruned in game days. If the calendar is unavailable, "now"
                // falls back to 0.0.
                double now = sapi.World?.Calendar?.TotalDays ?? 0.0;
                // Prune runs after LoadSnapshot, so the logged hotspot count is the size of the
                // saved snapshot before any pruning.
                int prunedLeyLine = LeyLineCooldowns.Prune(now, Config.LeyLineCooldownDays);
                Mod.Logger.Notification("[RenteVo] Loaded ley-line cooldown for " +
                    leyLineSnap.Count + " hotspot(s) (pruned " + prunedLeyLine + " stale).");
            }
            else
            {
                Mod.Logger.Notification("[RenteVo] Ley-line cooldown not loaded (" + leyLineReason + "). Starting fresh.");
                LeyLineCooldowns.LoadSnapshot(new Dictionary<string, double>());
            }

            // Zone reminders: per-(player,zone) stamps. Stale entries are pruned on load using the
            // larger of the world and wild reminder durations.
            Dictionary<string, double> zoneSnap;
            string zoneReason;
            if (SaveEnvelopeIO.TryLoad<Dictionary<string, double>>(
                    sapi, ZONE_REMINDER_SAVEKEY, 1,
                    out zoneSnap, out zoneReason)
                && zoneSnap != null)
            {
                ZoneReminders.LoadSnapshot(zoneSnap);
                // Zone reminders are pruned in game hours, unlike the ley-line cooldown, which
                // uses days.
                double nowHours = sapi.World?.Calendar?.TotalHours ?? 0.0;
                // The larger of the two reminder durations is used, so no entry is dropped while
                // either rule could still need it. With 24 world hours and 48 wild hours, entries
                // up to 48 hours old are kept.
                double pruneHours = Config.ZoneReminderHours > Config.ZoneReminderWildHours
                    ? Config.ZoneReminderHours
                    : Config.ZoneReminderWildHours;
                int prunedReminders = ZoneReminders.Prune(nowHours, pruneHours);
                Mod.Logger.Notification("[RenteVo] Loaded zone reminders for " +
                    zoneSnap.Count + " (player,zone) pair(s) (pruned " + prunedReminders + " stale).");
            }
            else
            {
                Mod.Logger.Notification("[RenteVo] Zone reminders not loaded (" + zoneReason + "). Starting fresh.");
                ZoneReminders.LoadSnapshot(new Dictionary<string, double>());
            }

            // Ship position index.
            Dictionary<long, RenteVo.Shipwright.Util.ShipPositionRecord> shipPositionSnap;
            string shipPositionReason;
            if (SaveEnvelopeIO.TryLoad<Dictionary<long, RenteVo.Shipwright.Util.ShipPositionRecord>>(
                    sapi, SHIP_POSITION_INDEX_SAVEKEY, 1,
                    out shipPositionSnap, out shipPositionReason)
                && shipPositionSnap != null)
            {
                // Ship positions are keyed by a long id. A failed load passes null to LoadSnapshot
                // instead of an empty dictionary.
                RenteVo.Shipwright.Util.ShipPositionIndex.LoadSnapshot(shipPositionSnap);
                Mod.Logger.Notification("[RenteVo] Loaded ship-position index for " +
                    shipPositionSnap.Count + " ship(s).");
            }
            else
            {
                Mod.Logger.Notification("[RenteVo] Ship-position index not loaded (" + shipPositionReason + "). Starting fresh.");
                RenteVo.Shipwright.Util.ShipPositionIndex.LoadSnapshot(null);
            }

            // Deferred fluid-restore queue.
            List<RenteVo.Shipwright.Util.PendingFluidRestore> fluidSnap;
            string fluidReason;
            if (SaveEnvelopeIO.TryLoad<List<RenteVo.Shipwright.Util.PendingFluidRestore>>(
                    sapi, SHIP_FLUID_RESTORE_QUEUE_SAVEKEY, 1,
                    out fluidSnap, out fluidReason)
                && fluidSnap != null)
            {
                // A successfully loaded but empty queue is restored without logging, and only
                // pending cells are reported.
                RenteVo.Shipwright.Util.ShipFluidRestoreQueue.LoadSnapshot(fluidSnap);
                if (fluidSnap.Count > 0)
                {
                    Mod.Logger.Notification("[RenteVo] Loaded deferred fluid-restore queue: " +
                        fluidSnap.Count + " cell(s) pending.");
                }
            }
            else
            {
                Mod.Logger.Notification("[RenteVo] Deferred fluid-restore queue not loaded (" + fluidReason + "). Starting empty.");
                RenteVo.Shipwright.Util.ShipFluidRestoreQueue.LoadSnapshot(null);
            }

            // The managers load only after every bag above has been restored. ProbeManager.Start
            // runs after its LoadAll, and any manager that is null is skipped.
            JourneyManager?.Load();
            ProbeManager?.LoadAll();
            ProbeManager?.Start();
            ClueSurvey?.LoadAll();

            // The flag is set only after every restore step above has finished, just before the
            // closing bookend.
            saveGameLoadedCompleted = true;
            EmitLifecycleSavegameBookend(false, false);

            // If Config is null, the null-conditional falls back to false, and neither the Lazarus
            // run nor the verbose message happens.
            if (Config?.LazarusEnabled ?? false)
            {
                // The run is deferred by 250 milliseconds through the server event loop, so it
                // starts after OnSaveGameLoaded has returned.
                sapi.Event.RegisterCallback(_ =>
                {
                    try
                    {
                        // LazarusProtocol.Run is called with the server API, two null arguments
                        // and false. Its report is logged as a warning when HardError is set, and
                        // otherwise as one formatted line.
                        var report = RenteVo.Shipwright.Util.LazarusProtocol.Run(
                            sapi,
                            null,
                            null,
                            false);
                        if (report.HardError)
                        {
                            Mod.Logger.Warning("[Lazarus auto-runner] " + report.HardErrorReason);
                        }
                        else
                        {
                            Mod.Logger.Notification("[Lazarus auto-runner] " + report.FormatOneLine());
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // Exceptions are caught inside the callback because it runs later on the
                        // server's event loop, outside this method's call stack, and they are
                        // logged with their type name.
                        Mod.Logger.Error("[Lazarus auto-runner] Unhandled exception: " + ex.GetType().Name + ": " + ex.Message);
                    }
                }, 250);
            }
            else if (Config?.VerboseLogging ?? false)
            {
                // The disabled state is reported only when verbose logging is on, and otherwise
                // the method ends silently.
                Mod.Logger.Notification("[Lazarus auto-runner] Disabled via RitualConfig.LazarusEnabled.");
            }
        }

    }
}
