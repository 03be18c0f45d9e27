using System.Collections.Generic;

namespace RenteVo.Systems
{
    /// <summary>What a ritual's site must offer; null or Any leaves a check out.</summary>
    public struct SiteRequirement
    {
        public float? MinLeyLineIntensity { get; set; }
        public MoonPhase RequiredMoonPhase { get; set; }
        public TimeOfDay RequiredTimeOfDay { get; set; }
        public float? MinTemperatureC { get; set; }
        public float? MaxTemperatureC { get; set; }
        public IReadOnlyList<string> RequiredNearbyBlocks { get; set; }
    }
}
