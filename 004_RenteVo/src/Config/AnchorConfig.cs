/*
 * Holds the tunable settings for astral anchors: signatures, network reach, Burden penalties, echo
 * quotas, steeping, vigils and ley-line drain. Each property carries a ConfigMeta attribute with a
 * label, description, category and, for some, a numeric Min, Max and Step or a list of allowed
 * values. Property initializers supply the defaults. The class holds data only; the code that
 * reads it is elsewhere.
 */
namespace RenteVo.Config
{
    public class AnchorConfig
    {
        /// <summary>
        /// No initializer, so this defaults to false and dials stay readable after a transit.
        /// </summary>
        [ConfigMeta(Label = "Scramble rings after transit", Description = "Randomize an anchor's dial after each transit instead of leaving it readable.", Category = "Astral Anchors/Signatures & Steeping")]
        public bool RingsScrambleAfterTransit { get; set; }

        /// <summary>
        /// Defaults to 4. This class applies no range to it.
        /// </summary>
        [ConfigMeta(Label = "Signature length", Description = "Glyphs per anchor signature (design-locked at 4).", Category = "Astral Anchors/Signatures & Steeping")]
        public int SignatureLength { get; set; } = 4;

        /// <summary>
        /// Has no ConfigMeta attribute. The default list holds 19 glyph names.
        /// </summary>
        public string[] AnchorGlyphAlphabet { get; set; } = new string[]
        {
            "antler", "anvil", "arrow", "bell", "crescent", "crown", "eye", "fang", "gate", "gear",
            "hammer", "hourglass", "ladder", "pentagram", "serpent", "ship", "spiral", "vessel", "waystar"
        };

        /// <summary>
        /// The setting is a threshold on a constellation's peak altitude. The range is 0 to 45
        /// degrees in steps of 1, with a default of 15.
        /// </summary>
        [ConfigMeta(Label = "Signature min peak altitude (deg)", Description = "A constellation must climb at least this high to be usable in a signature.", Min = 0, Max = 45, Step = 1, Category = "Astral Anchors/Signatures & Steeping")]
        public float SignatureMinMaxAltitudeDeg { get; set; } = 15f;

        /// <summary>
        /// Ranges 0 to 4, matching the default signature length, and defaults to 2 of the 4 slots.
        /// </summary>
        [ConfigMeta(Description = "How many signature slots draw from the owner's existing glyph pool.", Min = 0, Max = 4, Step = 1, Category = "Astral Anchors/Signatures & Steeping")]
        public int DialectSlots { get; set; } = 2;

        /// <summary>
        /// The three tier radii default to 1024, 4096 and 16384 blocks. Their allowed ranges
        /// overlap, so the settings can be given out of order.
        /// </summary>
        [ConfigMeta(Label = "Network radius: Novice (blocks)", Description = "Waygate network reach when the weakest live anchor is Novice.", Min = 256, Max = 8192, Step = 256, Category = "Astral Anchors/Waygates & Echoes")]
        public int TierNetworkRadiusNovice { get; set; } = 1024;

        [ConfigMeta(Label = "Network radius: Practiced (blocks)", Description = "Waygate network reach when the weakest live anchor is Practiced.", Min = 1024, Max = 16384, Step = 512, Category = "Astral Anchors/Waygates & Echoes")]
        public int TierNetworkRadiusPracticed { get; set; } = 4096;

        [ConfigMeta(Label = "Network radius: Skilled (blocks)", Description = "Waygate reach at Skilled (Master is unlimited by design).", Min = 4096, Max = 65536, Step = 2048, Category = "Astral Anchors/Waygates & Echoes")]
        public int TierNetworkRadiusSkilled { get; set; } = 16384;

        [ConfigMeta(Label = "Enable grimoire quick-set", Description = "Master switch for the grimoire quick-set signature flow.", Category = "Astral Anchors/Signatures & Steeping")]
        public bool QuickSetEnabled { get; set; } = true;

        /// <summary>
        /// Per the description, a flat amount per Burden stack. At the default 1.5, four stacks
        /// would describe 6 points of max health.
        /// </summary>
        [ConfigMeta(Label = "Burden: max-health loss per stack", Description = "Max-health points removed per active Burden stack.", Min = 0, Max = 10, Step = 0.5, Category = "Astral Anchors/Burden & Scars")]
        public float ScarMaxHealthPer { get; set; } = 1.5f;

        /// <summary>
        /// A fraction: per the description, 0.06 stands for 6 stability points.
        /// </summary>
        [ConfigMeta(Label = "Burden: stability-cap loss per stack", Description = "Temporal-stability ceiling reduction per stack (0.06 = 6 points).", Min = 0, Max = 0.5, Step = 0.01, Category = "Astral Anchors/Burden & Scars")]
        public float ScarStabilityCapPer { get; set; } = 0.06f;

        /// <summary>
        /// Limited to the two listed strings. Per the descriptions, ScarHungerRatePer applies in
        /// hungerrate mode and ScarSatietyPer in maxsaturation mode.
        /// </summary>
        [ConfigMeta(Label = "Burden: satiety axis", Description = "Which hunger stat the Burden taxes.", AllowedValues = new string[] { "hungerrate", "maxsaturation" }, Category = "Astral Anchors/Burden & Scars")]
        public string SatietyAxisMode { get; set; } = "hungerrate";

        [ConfigMeta(Label = "Burden: hunger-rate increase per stack", Description = "Extra hunger rate per stack (hungerrate mode).", Min = 0, Max = 1, Step = 0.05, Category = "Astral Anchors/Burden & Scars")]
        public float ScarHungerRatePer { get; set; } = 0.1f;

