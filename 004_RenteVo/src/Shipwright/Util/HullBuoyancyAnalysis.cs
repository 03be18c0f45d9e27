/*
 * Plain mutable container that HullBuoyancyAnalyzer.Analyze fills with the mass, displacement and
 * flotation figures for one hull, including the per-row displacement read by the waterline solver.
 */
using System.Collections.Generic;

namespace RenteVo.Shipwright.Util
{
    public sealed class HullBuoyancyAnalysis
    {
        public bool Floats;
        public double Ratio;
        public double CorrectedMassKg;
        public double MaxDisplacementM3;
        public double MaxLiftKg;
        public double EngineMassKg;
        public double ChiselMassCorrectionKg;
        public double SolidEnvelopeM3;
        public double ChiselDispCorrectionM3;
        public int SealedCavityCellCount;
        public double BoostedCavityDisplacementM3;
        public int SolidCellCount;
        public int ChiselBeCount;
        public int SizeY;
        /// <summary>
        /// Indexed by local row from the volume's bottom; it starts as an empty array, so readers
        /// never see null.
        /// </summary>
        public double[] RowDisplacementM3 = System.Array.Empty<double>();
        public Dictionary<string, double> MassByMaterialKg = new Dictionary<string, double>();
    }
}
