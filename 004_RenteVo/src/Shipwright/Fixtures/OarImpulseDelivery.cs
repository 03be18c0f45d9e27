namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>
    /// How an awakened oar's stroke impulse is delivered. Spread delivers each stroke's
    /// impulse at the ship's center of mass.
    /// </summary>
    public static class OarImpulseDelivery
    {
        /// <summary>
        /// The active delivery mode.
        /// </summary>
        public static OarImpulseMode Mode = OarImpulseMode.Spread;

        /// <summary>
        /// A read of the shared static field, so a change to Mode takes effect at the next read.
        /// </summary>
        public static bool IsSpread => Mode == OarImpulseMode.Spread;
    }
}
