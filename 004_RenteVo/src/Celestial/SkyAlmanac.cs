/*
 * Builds a four-row sun table for the current year at a position: today, the day with the lowest
 * midday sun, an equinox day between them, and the day with the highest midday sun. Each row
 * samples sun height over one day from that day's start. For the night, day and sun-disc
 * thresholds it reports whether the sun stays above, stays below or crosses, with rise and set
 * hours. Season anchors come from a scan of the whole year, cached per year and 512-block Z band.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using RenteVo.Config;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RenteVo.Celestial
{
    public static class SkyAlmanac
    {
        private readonly record struct SeasonAnchors(int DarkestDay, int EquinoxDay, int BrightestDay);

        /// <summary>
        /// Uses a default-constructed config when the mod config or its SkyClock section is null.
        /// </summary>
        private static SkyClockConfig Cfg =>
            RenteVoModSystem.Config?.SkyClock ?? FallbackCfg;

        public static List<AlmanacRow> BuildYear(IGameCalendar calendar, Vec3d pos)
        {
            float hoursPerDay = System.Math.Max(1f, calendar.HoursPerDay);
            int daysPerYear = System.Math.Max(1, calendar.DaysPerYear);
            double totalDays = calendar.TotalDays;
            // First day of the current year: totalDays 100.7 at 48 days per year gives floor(2.1)
            // * 48 = 96, so today's row uses day 100 and day-of-year 4.
            long yearStart = (long)(System.Math.Floor(totalDays / daysPerYear) * daysPerYear);
            SeasonAnchors seasons = GetSeasonAnchors(calendar, pos, yearStart, daysPerYear);

            return new List<AlmanacRow>(4)
            {
                BuildRowForDay(calendar, pos, (long)System.Math.Floor(totalDays), AlmanacAnchor.Today,
                    (int)(System.Math.Floor(totalDays) - yearStart), hoursPerDay),
                BuildRowForDay(calendar, pos, yearStart + seasons.DarkestDay, AlmanacAnchor.DarkestDay,
                    seasons.DarkestDay, hoursPerDay),
                BuildRowForDay(calendar, pos, yearStart + seasons.EquinoxDay, AlmanacAnchor.Equinox,
                    seasons.EquinoxDay, hoursPerDay),
                BuildRowForDay(calendar, pos, yearStart + seasons.BrightestDay, AlmanacAnchor.BrightestDay,
                    seasons.BrightestDay, hoursPerDay)
            };
        }

        private static AlmanacRow BuildRowForDay(IGameCalendar calendar, Vec3d pos, long dayStart,
            AlmanacAnchor anchor, int dayOfYear, float hoursPerDay)
        {
            // Hours are offset from dayStart, a whole day number, so the row's crossing hours
            // count from the start of that day, not from now.
            return BuildRow(h => calendar.GetSunPosition(pos, dayStart + h / hoursPerDay).Y,
                hoursPerDay, anchor, dayOfYear, Cfg.NightSunY, Cfg.DaySunY, Cfg.SunDiscRadiusY);
        }

        private static readonly ConcurrentDictionary<(long, int), SeasonAnchors> AnchorCache = new();
        private static readonly SkyClockConfig FallbackCfg = new SkyClockConfig();

        /// <summary>
        /// A miss samples sun height at day + 0.5 for every day of the year, the middle of each
        /// day, and stores the result.
        /// </summary>
        private static SeasonAnchors GetSeasonAnchors(IGameCalendar calendar, Vec3d pos,
            long yearStartDay, int daysPerYear)
        {
            var key = (yearStartDay, (int)System.Math.Floor(pos.Z / 512.0));
            if (AnchorCache.TryGetValue(key, out SeasonAnchors anchors))
            {
                return anchors;
            }

            // Past 64 entries the whole cache is dropped rather than single keys, which keeps it
            // bounded at the cost of full-year rescans.
            if (AnchorCache.Count > 64)
            {
                AnchorCache.Clear();
            }

            (int darkest, int equinox, int brightest) = FindSeasonAnchors(
                day => calendar.GetSunPosition(pos, yearStartDay + day + 0.5).Y, daysPerYear);
            var computed = new SeasonAnchors(darkest, equinox, brightest);
            AnchorCache[key] = computed;
            return computed;
        }

        /// <summary>
        /// Strict comparisons keep the earliest day when several days share the minimum or maximum.
        /// </summary>
        public static (int DarkestDay, int EquinoxDay, int BrightestDay) FindSeasonAnchors(
            System.Func<int, float> noonYAtDay, int daysPerYear)
        {
            int year = System.Math.Max(1, daysPerYear);
            var darkest = 0;
            var brightest = 0;
            var minNoonY = float.MaxValue;
            var maxNoonY = float.MinValue;
            for (var day = 0; day < year; day++)
            {
                float noonY = noonYAtDay(day);
                if (noonY < minNoonY)
                {
                    minNoonY = noonY;
                    darkest = day;
                }

                if (noonY > maxNoonY)
                {
                    maxNoonY = noonY;
                    brightest = day;
                }
            }

            // Forward distance from darkest to brightest, wrapped into 0..year-1; the equinox is
            // its midpoint. Example: year 48, darkest 40, brightest 16 gives ((-24 % 48) + 48) %
            // 48 = 24 and equinox (40 + 12) % 48 = 4.
            int arc = ((brightest - darkest) % year + year) % year;
            return (darkest, (darkest + arc / 2) % year, brightest);
        }

        public static AlmanacRow BuildRow(System.Func<float, float> sunYAt, float hoursPerDay,
            AlmanacAnchor anchor, int dayOfYear, float nightSunY, float daySunY, float sunDiscRadiusY)
        {
            SkyClock.DayProfile(sunYAt, hoursPerDay, out float minY, out float maxY);
            return new AlmanacRow(anchor, dayOfYear,
                CrossingsFor(sunYAt, hoursPerDay, nightSunY, minY, maxY),
                CrossingsFor(sunYAt, hoursPerDay, daySunY, minY, maxY),
                CrossingsFor(sunYAt, hoursPerDay, sunDiscRadiusY, minY, maxY),
                minY, maxY);
        }

        public static ThresholdCrossings CrossingsFor(System.Func<float, float> sunYAt, float hoursPerDay,
            float threshold, float minY, float maxY)
        {
            // A lowest point exactly on the threshold counts as above, which matches the >= test
            // HoursUntilCrossing uses for an upward crossing.
            if (minY >= threshold)
            {
                return new ThresholdCrossings(ThresholdRegime.AlwaysAbove, 0f, 0f);
            }

            if (maxY < threshold)
            {
                return new ThresholdCrossings(ThresholdRegime.AlwaysBelow, 0f, 0f);
            }

            // Rise and set are searched only in the Crosses regime, both from h = 0 and at most
            // one day ahead.
            float rise = SkyClock.HoursUntilCrossing(sunYAt, hoursPerDay, threshold, upward: true);
            float set = SkyClock.HoursUntilCrossing(sunYAt, hoursPerDay, threshold, upward: false);
            return new ThresholdCrossings(ThresholdRegime.Crosses, rise, set);
        }
    }
}
