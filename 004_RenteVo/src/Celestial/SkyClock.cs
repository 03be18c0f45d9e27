/*
 * Decides the day phase at a position from sun height: below the night threshold is Night, at or
 * above the day threshold is Day, and between them Dawn or Dusk, depending on whether height rises
 * 0.1 hour later. If the target phase never happens within the next day, the answer comes from
 * fixed clock quarters instead, and viaClockFallback says so. Event times are found by stepping
 * quarter hours and bisecting the first step that changes side. Calendar-based methods wrap
 * delegate-based cores, and daily height ranges are cached per day and 512-block Z band.
 */
using System;
using System.Collections.Concurrent;
using RenteVo.Config;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RenteVo.Celestial
{
    public static class SkyClock
    {
        private static SkyClockConfig Cfg =>
            RenteVoModSystem.Config?.SkyClock ?? FallbackCfg;

        /// <summary>
        /// Gap to the second sample that tells a rising sun (Dawn) from a falling one (Dusk).
        /// </summary>
        public const float TrendSampleHours = 0.1f;
        public const float MinRequirementWindowHours = 6f;

        public static DayPhase GetPhase(IGameCalendar calendar, Vec3d pos)
        {
            Func<float, float> sunYAt = SunSampler(calendar, pos);
            SkyClockConfig tuning = Cfg;
            return ClassifyPhase(sunYAt(0f), sunYAt(TrendSampleHours),
                tuning.NightSunY, tuning.DaySunY);
        }

        /// <summary>
        /// Same steps as IsPhaseCore, but the min/max profile comes from the per-day cache. That
        /// profile spans one day from whichever call first filled the entry.
        /// </summary>
        public static bool IsPhase(IGameCalendar calendar, Vec3d pos, DayPhase target, out bool viaClockFallback)
        {
            viaClockFallback = false;
            Func<float, float> sunYAt = SunSampler(calendar, pos);
            SkyClockConfig tuning = Cfg;

            if (ClassifyPhase(sunYAt(0f), sunYAt(TrendSampleHours),
                tuning.NightSunY, tuning.DaySunY) == target)
            {
                return true;
            }

            (float minY, float maxY) = GetDayProfile(calendar, pos);
            // The target happens within the day, just not now, so the answer is false without the
            // clock fallback.
            if (PhaseOccursToday(target, minY, maxY, tuning.NightSunY, tuning.DaySunY))
            {
                return false;
            }

            viaClockFallback = true;
            return ClockBucketPhase(calendar.HourOfDay, System.Math.Max(1f, calendar.HoursPerDay)) == target;
        }

        public static float HoursUntilPhase(IGameCalendar calendar, Vec3d pos, DayPhase target, out bool viaClockFallback)
        {
            (float minY, float maxY) = GetDayProfile(calendar, pos);
            return HoursUntilPhaseCore(SunSampler(calendar, pos), System.Math.Max(1f, calendar.HoursPerDay),
                calendar.HourOfDay, target, Cfg.NightSunY, Cfg.DaySunY, minY, maxY, out viaClockFallback);
        }

        public static float HoursUntilSunrise(IGameCalendar calendar, Vec3d pos)
        {
            return CelestialTiming.GameHoursUntilNextSunrise(calendar, pos, -Cfg.SunDiscRadiusY);
        }

        public static float HoursUntilSunset(IGameCalendar calendar, Vec3d pos)
        {
            // Returns 0 when the sun is at or below the disc threshold all day, and the full day
            // length when it never reaches it.
            return HoursUntilCrossing(SunSampler(calendar, pos), System.Math.Max(1f, calendar.HoursPerDay),
                Cfg.SunDiscRadiusY, upward: false);
        }

        public static bool IsWithinClockWindow(IGameCalendar calendar, float startHour, float endHour)
        {
            return IsWithinClockWindow(calendar.HourOfDay, System.Math.Max(1f, calendar.HoursPerDay),
                startHour, endHour);
        }

        private static Func<float, float> SunSampler(IGameCalendar calendar, Vec3d pos)
        {
            // TotalDays is read once, so every sample is relative to the same moment. Example: h =
            // 6 at 24 hours per day adds 0.25 days.
            double totalDaysNow = calendar.TotalDays;
            float hoursPerDay = System.Math.Max(1f, calendar.HoursPerDay);
            return h => calendar.GetSunPosition(pos, totalDaysNow + h / hoursPerDay).Y;
        }

        public static DayPhase ClassifyPhase(float sunYNow, float sunYAhead, float nightSunY, float daySunY)
        {
            if (sunYNow < nightSunY)
            {
                return DayPhase.Night;
            }

            if (sunYNow >= daySunY)
            {
                return DayPhase.Day;
            }

            // Equal heights count as Dawn. Example: night -0.1, day 0.2 and now 0.05 give Dawn if
            // ahead is 0.07 and Dusk if ahead is 0.03.
            return sunYAhead >= sunYNow ? DayPhase.Dawn : DayPhase.Dusk;
        }

        public static DayPhase ClockBucketPhase(float hourOfDay, float hoursPerDay)
        {
            // At 24 hours Dawn is 3–9, Day 9–15, Dusk 15–21, and Night takes 21–3 through the
            // final return. hourOfDay is not wrapped, so a fraction of 1 or more lands in Night.
            float fraction = hourOfDay / System.Math.Max(1f, hoursPerDay);
            if (fraction >= 0.125f && fraction < 0.375f)
            {
                return DayPhase.Dawn;
            }

            if (fraction >= 0.375f && fraction < 0.625f)
            {
                return DayPhase.Day;
            }

            if (fraction >= 0.625f && fraction < 0.875f)
            {
                return DayPhase.Dusk;
            }

            return DayPhase.Night;
        }

        public static bool IsWithinClockWindow(float hourOfDay, float hoursPerDay, float startHour, float endHour)
        {
            float day = System.Math.Max(1f, hoursPerDay);
            float now = Mod(hourOfDay, day);
            float start = Mod(startHour, day);
            float end = Mod(endHour, day);
            // Equal ends after wrapping mean the whole day. When start is after end the window
            // spans midnight: 22 to 4 includes 23 and 2 but not 12.
            if (start == end)
            {
                return true;
            }

            return start < end ? now >= start && now < end : now >= start || now < end;
        }

        public static float HoursUntilCrossing(System.Func<float, float> sunYAt, float hoursPerDay,
            float threshold, bool upward)
        {
            const float step = 0.25f;
            bool OnDestSide(float h) =>
                upward ? sunYAt(h) >= threshold : sunYAt(h) <= threshold;

            float day = System.Math.Max(1f, hoursPerDay);
            float elapsed = 0f;
            // Skips the stretch already on the destination side, so the result is the next arrival
            // there, not one already in effect.
            while (elapsed <= day && OnDestSide(elapsed))
            {
                elapsed += step;
            }

            // The sun never leaves the destination side within a day, so there is no crossing and
            // 0 is returned.
            if (elapsed > day)
            {
                return 0f;
            }

            // The current sample is known to be on the start side, so scanning resumes one step
            // later.
            elapsed += step;
            while (elapsed <= day + 0.001f)
            {
                if (OnDestSide(elapsed))
                {
                    float low = elapsed - step;
                    float high = elapsed;
                    // Halving the 0.25-hour bracket 24 times leaves high as the first point found
                    // on the destination side. Example: a rise at 5.1 h is bracketed by 5.0 and
                    // 5.25 and narrows to about 5.1.
                    for (var i = 0; i < 24; i++)
                    {
                        float mid = 0.5f * (low + high);
                        if (OnDestSide(mid))
                        {
                            high = mid;
                        }
                        else
                        {
                            low = mid;
                        }
                    }

                    return high;
                }

                elapsed += step;
            }

            return day;
        }

        public static void DayProfile(System.Func<float, float> sunYAt, float hoursPerDay,
            out float minY, out float maxY)
        {
            const float step = 0.25f;
            minY = float.MaxValue;
            maxY = float.MinValue;
            float day = System.Math.Max(1f, hoursPerDay);
            // Sampling is inclusive of the day's end, giving 97 samples for 24 hours. The 0.001
            // slack keeps the last sample despite float accumulation. The extremes are those of
            // the samples.
            for (float h = 0f; h <= day + 0.001f; h += step)
            {
                float y = sunYAt(h);
                if (y < minY)
                {
                    minY = y;
                }

                if (y > maxY)
                {
                    maxY = y;
                }
            }
        }

        public static bool PhaseOccursToday(DayPhase phase, float minY, float maxY,
            float nightSunY, float daySunY)
        {
            // Dawn and Dusk share one test, whether the day's range overlaps the band between the
            // thresholds; direction of travel is not checked.
            return phase switch
            {
                DayPhase.Night => minY < nightSunY,
                DayPhase.Day => maxY >= daySunY,
                _ => maxY >= nightSunY && minY < daySunY
            };
        }

        public static bool IsPhaseCore(System.Func<float, float> sunYAt, float hoursPerDay,
            float hourOfDay, DayPhase target, float nightSunY, float daySunY, out bool viaClockFallback)
        {
            viaClockFallback = false;
            float sunYNow = sunYAt(0f);
            float sunYAhead = sunYAt(TrendSampleHours);
            if (ClassifyPhase(sunYNow, sunYAhead, nightSunY, daySunY) == target)
            {
                return true;
            }

            DayProfile(sunYAt, hoursPerDay, out float minY, out float maxY);
            if (PhaseOccursToday(target, minY, maxY, nightSunY, daySunY))
            {
                return false;
            }

            viaClockFallback = true;
            return ClockBucketPhase(hourOfDay, hoursPerDay) == target;
        }

        public static float HoursUntilPhaseCore(System.Func<float, float> sunYAt, float hoursPerDay,
            float hourOfDay, DayPhase target, float nightSunY, float daySunY, out bool viaClockFallback)
        {
            DayProfile(sunYAt, hoursPerDay, out float minY, out float maxY);
            return HoursUntilPhaseCore(sunYAt, hoursPerDay, hourOfDay, target,
                nightSunY, daySunY, minY, maxY, out viaClockFallback);
        }

        public static float HoursUntilPhaseCore(System.Func<float, float> sunYAt, float hoursPerDay,
            float hourOfDay, DayPhase target, float nightSunY, float daySunY,
            float minY, float maxY, out bool viaClockFallback)
        {
            DayPhase PhaseAt(float h)
            {
                return ClassifyPhase(sunYAt(h), sunYAt(h + TrendSampleHours), nightSunY, daySunY);
            }

            viaClockFallback = false;
            const float step = 0.25f;
            float day = System.Math.Max(1f, hoursPerDay);
            if (PhaseAt(0f) == target)
            {
                return 0f;
            }

            if (PhaseOccursToday(target, minY, maxY, nightSunY, daySunY))
            {
                // The first quarter-hour sample in the target phase is bisected back to where the
                // phase begins.
                for (float h = step; h <= day + 0.001f; h += step)
                {
                    if (PhaseAt(h) == target)
                    {
                        float low = h - step;
                        float high = h;
                        for (var i = 0; i < 24; i++)
                        {
                            float mid = 0.5f * (low + high);
                            if (PhaseAt(mid) == target)
                            {
                                high = mid;
                            }
                            else
                            {
                                low = mid;
                            }
                        }

                        return high;
                    }
                }
            }

            // Also reached when the range overlaps the band but the scan finds no match, such as a
            // Dawn target on a day when the sun only falls through the band.
            viaClockFallback = true;
            return HoursUntilClockBucket(target, hourOfDay, hoursPerDay);
        }

        public static float HoursUntilClockBucket(DayPhase target, float hourOfDay, float hoursPerDay)
        {
            float day = System.Math.Max(1f, hoursPerDay);
            if (ClockBucketPhase(hourOfDay, day) == target)
            {
                return 0f;
            }

            float targetFraction = target switch
            {
                DayPhase.Dawn => 0.125f,
                DayPhase.Day => 0.375f,
                DayPhase.Dusk => 0.625f,
                _ => 0.875f
            };

            // Target bucket start minus the wrapped hour, moved a day later if already past.
            // Example at 24 hours: Dawn starts at 3, so hour 22 gives -19 + 24 = 5.
            float hours = targetFraction * day - Mod(hourOfDay, day);
            if (hours < 0f)
            {
                hours += day;
            }

            return hours;
        }

        private static readonly SkyClockConfig FallbackCfg = new SkyClockConfig();

        /// <summary>
        /// Keyed by whole day and 512-block Z band, holding height extremes over one day from the
        /// filling call. Cleared entirely once it holds more than 128 entries.
        /// </summary>
        private static readonly ConcurrentDictionary<(int, int), (float MinY, float MaxY)> ProfileCache = new();

        public static (float MinY, float MaxY) GetDayProfile(IGameCalendar calendar, Vec3d pos)
        {
            var key = ((int)System.Math.Floor(calendar.TotalDays), (int)System.Math.Floor(pos.Z / 512.0));
            if (ProfileCache.TryGetValue(key, out (float, float) cached))
            {
                return cached;
            }

            if (ProfileCache.Count > 128)
            {
                ProfileCache.Clear();
            }

            DayProfile(SunSampler(calendar, pos), System.Math.Max(1f, calendar.HoursPerDay), out float minY, out float maxY);
            var computed = (minY, maxY);
            ProfileCache[key] = computed;
            return computed;
        }

        /// <summary>
        /// Shifts the float remainder into [0, length): Mod(-2, 24) is 22.
        /// </summary>
        private static float Mod(float value, float length)
        {
            float remainder = value % length;
            return remainder < 0f ? remainder + length : remainder;
        }
    }
}
