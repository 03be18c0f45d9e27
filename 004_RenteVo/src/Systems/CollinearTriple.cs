namespace RenteVo.Systems
{
    /// <summary>Two outer lanterns A and B in a line through the inner one, along Axis (0 X, 1 Y, 2 Z).</summary>
    public readonly record struct CollinearTriple((int X, int Y, int Z) A, (int X, int Y, int Z) Mid, (int X, int Y, int Z) B, int Axis)
    {
        public (int, int, int) Center => Mid;
    }
}
