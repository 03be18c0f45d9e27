namespace RenteVo.Shipwright.Util
{
    /// <summary>How much water a hull displaces (in blocks, fractional at the waterline) and how many solid blocks it has.</summary>
    public readonly struct HullVolumeResult
    {
        public double DisplacedVolumeBlocks { get; }
        public int SolidBlockCount { get; }

        public HullVolumeResult(double displacedVolumeBlocks, int solidBlockCount)
        {
            DisplacedVolumeBlocks = displacedVolumeBlocks;
            SolidBlockCount = solidBlockCount;
        }
    }
}
