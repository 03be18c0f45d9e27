/*
 * Holds the switches and thresholds for natural sky-answer triggers: the scheduler tick, cascade
 * size, the weather-clearing parting and weighted picking. Descriptions are carried in ConfigMeta
 * attributes, and the scheduler tick is marked developer-only.
 */
namespace RenteVo.Config
{
    public class AstralTriggersConfig
    {
        [ConfigMeta(Description = "Master switch for the natural sky-answer triggers. Off leaves only the witness loop and dev reveals.")]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Given in milliseconds, so the default 20000 is a check every 20 seconds.
        /// </summary>
        [ConfigMeta(Description = "How often (ms) the sky checks whether a banked answer can be delivered. A background timing knob; leave as-is.", Advanced = true, Category = "Developer/Tick Rates", DevOnly = true)]
        public int SchedulerTickMs { get; set; } = 20000;

        [ConfigMeta(Description = "Most constellations a major answer reveals at once in its cascade. Higher = bigger sky events.")]
        public int MajorCascadeMax { get; set; } = 3;

        [ConfigMeta(Description = "When on, the sky may clear bad weather so a privileged answer is not lost to clouds.")]
        public bool PartingEnabled { get; set; } = true;

        [ConfigMeta(Description = "When on, holding any Attuned constellation earns the weather-clearing 'parting' even for minor answers.")]
        public bool PartingAttunedPrivilege { get; set; } = true;

        /// <summary>
        /// A fraction of the night: the default 0.5 waits until halfway through.
        /// </summary>
        [ConfigMeta(Description = "How far into the night before the sky will force-clear weather. Higher = waits longer for a natural break.")]
        public double PartingNightFractionMin { get; set; } = 0.5;

        /// <summary>
        /// A cloud density at or above 0.35 counts as blocked by default.
        /// </summary>
        [ConfigMeta(Description = "Cloud thickness at or above which the sky counts as blocked and may clear it. Lower = acts on lighter cloud.")]
        public double PartingCloudDensityMin { get; set; } = 0.35;

        [ConfigMeta(Description = "How long (seconds) the weather-clearing 'parting' takes to unfold.")]
        public int PartingDissolveSeconds { get; set; } = 12;

        /// <summary>
        /// Turning this off selects the fixed best-pick described.
        /// </summary>
        [ConfigMeta(Description = "When on, sky reveals pick weighted-randomly among eligible constellations; off = the older fixed best-pick.")]
        public bool WeightedPickEnabled { get; set; } = true;
    }
}
