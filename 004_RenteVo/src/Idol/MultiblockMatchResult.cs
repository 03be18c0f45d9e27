namespace RenteVo.Idol
{
    /// <summary>
    /// Which segment of a manifest a carving matches, at which quarter-turn, and how far along its
    /// wireframe steps (1 novice .. 4 master; 0 = no match).
    /// </summary>
    public sealed class MultiblockMatchResult
    {
        public static readonly MultiblockMatchResult NoMatch = new MultiblockMatchResult("", -1, 0);

        public string SubcomponentId { get; }
        public int Rotation { get; }
        public int WireframeStep { get; }
        public bool HasMatch => WireframeStep > 0 && !string.IsNullOrEmpty(SubcomponentId);

        public MultiblockMatchResult(string subcomponentId, int rotation, int wireframeStep)
        {
            SubcomponentId = subcomponentId ?? "";
            Rotation = rotation;
            WireframeStep = wireframeStep;
        }
    }
}
