/*
 * Configures the stargazing witness system. It covers how long and how accurately a player must
 * gaze, how often gaze is sampled, and the night counts and witness totals behind the Studied and
 * Attuned rungs. It also sets the darkness and near-zenith thresholds.
 */
namespace RenteVo.Config
{
    public class AstralWitnessConfig
    {
        [ConfigMeta(Description = "Master switch for the constellation witness (stargazing) system. Off means no witnesses are tracked or credited.")]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// With the defaults, a 10-second dwell must be held while looking away for no more than
        /// 1.5 seconds at a time.
        /// </summary>
        [ConfigMeta(Description = "Seconds of steady gaze at a constellation needed to register a witness. Higher = you must stare longer.")]
        public double GazeDwellSeconds { get; set; } = 10d;

        [ConfigMeta(Description = "Seconds you may look away before gaze progress resets. Higher = more forgiving of glancing around.")]
        public double GazeGraceSeconds { get; set; } = 1.5;

        [ConfigMeta(Description = "Extra aim leeway (degrees) added around a constellation when checking your gaze. Higher = easier to aim at.")]
        public double GazeMarginDeg { get; set; } = 3d;

        /// <summary>
        /// Milliseconds: the default 250 samples each player's gaze four times a second.
        /// </summary>
        [ConfigMeta(Description = "How often (ms) the server samples your gaze. Lower is smoother but costs more CPU per player; leave as-is.", Advanced = true, Category = "Developer/Tick Rates", DevOnly = true)]
        public int ProbeTickMs { get; set; } = 250;

        [ConfigMeta(Description = "How many witness credits one constellation can grant per night. Higher = the mastery ladder fills faster.")]
        public int WitnessCreditsPerNight { get; set; } = 1;

        /// <summary>
        /// Studied needs 3 distinct nights. Attuned needs 5 witnesses in total together with
        /// Studied and a special sighting.
        /// </summary>
        [ConfigMeta(Description = "Distinct nights you must witness a constellation to reach the Studied rung.")]
        public int StudiedNightsRequired { get; set; } = 3;

        [ConfigMeta(Description = "Total witnesses (with the Studied rung and a special sighting) needed to reach the Attuned rung.")]
        public int AttunedWitnessCount { get; set; } = 5;

        /// <summary>
        /// Daylight must fall below 0.45 for a witness to count.
        /// </summary>
        [ConfigMeta(Description = "Daylight level below which the sky is dark enough to witness. Higher lets brighter twilight still count.")]
        public double NightDaylightMax { get; set; } = 0.45;

        /// <summary>
        /// A fraction of the nightly peak. For a constellation peaking at 60 degrees, the default
        /// 0.92 means at least 55.2 degrees.
        /// </summary>
        [ConfigMeta(Description = "How high a constellation must climb, as a fraction of its nightly peak, to count as 'near zenith'.")]
        public double NearZenithFraction { get; set; } = 0.92;
    }
}
