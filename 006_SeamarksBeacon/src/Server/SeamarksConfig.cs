using System;
using System.Collections.Generic;
using Seamarks.Beacon;
using Vintagestory.API.Common;

namespace Seamarks.Beacon.Server;

/// <summary>
/// Server config for the beacon tiers (ranges, falloff, fuel) and the accepted oils.
/// Stored as <see cref="FileName"/> and applied to the archetype statics.
/// </summary>
public class SeamarksConfig
{
    public const string FileName = "seamarksbeacons.json";

    /// <summary>Tuning of the flame tier.</summary>
    public TierTuning Fire = new TierTuning
    {
        RangeBonus = 700f,
        FalloffStartFraction = 0.8f,
        FuelBurnTimeMultiplier = 1f,
        MaxFuelHours = 24f,
    };

    /// <summary>Tuning of the oil range-lamp tier.</summary>
    public TierTuning OilLamp = new TierTuning
    {
        RangeBonus = 1000f,
        FalloffStartFraction = 0.8f,
        FuelHoursPerLitre = 6f,
        MaxFuelLitres = 4f,
    };

#pragma warning disable CA1819 // arrays for the editor's array-of-text editor
    /// <summary>Extra accepted oil codes beyond the built-in ones (exact block-code match,
    /// e.g. "seamarks:oil-perch-raw").</summary>
    public string[] ExtraOilCodes = Array.Empty<string>();

    /// <summary>Block codes never accepted as oil, even if their name matches (exact match).</summary>
    public string[] BlockedOilCodes = Array.Empty<string>();
#pragma warning restore CA1819

    /// <summary>Applies the oil codes and the per-tier tuning to the archetype statics.</summary>
    public void ApplyToArchetypes()
    {
        // Blank and malformed codes are dropped before the lists reach the archetypes.
        BeaconArchetypeData.ApplyOilCodes(ParseCodes(ExtraOilCodes), ParseCodes(BlockedOilCodes));
        BeaconArchetypeData.ApplyTuning(
            BeaconTier.Fire,
            MathF.Max(0f, Fire.RangeBonus),
            Math.Clamp(Fire.FalloffStartFraction, 0f, 0.99f),
            0f,
            MathF.Max(0f, Fire.MaxFuelHours),
            MathF.Max(0f, Fire.FuelBurnTimeMultiplier));
        // Negative config values clamp to 0 instead of producing negative fuel or range.
        float oilHoursPerLitre = MathF.Max(0f, OilLamp.FuelHoursPerLitre);
        float oilLitresCap = MathF.Max(0f, OilLamp.MaxFuelLitres);
        BeaconArchetypeData.ApplyTuning(
            BeaconTier.OilLamp,
            MathF.Max(0f, OilLamp.RangeBonus),
            Math.Clamp(OilLamp.FalloffStartFraction, 0f, 0.99f),
            oilHoursPerLitre,
            oilLitresCap * oilHoursPerLitre,
            0f);
    }

    private static AssetLocation[] ParseCodes(string[] codes)
    {
        if (codes == null)
        {
            return Array.Empty<AssetLocation>();
        }
        var list = new List<AssetLocation>(codes.Length);
        foreach (string code in codes)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                continue;
            }
            // Trimmed so stray spaces in the JSON still match block codes exactly.
            try { list.Add(new AssetLocation(code.Trim())); }
            catch (Exception) { } // Malformed code: skip it rather than crash the config load.
        }
        return list.ToArray();
    }

    public class TierTuning
    {
        /// <summary>Range extension of the beam's falloff tail (no physics).</summary>
        public float RangeBonus;
        /// <summary>Falloff tail starts at this fraction of the max range.</summary>
        public float FalloffStartFraction;
        /// <summary>Hours of burn per litre of oil.</summary>
        public float FuelHoursPerLitre;
        /// <summary>Cap on loadable oil in litres.</summary>
        public float MaxFuelLitres;
        /// <summary>Multiplier on the fuel's burn time.</summary>
        public float FuelBurnTimeMultiplier;
        /// <summary>Game-hours of fuel the tier holds at most.</summary>
        public float MaxFuelHours;
    }
}
