using System;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>
    /// Presentation geometry for the placed oars' loom: its heading yaw, its tilt toward
    /// the water ray, its axis and its length, from the cardinals and rays of
    /// <see cref="OarWaterProbe"/>.
    /// </summary>
    public static class OarLoomGeometry
    {
        // Inset of the loom's root, kept off the blade's centreline plane.
        public const float RootInsetBlocks = 0.45f;

        // The blade loom is rolled 90 degrees about its own length axis.
        public const float BladeRollRadians = MathF.PI / 2f;

        /// <summary>
        /// Yaw about ship +Y that maps the canonical loom (+X, length along the local
        /// axis) onto the cardinal <paramref name="dirIndex"/>. Zero for an unresolved
        /// cardinal.
        /// </summary>
        public static float LoomYawRadians(int dirIndex)
        {
            // An index outside the cardinals gives no yaw, so a caller holding -1 keeps the
            // canonical heading.
            if (dirIndex < 0 || dirIndex >= OarWaterProbe.OutwardOffsets.Length)
            {
                return 0f;
            }

            // Negated dz: from -Z (dir0) toward +X (dir1) is a bow-right heading, which
            // is -Y under the right-handed convention this method is written in.
            int dx = OarWaterProbe.OutwardOffsets[dirIndex].Item1;
            int dz = OarWaterProbe.OutwardOffsets[dirIndex].Item2;
            // dir0 (0,-1) gives atan2(1,0) = pi/2 and dir1 (1,0) gives 0, so turning from bow
            // toward +X decreases the yaw.
            return (float)Math.Atan2(-dz, dx);
        }

        /// <summary>Tilt about the loom's own horizontal axis, from <see cref="OarWaterProbe.RayAngleRadians"/>.</summary>
        public static float TiltRadians(int rayIndex)
        {
            return (float)OarWaterProbe.RayAngleRadians(rayIndex);
        }

        /// <summary>
        /// The unit vector in ship-local space that the rotated tip points along:
        /// the heading cardinal tilted down by the ray's angle.
        /// </summary>
        public static Vec3d LocalAxis(int dirIndex, int rayIndex)
        {
            if (dirIndex < 0 || dirIndex >= OarWaterProbe.OutwardOffsets.Length)
            {
                return new Vec3d(0, -1, 0);
            }

            int dx = OarWaterProbe.OutwardOffsets[dirIndex].Item1;
            int dz = OarWaterProbe.OutwardOffsets[dirIndex].Item2;
            double angle = OarWaterProbe.RayAngleRadians(rayIndex);
            // Cos and sin of the same angle keep the vector unit length for any cardinal, because
            // |dx|+|dz| = 1.
            double horizontal = Math.Cos(angle);
            return new Vec3d(
                dx * horizontal,
                -Math.Sin(angle),
                dz * horizontal);
        }

        // Half a block past the reach; zero when there is no reach.
        public static float LoomLength(int reachCells)
        {
            // Reach 3 gives a 3.5-block loom; this length times the ray's vertical part is the
            // drop to the water.
            return reachCells <= 0 ? 0f : reachCells + 0.5f;
        }
    }
}
