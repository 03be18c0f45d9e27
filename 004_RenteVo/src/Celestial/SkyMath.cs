/*
 * Rotates sky-fixed directions into world space. A spin angle from the calendar and a pole tilt
 * from the viewer's latitude build one rotation matrix, which WorldDirOf applies to a direction.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RenteVo.Celestial
{
    /// <summary>
    /// Shared celestial-body math: one formula for directional material targets, body-frame vertices,
    /// and human GUI correspondence.
    /// </summary>
    public static class SkyMath
    {
        /// <summary>
        /// Fixed tilt in radians, about 23.4 degrees.
        /// </summary>
        public const float ObliquityRad = 0.40910518f;

        public static float SiderealAngle(IGameCalendar calendar)
        {
            // Fraction of TotalDays - YearRel as a full turn: 10.75 - 0.25 gives 0.5, which is π.
            return (float)GameMath.Mod(calendar.TotalDays - calendar.YearRel, 1) * GameMath.TWOPI;
        }

        public static float PoleTheta(float latitude)
        {
            // This equals acos(cos(latitude·π/2 - obliquity)), the absolute angle difference;
            // latitude 0 gives the obliquity itself.
            return (float)System.Math.Acos(
                GameMath.Sin(latitude * (GameMath.PI / 2)) * GameMath.Sin(ObliquityRad)
                + GameMath.Cos(latitude * (GameMath.PI / 2)) * GameMath.Cos(ObliquityRad));
        }

        /// <summary>Builds the vanilla sky rotation into the supplied matrix using axis scratch space.</summary>
        public static float[] BuildSkyMatrix(IGameCalendar calendar, double viewerZ,
            float[] target, float[] axisScratch)
        {
            float angle = SiderealAngle(calendar);
            float pole = PoleTheta((float)calendar.OnGetLatitude(viewerZ));
            Mat4f.Identity(target);
            axisScratch[0] = 0f;
            // Unit axis in the Y-Z plane, tilted by the pole angle.
            axisScratch[1] = -GameMath.Sin(pole);
            axisScratch[2] = GameMath.Cos(pole);
            Mat4f.Rotate(target, target, angle, axisScratch);
            return target;
        }

        public static Vec3f WorldDirOf(float[] skyMatrix, float cx, float cy, float cz, Vec3f target)
        {
            // Treats the array as column-major (column·4 + row) and skips translation, so only the
            // rotation applies.
            target.X = skyMatrix[0] * cx + skyMatrix[4] * cy + skyMatrix[8] * cz;
            target.Y = skyMatrix[1] * cx + skyMatrix[5] * cy + skyMatrix[9] * cz;
            target.Z = skyMatrix[2] * cx + skyMatrix[6] * cy + skyMatrix[10] * cz;
            return target;
        }

        public static Vec3f CurrentWorldDir(IGameCalendar calendar, double viewerZ, float[] cubeDir)
        {
            return WorldDirOf(BuildSkyMatrix(calendar, viewerZ, Mat4f.Create(), new float[3]),
                cubeDir[0], cubeDir[1], cubeDir[2], new Vec3f());
        }

        /// <summary>Visible and comfortably elevated for human GUI correspondence.</summary>
        public static bool IsComfortablyRisen(Vec3f worldDir, float minY = 0.25f)
        {
            return worldDir.Y >= minY;
        }

        public static float VanillaAdjustedDaylight(IClientGameCalendar calendar)
        {
            // Example: daylight 0.6 and moonlight 0.4 give 1.25 · 0.4 = 0.5; anything under the
            // 0.05 floor becomes 0.0625.
            return 1.25f * GameMath.Max(calendar.DayLightStrength - calendar.MoonLightStrength / 2f, 0.05f);
        }
    }
}
