using System;

namespace RenteVo.Systems
{
    /// <summary>
    /// When a ley line's effects show. Each pair gets a seeded phase offset (per effect salt), so
    /// neighbouring lines do not pulse together: fog runs in repeating windows, the aurora on one
    /// night per cycle, arc-lightning bursts in repeating real-time windows.
    /// </summary>
    public static class LeylineSchedule
    {
        static double Offset01(LeylinePair pair, long worldSeed, long salt, int tileSize)
            => LeyLineSystem.Hash01(worldSeed ^ salt,
                LeyLineSystem.FloorDiv((int)Math.Floor(pair.Ax), tileSize) * 31L + LeyLineSystem.FloorDiv((int)Math.Floor(pair.Bx), tileSize),
                LeyLineSystem.FloorDiv((int)Math.Floor(pair.Az), tileSize) * 31L + LeyLineSystem.FloorDiv((int)Math.Floor(pair.Bz), tileSize), salt);

        /// <summary>Ramps 0→1 over the first and 1→0 over the last rampFraction of a window.</summary>
        static double Ramp(double intoWindow, double window, double rampFraction)
        {
            if (intoWindow < 0 || intoWindow >= window) return 0;
            double ramp = window * rampFraction;
            if (ramp <= 0) return 1;
            return Math.Clamp(Math.Min(intoWindow, window - intoWindow) / ramp, 0, 1);
        }

        static double PhaseNow(LeylinePair pair, long worldSeed, long salt, int tileSize, double now, double period)
            => period <= 0 ? 0 : ((now + Offset01(pair, worldSeed, salt, tileSize) * period) % period + period) % period;

        /// <summary>Fog intensity: active for activeWindowHours of every phasePeriodHours, at the pair's own offset.</summary>
        public static double GetPhaseOffsetIntensity(LeylinePair pair, long worldSeed, long fogInstanceSalt, int tileSize, double absHourNow, double phasePeriodHours, double activeWindowHours, double rampFraction)
            => Ramp(PhaseNow(pair, worldSeed, fogInstanceSalt, tileSize, absHourNow, phasePeriodHours), activeWindowHours, rampFraction);

        /// <summary>Game hours until the pair's next fog window opens; 0 while one is open.</summary>
        public static double HoursUntilNextPhaseActivation(LeylinePair pair, long worldSeed, long fogInstanceSalt, int tileSize, double absHourNow, double phasePeriodHours, double activeWindowHours)
        {
            double phase = PhaseNow(pair, worldSeed, fogInstanceSalt, tileSize, absHourNow, phasePeriodHours);
            return phase < activeWindowHours ? 0 : phasePeriodHours - phase;
        }

        /// <summary>
        /// Aurora intensity: on one night of every cycleDays (chosen by the pair's offset), from the
        /// night's start hour to its end hour (wrapping past midnight), fading in and out over fadeHours.
        /// </summary>
        public static double GetNightAlignedIntensity(LeylinePair pair, long worldSeed, long fogInstanceSalt, int tileSize, double absDayNow, double hourOfDayNow, double hoursPerDay, double cycleDays, double nightStartHour, double nightEndHour, double fadeHours)
        {
            double nightLength = ((nightEndHour - nightStartHour) % hoursPerDay + hoursPerDay) % hoursPerDay;
            double intoNight = ((hourOfDayNow - nightStartHour) % hoursPerDay + hoursPerDay) % hoursPerDay;
            if (intoNight >= nightLength) return 0;
            // Hours past midnight belong to the night that began the day before.
            long nightDay = (long)Math.Floor(absDayNow) - (hourOfDayNow < nightStartHour ? 1 : 0);
            int cycle = Math.Max(1, (int)Math.Round(cycleDays));
            int chosen = (int)(Offset01(pair, worldSeed, fogInstanceSalt, tileSize) * cycle);
            if (((nightDay % cycle) + cycle) % cycle != chosen) return 0;
            return fadeHours <= 0 ? 1 : Math.Clamp(Math.Min(intoNight, nightLength - intoNight) / fadeHours, 0, 1);
        }

        /// <summary>True during the pair's burst window: burstActive seconds of every burstPeriod seconds.</summary>
        public static bool IsBurstActive(LeylinePair pair, long worldSeed, long salt, int tileSize, double nowSeconds, double burstPeriodSeconds, double burstActiveSeconds)
            => PhaseNow(pair, worldSeed, salt, tileSize, nowSeconds, burstPeriodSeconds) < burstActiveSeconds;
    }
}
