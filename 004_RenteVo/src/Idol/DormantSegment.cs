namespace RenteVo.Idol
{
    /// <summary>
    /// One stashed segment of a popped multiblock assembly: its offset from the anchor, voxel
    /// cuboids, material codes and segment id.
    /// </summary>
    public sealed class DormantSegment
    {
        public int Dx { get; set; }
        public int Dy { get; set; }
        public int Dz { get; set; }
        public uint[] Cuboids { get; set; }
        public string[] MaterialCodes { get; set; }
        public string SubcomponentId { get; set; } = "";
    }
}
