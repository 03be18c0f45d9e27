/*
 * Calibrates the sky clock: the sun-height bounds for night and full day, the sun-disc size used
 * to time sunrise and sunset, and how many moon phases around a required phase still count.
 */
namespace RenteVo.Config
{
    public class SkyClockConfig
    {
        /// <summary>
        /// Below -0.05 is night and from 0.12 up is full day; the band between is twilight.
        /// </summary>
        [ConfigMeta(Description = "Sun height (y) below which the sky is classed as Night. A calibration constant tuned by eye; leave as-is.", Advanced = true, Category = "Developer/Calibration", DevOnly = true)]
        public float NightSunY { get; set; } = -0.05f;

        [ConfigMeta(Description = "Sun height (y) marking full Day; between it and night is twilight. A calibration constant; leave as-is.", Advanced = true, Category = "Developer/Calibration", DevOnly = true)]
        public float DaySunY { get; set; } = 0.12f;

        [ConfigMeta(Description = "Sun-disc size (y) used to time the sunrise/sunset moments. A calibration constant tuned by eye; leave as-is.", Advanced = true, Category = "Developer/Calibration", DevOnly = true)]
        public float SunDiscRadiusY { get; set; } = 0.05f;

        /// <summary>
        /// Counts phases on each side of the required one. The default 1 accepts the required phase
        /// plus its two neighbours, 3 of 8.
        /// </summary>
        [ConfigMeta(Description = "Moon phases on either side of a required phase that still count. 0 = exact; 1 = 3 nights in 8; 2 = 5 in 8.")]
        public int MoonPhaseHalo { get; set; } = 1;
    }
}
