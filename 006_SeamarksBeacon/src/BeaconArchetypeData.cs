/*
 * Holds the process-wide table of beacon tier settings and the rules that turn those settings into
 * fuel, plate and prism values. ByTier is a static array indexed by the integer value of a
 * BeaconTier. ApplyTuning and ApplyOilCodes overwrite that static state for every later reader, so
 * they need to run before beacons read their archetype. AcceptsFuel and SolidFuelHours decide what
 * a lamp can burn. PlateRangeBonus feeds the range sum that BeaconVisibility.MaxRange builds.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Seamarks.Beacon
{
    /// <summary>
    /// A readonly struct, so a tier's values are changed only by replacing the whole element in
    /// ByTier, as ApplyTuning does.
    /// </summary>
    public readonly struct BeaconArchetypeData
    {
        /// <summary>Converts a fuel's burn time in seconds to lamp-hours: 1s of burn
        /// time equals 1/32 of a burn hour, times the archetype's
        /// <see cref="FuelBurnTimeMultiplier"/>.</summary>
        private const float FireFuelBurnHoursPerSecond = 1 / 32f;

        /// <summary>
        /// TierFromVariantCode matches against this value with a case-sensitive ordinal comparison.
        /// </summary>
        public required string VariantCode { get; init; }

        /// <summary>
        /// BeaconVisibility.MaxRange adds this to the beacon's height above sea level before taking
        /// the square root.
        /// </summary>
        public required float TowerHeightBonus { get; init; }
        /// <summary>
        /// BeaconVisibility.MaxRange adds this to the plate and prism bonuses to get the flat range
        /// bonus.
        /// </summary>
        public required float BaseIntensityRangeBonus { get; init; }

        public required float ColorR { get; init; }
        public required float ColorG { get; init; }
        public required float ColorB { get; init; }

        public required float BlipSize { get; init; }
        public required float BlipOffsetX { get; init; }
        public required float BlipOffsetY { get; init; }
        public required float BlipOffsetZ { get; init; }

        /// <summary>
        /// An empty array makes AcceptsFuel reject every stack, including stacks that match the
        /// extra oil codes.
        /// </summary>
        public required string[] FuelPathKeywords { get; init; }
        public required float FuelHoursPerLitre { get; init; }
        public required float MaxFuelHours { get; init; }

        /// <summary>Multiplier applied to the burn-time-to-burn-hours rate
        /// (<see cref="FireFuelBurnHoursPerSecond"/>): 1 for the fire lamp, 0 where
        /// solid fuel yields no hours.</summary>
        public required float FuelBurnTimeMultiplier { get; init; }

        /// <summary>Whether this archetype also accepts a held item as fuel on ignite:
        /// true for the plain fire lamp, false for the oil lamp.</summary>
        public required bool AcceptsHeldItemFuel { get; init; }

        public required int MaxPlates { get; init; }
        /// <summary>
        /// Indexed by the integer value of PlateMetal, so every metal value needs an entry here or
        /// PlateRangeBonus throws. The fire tier's three zeros give no bonus for any metal.
        /// </summary>
        public required float[] PlateRangeBonusPerPlateByMetal { get; init; }

        /// <summary>
        /// MaxRange adds this only when the beacon has a prism.
        /// </summary>
        public required float PrismRangeBonus { get; init; }
        // BeamProfile.None = a plain omnidirectional beacon (the fire tier).
        public required BeamProfile Beam { get; init; }

        /// <summary>Fraction of the range at which a beacon's light levels start
        /// their smooth ramp back down. Identical for every tier by default.</summary>
        public required float FalloffStartFraction { get; init; }

        /// <summary>
        /// Overwrites one tier's tunable defaults with configured values.
        /// </summary>
        public static void ApplyTuning(
            BeaconTier tier,
            float rangeBonus,
            float falloffStartFraction,
            float fuelHoursPerLitre,
            float maxFuelHours,
            float fuelBurnTimeMultiplier)
        {
            // `with` copies the stored struct with five values replaced, and the copy is written
            // back into the same slot. Values that are not named here keep their built-in
            // defaults.
            int i = (int)tier;
            ByTier[i] = ByTier[i] with
            {
                BaseIntensityRangeBonus = rangeBonus,
                FuelHoursPerLitre = fuelHoursPerLitre,
                MaxFuelHours = maxFuelHours,
                FuelBurnTimeMultiplier = fuelBurnTimeMultiplier,
                FalloffStartFraction = falloffStartFraction
            };
        }

        public static BeaconTier TierFromVariantCode(string variantCode)
        {
            // Scans the table in tier order and returns the first tier whose VariantCode equals
            // the argument exactly.
            for (int i = 0; i < ByTier.Length; i++)
            {
                if (ByTier[i].VariantCode == variantCode)
                {
                    return (BeaconTier)i;
                }
            }
            // An unknown or null code falls back to the fire tier instead of throwing.
            return BeaconTier.Fire;
        }

        /// <summary>
        /// The entry order must match the numeric BeaconTier values, because lookups cast the tier
        /// to an index and TierFromVariantCode casts the index back to a tier.
        /// </summary>
        public static readonly BeaconArchetypeData[] ByTier = new BeaconArchetypeData[]
        {
            new BeaconArchetypeData
            {
                VariantCode = "fire",
                TowerHeightBonus = 4f,
                BaseIntensityRangeBonus = 700f,
                ColorR = 1f, ColorG = 0.55f, ColorB = 0.2f,
                BlipSize = 3f, BlipOffsetX = 1f, BlipOffsetY = 1.25f, BlipOffsetZ = 1f,
                FuelPathKeywords = Array.Empty<string>(),
                FuelHoursPerLitre = 0f,
                MaxFuelHours = 24f,
                FuelBurnTimeMultiplier = 1f,
                AcceptsHeldItemFuel = true,
                MaxPlates = 0,
                PlateRangeBonusPerPlateByMetal = new float[3],
                PrismRangeBonus = 0f,
                Beam = BeamProfile.None,
                FalloffStartFraction = 0.8f
            },
            new BeaconArchetypeData
            {
                VariantCode = "oillamp",
                TowerHeightBonus = 10f,
                BaseIntensityRangeBonus = 1000f,
                ColorR = 1f, ColorG = 0.9f, ColorB = 0.65f,
                BlipSize = 5f, BlipOffsetX = 0.5f, BlipOffsetY = 0.5f, BlipOffsetZ = 0.5f,
                FuelPathKeywords = new[] { "oilportion" },
                FuelHoursPerLitre = 6f,
                MaxFuelHours = 24f,
                FuelBurnTimeMultiplier = 0,
                AcceptsHeldItemFuel = false,
                MaxPlates = 4,
                PlateRangeBonusPerPlateByMetal = new float[]
                {
                    110f, // Iron
                    150f, // Copper
                    250f  // Silver
                },
                PrismRangeBonus = 500f,
                Beam = new BeamProfile
                {
                    Directional = true,
                    Pattern = BeamPattern.Rotating,
                    RotationPeriodHours = 0.15f,
                    Focused = new BeamShape
                        {
                            LengthBlocks = 128f,
                            NearRadiusBlocks = 0.2f,
                            FarRadiusBlocks = 11f,
                            HorizontalScale = 1.6f,
                            VerticalScale = 0.23f,
                            RadialBands = 9.56f,
                            CoreRadiusFraction = 0.28f,
                            RadialSoftness = 1.5f,
                            LengthFadePow = 0.81f,
                            HaloIntensity = 0.16f,
                            CoreIntensity = 0.12f
                        },
                        Unfocused = new BeamShape
                        {
                            LengthBlocks = 99.76f,
                            NearRadiusBlocks = 0.2f,
                            FarRadiusBlocks = 10.4f,
                            HorizontalScale = 1.32f,
                            VerticalScale = 1.331f,
                            RadialBands = 6.76f,
                            CoreRadiusFraction = 0.23f,
                            RadialSoftness = 2.252f,
                            LengthFadePow = 4f,
                            HaloIntensity = 0.08f,
                            CoreIntensity = 0.03f
                        }
                },
                FalloffStartFraction = 0.8f
            }
        };

        // Extra oil codes accepted as fuel and codes excluded from fuel entirely;
        // empty arrays = keyword matching only, no blacklist.
        public static void ApplyOilCodes(AssetLocation[] extra, AssetLocation[] blocked)
        {
            // Both lists are shared by all tiers, and each call replaces them whole rather than
            // adding to them.
            extraOilCodes = extra;
            blockedOilCodes = blocked;
        }

        /// <summary>
        /// Before ApplyOilCodes runs, no extra codes are accepted and nothing is blocked, so only
        /// keyword matching applies.
        /// </summary>
        private static AssetLocation[] extraOilCodes = Array.Empty<AssetLocation>();
        private static AssetLocation[] blockedOilCodes = Array.Empty<AssetLocation>();

        /// <summary>
        /// Whether a stack is fuel for this archetype: not blocked, a containable
        /// liquid, and matching one of the fuel keywords or extra oil codes.
        /// </summary>
        public bool AcceptsFuel(ItemStack stack)
        {
            // Tiers with no keywords, such as fire, take no liquid fuel at all.
            if (FuelPathKeywords.Length == 0)
            {
                return false;
            }
            // A null stack, a null collectible or a null code is rejected.
            AssetLocation code = stack?.Collectible?.Code;
            if (code == null)
            {
                return false;
            }
            // The block list is checked before anything else can accept the stack, so a blocked
            // code loses even if it contains a keyword or matches an extra code.
            foreach (AssetLocation blocked in blockedOilCodes)
            {
                if (WildcardUtil.Match(blocked, code))
                {
                    return false;
                }
            }
            // A stack without liquid-container properties, or whose properties mark it as not
            // containable, is rejected before any name matching.
            WaterTightContainableProps? props = BlockLiquidContainerBase.GetContainableProps(stack);
            bool containerIsClosed = props == null || !props.Containable;
            if (containerIsClosed)
            {
                return false;
            }
            foreach (string keyword in FuelPathKeywords)
            {
                // Case-insensitive substring match on the path only, ignoring the domain. For
                // example, any path that contains "oilportion" passes for the oil lamp.
                if (code.Path.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            // Extra codes are wildcard patterns and are consulted only when no keyword matched.
            foreach (AssetLocation extra in extraOilCodes)
            {
                if (WildcardUtil.Match(extra, code))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Lamp-hours from one stack's combustible burn duration, scaled by
        /// <see cref="FireFuelBurnHoursPerSecond"/> and
        /// <see cref="FuelBurnTimeMultiplier"/>; 0 when the stack doesn't burn.</summary>
        public float SolidFuelHours(ItemStack stack)
        {
            // A missing stack, collectible or combustible properties counts as zero burn time.
            float duration = stack?.Collectible?.CombustibleProps?.BurnDuration ?? 0f;
            if (duration <= 0f)
            {
                return 0f;
            }
            // Worked example: a burn duration of 40 gives 40 × 1/32 × 1 = 1.25 hours for the fire
            // tier. The oil lamp's multiplier of 0 makes any solid fuel worth 0 hours.
            return duration * FireFuelBurnHoursPerSecond * FuelBurnTimeMultiplier;
        }

        public float PlateRangeBonus(PlateMetal metal, int plateCount)
        {
            if (plateCount <= 0)
            {
                return 0f;
            }
            // The bonus grows with the square root of the plate count, so each extra plate adds
            // less. Four silver plates give 250 × √4 = 500, while one copper plate gives 150.
            return PlateRangeBonusPerPlateByMetal[(int)metal] * MathF.Sqrt(plateCount);
        }
    }
}
