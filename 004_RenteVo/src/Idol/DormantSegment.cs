namespace RenteVo.Idol
{
    /// <summary>
    /// One stashed segment of a popped multiblock assembly: its offset from the anchor, voxel
    /// cuboids, material codes and segment id.
    /// </summary>
    public sealed class DormantSegment
    {
        public int Dx { get; init; }
        public int Dy { get; init; }
        public int Dz { get; init; }
        public uint[] Cuboids { get; init; }
        public string[] MaterialCodes { get; init; }
        public string SubcomponentId { get; init; } = "";
    }
}
