// Plain stand-in for the game's calendar, driven by the host's clock.
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.Common
{
    public class GameCalendar : IGameCalendar
    {
        public double totalHours = 24 * 9 * 3 + 12;  // noon of the first day of the fourth month
        public float SpeedOfTime { get; set; } = 60;
        public float CalendarSpeedMul { get; set; } = 0.5f;
        public float HoursPerDay => 24;
        public int DaysPerMonth => 9;
        public int DaysPerYear => DaysPerMonth * 12;
        public double TotalHours => totalHours;
        public double TotalDays => totalHours / HoursPerDay;
        public long ElapsedSeconds => (long)(totalHours * 3600);
        public float HourOfDay => (float)(totalHours % HoursPerDay);
        /// <summary>1 at noon, 0 at midnight, following the hour of day.</summary>
        public float DayLightStrength => (float)(0.5 + 0.5 * Math.Cos((HourOfDay - 12) / 12 * Math.PI));
        public int Year => (int)(TotalDays / DaysPerYear);
        public int Month => (int)(TotalDays % DaysPerYear / DaysPerMonth) + 1;
        public float YearRel => (float)(TotalDays % DaysPerYear / DaysPerYear);
        public EnumSeason GetSeason(BlockPos pos) => (EnumSeason)((int)(GetSeasonRel(pos) * 4) % 4);
        public float GetSeasonRel(BlockPos pos) => GameMath.Mod(YearRel - 2 / 12f, 1f);
        public void Add(float hours) => totalHours += hours;
        /// <summary>The sun's direction: up at noon, down at midnight, rising in the east.</summary>
        public Vec3f GetSunPosition(Vec3d pos, double totalDays)
        {
            double a = (totalDays % 1) * 2 * Math.PI;
            return new Vec3f((float)Math.Sin(a), (float)-Math.Cos(a), 0);
        }
        /// <summary>Advances by real seconds at the calendar's speed.</summary>
        public void Tick(float realSeconds) => totalHours += realSeconds * SpeedOfTime * CalendarSpeedMul / 3600.0;
    }
}
