/*
 * Chooses which constellation of a pool to show from a given position at the current moment.
 * Evaluate builds the sky-pole axis from the position's latitude and turns each constellation's
 * centre direction into an AltitudeWave. It then checks, in turn, that the constellation can rise
 * here, is above MinRisenY now, that the sky is dark enough, and that it stays up long enough
 * before it sets or the sun rises. Every candidate gets a reason string, and the highest eligible
 * one wins. PickFromPool resolves a pool code to its list of codes first.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Celestial
{
    public sealed class PickCandidate
    {
        public int PoolIndex;
        public string Code = "";
        public SkyVisibilityState State;
        public float AltitudeY;                  // the sort key
        public float AltitudeDeg;                // asin(AltitudeY) in degrees -- for humans
        public float HoursUntilSet;              // inf = circumpolar
        public float WindowHours;                // min(setting, sun-up)
        public bool Eligible;
        public string Reason = "";
    }

    public sealed class PickReport
    {
        public PickCandidate Winner;
        public float Daylight;
        public bool DaylightOk;
        public double Latitude;
        public float SiderealDeg;                // α in degrees
        public float HoursUntilSunUp;
        public List<PickCandidate> Candidates = new List<PickCandidate>();
    }
    public static class CelestialPicker
    {
        /// <summary>
        /// These thresholds are y-components of unit vectors, not angles: 0.25 is about 14.5° above
        /// the horizon. Daylight at or below 0.45 counts as night, and windows are measured in game
        /// hours.
        /// </summary>
        public const float MinRisenY = 0.25f;
        public const float NightDaylightMax = 0.45f;
        public const float MinWindowGameHours = 2.0f;
        public static PickReport Evaluate(ICoreServerAPI sapi, Vec3d pos, IReadOnlyList<string> codes)
        {
            var calendar = sapi.World.Calendar;
            float daylight = calendar.GetDayLightStrength(pos.X, pos.Z);
            double latitude = calendar.OnGetLatitude(pos.Z);
            var report = new PickReport
            {
                Daylight = daylight,
                DaylightOk = daylight <= NightDaylightMax,
                Latitude = latitude,
                SiderealDeg  = SkyMath.SiderealAngle(calendar) * (360f / (2f * MathF.PI)),
                HoursUntilSunUp = CelestialTiming.GameHoursUntilNextSunrise(calendar, pos, -0.05f),
            };

            // The pole axis (0, −sin θ, cos θ) is unit length, as AltitudeWave.FromAxisDir
            // requires.
            float alpha = SkyMath.SiderealAngle(calendar);
            float theta = SkyMath.PoleTheta((float)report.Latitude);
            const float ax = 0f;
            float ay = -GameMath.Sin(theta);
            float az = GameMath.Cos(theta);

            for (int i = 0; i < codes.Count; i++)
            {
                var candidate = new PickCandidate { Code = codes[i], PoolIndex = i };
                report.Candidates.Add(candidate);

                // A missing definition leaves the candidate ineligible, with its default State and
                // altitude.
                var def = ConstellationRegistry.Get(codes[i]);
                if (def == null)
                {
                    candidate.Reason = "def not loaded";
                    continue;
                }

                var wave = AltitudeWave.FromAxisDir(ax, ay, az,
                    def.CenterDir[0], def.CenterDir[1], def.CenterDir[2]);
                candidate.State = wave.Classify(MinRisenY);
                candidate.AltitudeY = wave.AltitudeAt(alpha);
                candidate.AltitudeDeg = MathF.Asin(GameMath.Clamp(candidate.AltitudeY, -1f, 1f))
                                        * (360f / (2f * MathF.PI));
                candidate.HoursUntilSet = CelestialTiming.RotationsToGameHours(
                    calendar, wave.RotationsUntilSet(alpha, MinRisenY));

                // A candidate below MinRisenY gets a zero window. For a circumpolar one
                // HoursUntilSet is infinite, so its window is the time until sunrise. Example:
                // setting in 5 gh with the sun up in 1.5 gh gives a 1.5 gh window, which the last
                // check rejects as under 2.
                bool risen = candidate.AltitudeY >= MinRisenY;
                candidate.WindowHours = risen
                    ? MathF.Min(candidate.HoursUntilSet, report.HoursUntilSunUp)
                    : 0f;

                // The checks run in this order and the first failure becomes the reason, so a
                // bright sky is reported only for a constellation that is already up.
                if (candidate.State == SkyVisibilityState.NeverRises)
                {
                    candidate.Reason = "never rises at this latitude";
                    continue;
                }
                if (!risen)
                {
                    float hoursToRise = CelestialTiming.RotationsToGameHours(
                        calendar, wave.RotationsUntilRise(alpha, MinRisenY));
                    candidate.Reason = "below reveal altitude (rises in " + FmtHours(hoursToRise) + ")";
                    continue;
                }
                if (!report.DaylightOk)
                {
                    candidate.Reason = "sky too bright right now";
                    continue;
                }
                if (candidate.WindowHours < MinWindowGameHours)
                {
                    candidate.Reason = $"window {FmtHours(candidate.WindowHours)} too short " +
                                       $"(sets or sun; need {MinWindowGameHours:0.#})";
                    continue;
                }
                candidate.Eligible = true;
                candidate.Reason = "eligible";
            }

            // The strict > keeps the earlier pool index when altitudes are equal. If no candidate
            // is eligible, Winner stays null.
            PickCandidate winner = null;
            foreach (var c in report.Candidates)
            {
                if (!c.Eligible) continue;
                if (winner == null || c.AltitudeY > winner.AltitudeY) winner = c;
            }
            report.Winner = winner;
            if (winner != null)
            {
                winner.Reason = "CHOSEN (highest eligible)";
                foreach (var c in report.Candidates)
                    if (c.Eligible && !ReferenceEquals(c, winner))
                        c.Reason = "eligible runner-up (lower in the sky)";
            }
            return report;
        }
        /// <summary>
        /// Returns null for an unknown pool code instead of an empty report.
        /// </summary>
        public static PickReport PickFromPool(ICoreServerAPI sapi, Vec3d pos, string poolCode)
        {
            var codes = ConstellationPools.Get(poolCode);
            return codes == null ? null : Evaluate(sapi, pos, codes);
        }

        /// <summary>
        /// Infinite hours print as "never".
        /// </summary>
        static string FmtHours(float gameHours)
            => float.IsInfinity(gameHours) ? "never" : gameHours.ToString("0.0") + " gh";
    }
}
