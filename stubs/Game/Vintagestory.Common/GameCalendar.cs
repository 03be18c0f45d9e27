// Plain stand-in for the game's calendar, driven by the host's clock.
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.Common
{
    public class GameCalendar : IClientGameCalendar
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
        public int Year => (int)(TotalDays / DaysPerYear);
        public int Month => (int)(TotalDays % DaysPerYear / DaysPerMonth) + 1;
        public float YearRel => (float)(TotalDays % DaysPerYear / DaysPerYear);
        public EnumSeason GetSeason(BlockPos pos) => (EnumSeason)((int)(GetSeasonRel(pos) * 4) % 4);
        public float GetSeasonRel(BlockPos pos) => GameMath.Mod(YearRel - 2 / 12f, 1f);
        public void Add(float hours) => totalHours += hours;
        /// <summary>The tilt of the world's axis (radians): how far the sun's path moves north and south over the year.</summary>
        public const double AxialTilt = 0.40910518;
        /// <summary>Blocks of Z per unit of latitude: mid-north (0.5) at Z 0, the pole 10000 blocks toward -Z, the equator 10000 toward +Z.</summary>
        public const double BlocksPerLatitude = 20000;
        /// <summary>Latitude from -1 (south pole) to 1 (north pole), following Z.</summary>
        public double OnGetLatitude(double z) => GameMath.Clamp(0.5 - z / BlocksPerLatitude, -1, 1);
        /// <summary>The sun circles once a day, highest at noon; its path lies north or south with the season (over the
        /// equator at the start of spring and autumn, farthest north at the start of summer) and its height follows
        /// the latitude of pos (Z 0 where pos is null). X points east, Y up, Z south.</summary>
        public Vec3f GetSunPosition(Vec3d pos, double totalDays)
        {
            double a = GameMath.Mod(totalDays, 1.0) * 2 * Math.PI;
            double decl = AxialTilt * Math.Sin(GameMath.Mod(totalDays / DaysPerYear - 2 / 12.0, 1.0) * 2 * Math.PI);
            double lat = OnGetLatitude(pos?.Z ?? 0) * Math.PI / 2;
            double fromNoon = -Math.Cos(a);
            double y = Math.Sin(lat) * Math.Sin(decl) + Math.Cos(lat) * Math.Cos(decl) * fromNoon;
            double north = Math.Cos(lat) * Math.Sin(decl) - Math.Sin(lat) * Math.Cos(decl) * fromNoon;
            return new Vec3f((float)(Math.Cos(decl) * Math.Sin(a)), (float)y, (float)-north);
        }
        public float GetDayLightStrength(double x, double z) => GameMath.Clamp(GetSunPosition(new Vec3d(x, 0, z), TotalDays).Y * 2 + 0.5f, 0.05f, 1f);
        public float DayLightStrength => GetDayLightStrength(0, 0);
        /// <summary>Advances one phase a night over an eight-night cycle.</summary>
        public double MoonPhaseExact => GameMath.Mod(TotalDays, 8.0);
        public EnumMoonPhase MoonPhase => (EnumMoonPhase)(int)MoonPhaseExact;
        public float MoonPhaseBrightness => 1 - Math.Abs((int)MoonPhase - 4) / 4f;
        public float MoonLightStrength => MoonPhaseBrightness * 0.1f;
        /// <summary>Named speed modifiers add to the base SpeedOfTime while the clock runs.</summary>
        public readonly System.Collections.Generic.Dictionary<string, float> TimeSpeedModifiers = new();
        public void SetTimeSpeedModifier(string name, float speed) => TimeSpeedModifiers[name] = speed;
        /// <summary>Advances by real seconds at the calendar's speed.</summary>
        public void Tick(float realSeconds) => totalHours += realSeconds * (SpeedOfTime + System.Linq.Enumerable.Sum(TimeSpeedModifiers.Values)) * CalendarSpeedMul / 3600.0;
    }
}
