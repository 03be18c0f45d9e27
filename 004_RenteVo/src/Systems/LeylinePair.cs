namespace RenteVo.Systems
{
    /// <summary>Two neighbouring ley-line hotspots joined by a visible line (A is the lower of the two).</summary>
    public readonly record struct LeylinePair(double Ax, double Az, double Bx, double Bz)
    {
        /// <summary>The squared A-to-B length.</summary>
        public double DistanceSq => (Bx - Ax) * (Bx - Ax) + (Bz - Az) * (Bz - Az);
    }
}
