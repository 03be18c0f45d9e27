namespace RenteVo.Shipwright.Util
{
    /// <summary>
    /// Kinematic intent for a single physics tick: proposed translation
    /// deltas and yaw delta. Pure data — does not touch world state. Used as
    /// the input to <see cref="ShipTerrainCollisionTester.Probe"/>.
    /// </summary>
    public readonly struct ProposedMotion
    {
        /// <summary>
        /// A zero motion makes Probe return NoContact immediately.
        /// </summary>
        public static readonly ProposedMotion Zero = new ProposedMotion(0.0, 0.0, 0.0, 0f);

        public readonly double DeltaX;
        public readonly double DeltaY;
        public readonly double DeltaZ;
        public readonly float DeltaYaw;

        public ProposedMotion(double dx, double dy, double dz, float dyaw)
        {
            DeltaX = dx;
            DeltaY = dy;
            DeltaZ = dz;
            DeltaYaw = dyaw;
        }

        public bool IsZero
        {
            get
            {
                // Exact comparison: a tiny non-zero delta is not zero and will still be probed.
                return DeltaX == 0.0
                    && DeltaY == 0.0
                    && DeltaZ == 0.0
                    && DeltaYaw == 0f;
            }
        }

        public ProposedMotion Add(in ProposedMotion other)
        {
            return new ProposedMotion(
                DeltaX + other.DeltaX,
                DeltaY + other.DeltaY,
                DeltaZ + other.DeltaZ,
                DeltaYaw + other.DeltaYaw);
        }

        public ProposedMotion Scale(double k)
        {
            return new ProposedMotion(
                DeltaX * k,
                DeltaY * k,
                DeltaZ * k,
                (float)(DeltaYaw * k));
        }

        /// <summary>
        /// Per-axis multiplier form: applies a separate k for each translation axis
        /// and a separate k for yaw, then writes the four scaled scalars into a new
        /// ProposedMotion.
        /// </summary>
        public ProposedMotion ScalePerAxis(double kX, double kY, double kZ, double kYaw)
        {
            // Intended to take the KX, KY, KZ and KYaw of a CollisionResult; each delta is scaled
            // only by its own axis's factor.
            return new ProposedMotion(
                DeltaX * kX,
                DeltaY * kY,
                DeltaZ * kZ,
                (float)(DeltaYaw * kYaw));
        }

        public override string ToString()
        {
            return $"ProposedMotion(dx={DeltaX:F4}, dy={DeltaY:F4}, dz={DeltaZ:F4}, dyaw={DeltaYaw:F4})";
        }
    }
}
