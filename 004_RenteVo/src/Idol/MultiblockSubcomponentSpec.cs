namespace RenteVo.Idol
{
    /// <summary>
    /// One segment of a multiblock idol: its id, the idol template carved there, and its block
    /// offset from the manifest's anchor segment (before rotation).
    /// </summary>
    public sealed class MultiblockSubcomponentSpec
    {
        public string Id { get; set; } = "";
        public string TemplateId { get; set; } = "";
        public int Dx { get; set; }
        public int Dy { get; set; }
        public int Dz { get; set; }
    }
}