        /// <summary>
        /// Unlike its neighbours, this has no Min or Max metadata.
        /// </summary>
        [ConfigMeta(Label = "Burden: max-saturation loss per stack", Description = "Max-saturation removed per stack (maxsaturation mode only).", Category = "Astral Anchors/Burden & Scars")]
        public float ScarSatietyPer { get; set; } = 100f;

        [ConfigMeta(Label = "Burden: temperature tolerance narrowing per stack", Description = "Degrees of cold+heat tolerance lost per stack.", Min = 0, Max = 10, Step = 0.5, Category = "Astral Anchors/Burden & Scars")]
        public float ScarTempNarrowPer { get; set; } = 1.5f;

        /// <summary>
        /// Also lacks range metadata. It is measured in in-game days.
        /// </summary>
        [ConfigMeta(Label = "Burden: rite suppression (days)", Description = "In-game days one completed Burden Rite suppresses the Burden.", Category = "Astral Anchors/Burden & Scars")]
        public float ScarSuppressionDays { get; set; } = 10f;

        /// <summary>
        /// Per the descriptions, quota is base plus per-anchor for each anchor beyond the first, up
        /// to the cap. With the defaults, 3 anchors give 4 + 2×2 = 8 and 4 anchors give 10,
        /// reaching the cap.
        /// </summary>
        [ConfigMeta(Label = "Echo quota: base", Description = "Base echo quota at a single anchor.", Min = 0, Max = 20, Step = 1, Category = "Astral Anchors/Waygates & Echoes")]
        public int EchoBase { get; set; } = 4;

        [ConfigMeta(Label = "Echo quota: per extra anchor", Description = "Added echo quota per anchor beyond the first.", Min = 0, Max = 10, Step = 1, Category = "Astral Anchors/Waygates & Echoes")]
        public int EchoPerAnchor { get; set; } = 2;

        [ConfigMeta(Label = "Echo quota: cap", Description = "Hard ceiling on echo quota.", Min = 1, Max = 30, Step = 1, Category = "Astral Anchors/Waygates & Echoes")]
        public int EchoQuotaCap { get; set; } = 10;

        /// <summary>
        /// The two steep settings are doubles: a base in minutes and a growth exponent ranging from
        /// 1 to 3.
        /// </summary>
        [ConfigMeta(Label = "Steep time: base (minutes)", Description = "Minutes of held-under steeping for one echo at a single anchor.", Category = "Astral Anchors/Signatures & Steeping")]
        public double SteepBaseMinutes { get; set; } = 2d;

        [ConfigMeta(Label = "Steep time: burden exponent", Description = "Per-extra-anchor steep-time growth exponent.", Min = 1, Max = 3, Step = 0.05, Category = "Astral Anchors/Signatures & Steeping")]
        public double SteepBurdenExponent { get; set; } = 1.35;

        [ConfigMeta(Label = "Echo shelf life (days)", Description = "In-game days a banked echo survives before expiring.", Category = "Astral Anchors/Waygates & Echoes")]
        public double EchoShelfLifeDays { get; set; } = 10d;

        [ConfigMeta(Label = "Death burns a banked echo", Description = "Dying consumes one banked echo and wipes the in-progress steep.", Category = "Astral Anchors/Waygates & Echoes")]
        public bool DeathBurnsBankedEcho { get; set; } = true;

        /// <summary>
        /// The base defaults to 45 seconds and the cap to 180 seconds, so by the descriptions a
        /// hold never exceeds 180 seconds.
        /// </summary>
        [ConfigMeta(Label = "Vigil hold: base (seconds)", Description = "Forced-hold duration at a single anchor.", Min = 0, Max = 120, Step = 5, Category = "Astral Anchors/Signatures & Steeping")]
        public float VigilHoldSecondsBase { get; set; } = 45f;

        [ConfigMeta(Label = "Vigil hold: cap (seconds)", Description = "Maximum forced-hold duration regardless of anchor count.", Min = 0, Max = 600, Step = 15, Category = "Astral Anchors/Signatures & Steeping")]
        public float VigilHoldCapSeconds { get; set; } = 180f;

        /// <summary>
        /// A probability from 0 to 1. The default 0.15 is a 15% chance per arrival.
        /// </summary>
        [ConfigMeta(Label = "Arrival drain chance", Description = "Chance an arrival drains the destination ley-line hotspot.", Min = 0, Max = 1, Step = 0.05, Category = "Astral Anchors/Waygates & Echoes")]
        public double DrainChanceArrival { get; set; } = 0.15;

        [ConfigMeta(Label = "Ley-line recharge (days)", Description = "In-game days a drained hotspot stays dormant before recharging.", Category = "Astral Anchors/Waygates & Echoes")]
        public double LeylineRechargeDays { get; set; } = 7d;

        /// <summary>
        /// Radius in blocks from 1 to 32, with a default of 10.
        /// </summary>
        [ConfigMeta(Label = "Burden altar radius (blocks)", Description = "Formation radius scanned for altar adornment coverage.", Min = 1, Max = 32, Step = 1, Category = "Astral Anchors/Signatures & Steeping")]
        public int AltarRadius { get; set; } = 10;

        /// <summary>
        /// Defaults to true, so creative-mode players skip Burden and energy gates unless this is
        /// turned off.
        /// </summary>
        [ConfigMeta(Label = "Creative-mode bypass", Description = "Creative-mode players bypass Burden and energy gates.", Category = "Astral Anchors/Burden & Scars")]
        public bool AnchorCreativeBypass { get; set; } = true;
    }
}
