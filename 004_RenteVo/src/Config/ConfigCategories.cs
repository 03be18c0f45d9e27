namespace RenteVo.Config
{
    /// <summary>
    /// Shared, case-sensitive category (NamedGroup) vocabulary. Two tiers: a zero-slash
    /// parent (e.g. "Totems") shown as a top-level group, and at most one '/' joined-by-convention
    /// child that nests under it. No second slash is ever allowed.
    ///
    /// DUAL-SOURCE INVARIANT: a field gets its category from a [ConfigMeta] Category on the
    /// property, OR, when absent, from this class's DefaultFor match. Each property MUST reach
    /// exactly one constant, and these strings MUST stay byte-identical to the Category= values
    /// the metas already use, because the category list is the single authority for grouping.
    /// Full groups are compared and displayed verbatim; there is no collapse-to-first-segment.
    /// </summary>
    public static class ConfigCategories
    {
        // ---- Flat player-facing categories ----
        public const string GreenFlash = "Visual Effects/Green Flash";
        public const string LeyLines = "Ley Lines";
        public const string Totems = "Totems";
        public const string Drops = "Drops";
        public const string CluesDecoding = "Clues & Decoding";
        public const string ClueSources = "Clue Sources";
        public const string Stability = "Temporal Stability";
        public const string Idols = "Idols & Carving";
        public const string Rituals = "Rituals & Altar";
        public const string Respawn = "Respawn";
        public const string Shipwright = "Shipwright";
        public const string Shipyard = "Shipyard Readiness";
        public const string WardZones = "Ward Zones";
        public const string Advanced = "Advanced & Compatibility";
        public const string Accessibility = "Accessibility";

        // ---- Visual-effects family ----
        public const string VisualEffects = "Visual Effects";
        public const string VfxArcLightning = "Visual Effects/Arc Lightning";
        public const string VfxAurora = "Visual Effects/Aurora";
        public const string VfxFog = "Visual Effects/Ground Fog";
        public const string VfxRange = "Visual Effects/Effect Range";
        public const string VfxGuides = "Visual Effects/Guides & Overlays";
        public const string VfxVignettes = "Visual Effects/Vignettes";

        // ---- Nested sub-groups (ONE slash only: Parent/Child) ----
        public const string Anchors = "Astral Anchors";
        public const string AnchorWaygates = "Astral Anchors/Waygates & Echoes";
        public const string AnchorBurden = "Astral Anchors/Burden & Scars";
        public const string AnchorRites = "Astral Anchors/Signatures & Steeping";
        public const string TotemsAuras = "Totems/Auras & Buffs";
        public const string TotemsChargeDrain = "Totems/Charge & Drain";
        public const string TotemsResonance = "Totems/Resonance";
        public const string TotemsConsecration = "Totems/Consecration";
        public const string TotemsMastery = "Totems/Mastery";

        // ---- Developer group and its children, folded under Parent/Child ----
        public const string Developer = "Developer";
        public const string DevDiagnostics = "Developer/Diagnostics & Logging";
        public const string DevScaffolding = "Developer/Scaffolding & Bypasses";
        public const string DevTickRates = "Developer/Tick Rates";
        public const string DevCalibration = "Developer/Calibration";
        public const string DevWiring = "Developer/Clue Wiring";
        public const string DevDeprecated = "Developer/Deprecated";

        public const char PathSeparator = '/';

        private const System.StringComparison O = System.StringComparison.Ordinal;

        /// <summary>Parent segment of a name: substring before the first '/', else the whole.</summary>
        public static string ParentOf(string group)
        {
            // Only the first '/' splits the name, so with the one-slash rule the child never
            // contains a separator.
            int s = group.IndexOf(PathSeparator);
            return s >= 0 ? group.Substring(0, s) : group;
        }

        /// <summary>Child segment after the first '/', or null for a parent-only name.</summary>
        public static string ChildOf(string group)
        {
            int s = group.IndexOf(PathSeparator);
            return s >= 0 ? group.Substring(s + 1) : null;
        }

        /// <summary>Child segment if present, else the whole name. Used as the in-card visible title.</summary>
        public static string LeafOf(string group) => ChildOf(group) ?? group;

        /// <summary>
        /// Sort key that floats the whole Developer subtree down the category list. It forces
        /// a U+FFFF prefix onto the full Developer group and every "Developer/" name, so
        /// Developer/* always sorts after the player-facing groups. \uFFFF is the last code
        /// point, so it guarantees no player-facing name can ever sort after a Developer one.
        /// The prefix participates in sorting only; it is never displayed.
        /// </summary>
        public static string SortKey(string group)
            => (group == Developer || group.StartsWith(Developer + "/", System.StringComparison.Ordinal))
                ? "\uFFFF" + group
                : group;

        /// <summary>
        /// Name-pattern rule for a property that carries NO [ConfigMeta] Category. Checked in
        /// order: the arc lightning / fog / aurora / effect range families, Green Flash, LeyLine*,
        /// Shipyard, the Shipwright group, ZoneReminder, the Totem subgroups, then a Totem*
        /// catch-all with the Hint tier, dev bypass and timing keys; then Drops; then Clues
        /// and decoding; then clue sources, stability, idols, respawn, rituals and the
        /// advanced keys. Returns null when nothing matches.
        /// </summary>
        public static string? DefaultFor(string name)
        {
            // Rule order matters: these specific Leyline* prefixes must be tested before the
            // broader LeyLine* and Log* rules below. "LeylineArcX" matches here, while
            // "LeyLineRadius" falls through to Ley Lines.
            if (name.StartsWith("LeylineArc", O) || name == "EnableLeylineArcLightning") return VfxArcLightning;
            if (name.StartsWith("LeylineFog", O) || name == "EnableLeylineFog") return VfxFog;
            if (name.StartsWith("LeylineAurora", O) || name == "EnableLeylineAurora") return VfxAurora;
            if (name.StartsWith("LeylineVfx", O)) return VfxRange;
            if (name.StartsWith("GreenFlash", O) || name == "EnableGreenFlash") return GreenFlash;
            // The match is ordinal and case-sensitive, so "LeyLine" here does not catch the
            // "Leyline" names handled above.
            if (name.StartsWith("LeyLine", O)
                || name == "RitualSearchRadius"
                || name == "EnableMoonPhaseRequirements") return LeyLines;

            if (name.StartsWith("Shipyard", O)) return Shipyard;
            if (name.StartsWith("Wheel", O)
                || name.StartsWith("Sails", O)
                || name.StartsWith("Oars", O)
                || name.StartsWith("Drink", O)) return Shipwright;
            if (name.StartsWith("ZoneReminder", O)) return WardZones;

            // The Totem subgroups come before the Totem* catch-all; otherwise "TotemMasteryXp"
            // would land in plain Totems.
            if (name.StartsWith("Resonance", O)) return TotemsResonance;
            if (name.StartsWith("Consecration", O)
                || name == "AltarFloorBreakable") return TotemsConsecration;
            if (name.StartsWith("TotemMastery", O)) return TotemsMastery;
            if (name.StartsWith("TotemDrain", O)
                || name.StartsWith("ChargeDrain", O)
                || name == "TotemMaxCharge") return TotemsChargeDrain;
            // TotemAura* names and the listed aura-buff prefixes are grouped together under
            // Totems/Auras & Buffs.
            if (name.StartsWith("TotemAura", O)
                || name == "TotemGracePeriodSeconds"
                || name.StartsWith("Barkskin", O)
                || name.StartsWith("Ironfang", O)
                || name.StartsWith("Stoneshear", O)
                || name.StartsWith("Timbersaw", O)
                || name.StartsWith("Fletchwind", O)) return TotemsAuras;
            if (name.StartsWith("Totem", O)
                || name.StartsWith("HintTier", O)
                || name.StartsWith("DevBypass", O)
                || name.StartsWith("DevGuarantee", O)
                || name == "VerboseEvalLogging"
                || name == "TickIntervalSeconds"
                || name == "ConditionStalenessWindowSeconds"
                || name == "KillWindowSeconds"
                || name == "SitTransitionDeadlineSeconds") return Totems;

            // The EndsWith tests mean a name such as "FooDropChance" lands in Drops unless an
            // earlier prefix rule claimed it first.
            if (name.EndsWith("DropChance", O)
                || name.EndsWith("DropClueTag", O)
                || name.StartsWith("Blueprint", O)
                || name.StartsWith("Fossil", O)
                || name.StartsWith("Translocator", O)
                || name.StartsWith("Lightning", O)
                || name.StartsWith("StormSurvival", O)
                || name.StartsWith("PlayerDeath", O)
                || name.StartsWith("FallDamage", O)
                || name.StartsWith("DepthMilestone", O)
                || name.StartsWith("RuinProximity", O)
                || name == "EligibleMobEntityCodes"
                || name == "MobDropClueTag"
                || name == "PreventDuplicateScrolls") return Drops;

            // This rule runs after Drops, so "ClueDropChance" goes to Drops rather than to Clues &
            // Decoding.
            if (name.StartsWith("Clue", O)
                || name.StartsWith("Decode", O)
                || name == "PassiveDecodeHours"
                || name == "ShowDecodeProgressInTooltip"
                || name == "HintRevealDelayHours") return CluesDecoding;

            if (name.StartsWith("DeepDwell", O)
                || name.StartsWith("DeepMining", O)
                || name.StartsWith("DrifterLoot", O)) return ClueSources;
            if (name.StartsWith("Rift", O)
                || name.StartsWith("ReadEndangered", O)
                || name.StartsWith("Stability", O)) return Stability;

            if (name.StartsWith("Idol", O)
                || name.StartsWith("Sanctification", O)
                || name.StartsWith("MultiblockFootprint", O)
                || name == "KnowledgeGateRequiredClues"
                || name == "EnforceIdolKnowledgeGate"
                || name == "EnableIdolChiselGuide"
                || name == "LogIdolChiselGuideDiagnostics"
                || name == "IdolChiselGuideMaxRenderDistance"
                || name == "RegisterPlaceholderIdolTemplates") return Idols;

            if (name.StartsWith("BedRespawn", O) || name == "LazarusEnabled") return Respawn;

            // Ritual* is tested after the Idols and Respawn rules. Only a name that none of the
            // earlier rules claimed reaches here.
            if (name.StartsWith("Ritual", O)
                || name.StartsWith("Altar", O)
                || name == "StrictComponentValidation"
                || name == "FailureCooldownSeconds"
                || name == "EnableFailurePenalty") return Rituals;

            // Log* is the last prefix rule, so names such as "LogIdolChiselGuideDiagnostics" are
            // already caught by Idols above.
            if (name.StartsWith("Log", O)
                || name.StartsWith("MemorySnapshot", O)
                || name == "DevMode"
                || name == "RestrictConfigMenuToAdmins"
                || name == "ForceTextureReloadOnJoin"
                || name == "WaypointIconReloadHealEnabled"
                || name == "VerboseLogging"
                || name == "LifecycleTraceAlwaysOn"
                || name == "ShipMechRendererWrapExtraSafeTypes"
                || name == "TimeScaleOverride"
                || name == "AlertOnStageChange"
                || name == "RecoveryDirectionalGuardEnabled"
                || name == "ChiselSuiteCompatEnabled"
                || name == "PhantomChiseledBlockSweepEnabled"
                || name == "ForeignUnpatchSelfCheckEnabled"
                || name == "IdolLegendKeyContentionNoticeEnabled"
                || name == "BypassUnimplementedSnapshotGates") return Advanced;

            // A null result leaves the property without a group.
            return null;
        }
    }
}
