using System;
using System.Collections.Generic;
using Vintagestory.API.MathTools;

namespace RenteVo.Shipwright.Util
{
    /// <summary>
    /// Output of <see cref="ShipTerrainCollisionTester.Probe"/>: per-axis fraction
    /// candidates (X, Y, Z, Yaw), per-axis kind, and the contact-points /
    /// breakable-vegetation lists.
    /// Pure data — never mutates world state.
    /// </summary>
    public sealed class CollisionResult
    {
        /// <summary>X-axis resolvable motion fraction. 1.0 = full proposed X motion admissible.</summary>
        public double KX { get; }

        /// <summary>Y-axis resolvable motion fraction. 1.0 = full proposed Y motion admissible.</summary>
        public double KY { get; }

        /// <summary>Z-axis resolvable motion fraction. 1.0 = full proposed Z motion admissible.</summary>
        public double KZ { get; }

        /// <summary>Yaw-axis resolvable motion fraction. 1.0 = full proposed yaw motion admissible.</summary>
        public double KYaw { get; }

        /// <summary>Contact kind for X-axis candidate (None when KX &gt;= 1.0).</summary>
        public ContactKind KindX { get; }

        /// <summary>Contact kind for Y-axis candidate (None when KY &gt;= 1.0).</summary>
        public ContactKind KindY { get; }

        /// <summary>Contact kind for Z-axis candidate (None when KZ &gt;= 1.0).</summary>
        public ContactKind KindZ { get; }

        /// <summary>Contact kind for Yaw-axis candidate (None when KYaw &gt;= 1.0).</summary>
        public ContactKind KindYaw { get; }

        /// <summary>
        /// Single-scalar convenience: the minimum of KX/KY/KZ/KYaw.
        /// </summary>
        public double ResolvedFraction { get; }

        /// <summary>
        /// Axis-contact bitfield.
        /// Bit 0x01 = X-axis movement was clamped. Bit 0x02 = Y-axis clamped.
        /// Bit 0x04 = Z-axis clamped. Bit 0x08 = yaw was clamped. Union of bits
        /// equals the set of axes whose kind != <see cref="ContactKind.None"/>.
        /// </summary>
        public byte ContactAxes { get; }

        /// <summary>World-space contact anchors. Empty when no axis clamped.</summary>
        public IReadOnlyList<Vec3d> ContactPoints { get; }

        /// <summary>Breakable vegetation blocks the probes passed through this tick.</summary>
        public IReadOnlyList<BlockPos> BreakableVegetation { get; }

        public CollisionResult(
            double kX,
            double kY,
            double kZ,
            double kYaw,
            ContactKind kindX,
            ContactKind kindY,
            ContactKind kindZ,
            ContactKind kindYaw,
            IReadOnlyList<Vec3d> contactPoints,
            IReadOnlyList<BlockPos> breakableVegetation)
        {
            KX = kX;
            KY = kY;
            KZ = kZ;
            KYaw = kYaw;
            KindX = kindX;
            KindY = kindY;
            KindZ = kindZ;
            KindYaw = kindYaw;
            ContactPoints = contactPoints ?? Array.Empty<Vec3d>();
            BreakableVegetation = breakableVegetation ?? Array.Empty<BlockPos>();

            // Minimum over all four candidates.
            double m = kX;
            // A clamped yaw or any single axis lowers this minimum even when the other axes are
            // free.
            if (kY < m) m = kY;
            if (kZ < m) m = kZ;
            if (kYaw < m) m = kYaw;
            ResolvedFraction = m;

            byte bits = 0;
            // These bit values match the AxisBit constants on the tester.
            if (kindX != ContactKind.None) bits |= 0x01;
            if (kindY != ContactKind.None) bits |= 0x02;
            if (kindZ != ContactKind.None) bits |= 0x04;
            if (kindYaw != ContactKind.None) bits |= 0x08;
            ContactAxes = bits;
        }

        /// <summary>
        /// Shared instance returned for every no-contact case; its lists are empty arrays, so
        /// readers need no null checks.
        /// </summary>
        public static readonly CollisionResult NoContact = new CollisionResult(
            kX: 1.0, kY: 1.0, kZ: 1.0, kYaw: 1.0,
            kindX: ContactKind.None, kindY: ContactKind.None,
            kindZ: ContactKind.None, kindYaw: ContactKind.None,
            contactPoints: Array.Empty<Vec3d>(),
            breakableVegetation: Array.Empty<BlockPos>());

        public override string ToString()
        {
            return $"CollisionResult(kX={KX:F3} kY={KY:F3} kZ={KZ:F3} kYaw={KYaw:F3} " +
                   $"kindX={KindX} kindY={KindY} kindZ={KindZ} kindYaw={KindYaw} " +
                   $"resolvedMin={ResolvedFraction:F3} contacts={ContactPoints.Count})";
        }
    }
}
