using System;
using System.Collections.Generic;
using System.Globalization;
using ProtoBuf;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Seamarks.Beacon
{
    /// <summary>
    /// Beacon state as shared with clients and saved; the protobuf member numbers are the wire
    /// format and must never be renumbered or reused.
    /// </summary>
    [ProtoContract]
    public sealed class BeaconInfo
    {
        // Proto contract: add new members with fresh numbers and defaults so
        // old blobs still deserialize and never get a zeroed beam.
        public const int DefaultBeamCount = 1;
        public const float DefaultBeamWidthDeg = 16f;

        private BlockPos? pos;

        [ProtoMember(1)]
        public BeaconPosRef PosRef { get; set; } = new();

        [ProtoMember(2)]
        public BeaconTier Tier { get; set; }

        [ProtoMember(3)]
        public double IgnitedAtTotalHours { get; set; } = -1;

        [ProtoMember(4)]
        public float FuelHoursAtIgnition { get; set; }

        [ProtoMember(5)]
        public int PlateCount { get; set; }

        [ProtoMember(6)]
        public bool MechanicalActive { get; set; }

        [ProtoMember(7)]
        public PlateMetal PlateMetal { get; set; }

        [ProtoMember(8)]
        public bool HasPrism { get; set; }

        [ProtoMember(9)]
        public float HeadingRad { get; set; }

        // The beam's settings travel on the beacon info like
        // mechanical/plates/heading.
        [ProtoMember(10)]
        public int BeamCount { get; set; } = DefaultBeamCount;

        /// <summary>
        /// Values from protobuf replace these initializers only when they were actually written, so
        /// data saved before field 11 existed still gets 16 degrees.
        /// </summary>
        [ProtoMember(11)]
        public float BeamWidthDeg { get; set; } = DefaultBeamWidthDeg;

        /// <summary>Packed sRGB (RRGGBB) per beam - -1 (or a short/missing array)
        /// means the tier default.</summary>
        [ProtoMember(12)]
        public int[]? BeamColors { get; set; }

        /// <summary>Angular width in degrees per beam - 0 (or a short/missing array)
        /// means the shared <see cref="BeamWidthDeg"/>.</summary>
        [ProtoMember(13)]
        public float[]? BeamWidthsDeg { get; set; }

        /// <summary>The lamp's angular width in degrees for a given beam -
        /// the per-beam value when set, the shared <see cref="BeamWidthDeg"/>
        /// otherwise.</summary>
        public float BeamWidthDegOf(int beamIndex)
        {
            float[]? widths = BeamWidthsDeg;
            // A missing, short or non-positive entry falls back to the shared width, so arrays
            // only need to be as long as the highest beam set.
            if (widths != null && beamIndex >= 0 && beamIndex < widths.Length && widths[beamIndex] > 0f)
            {
                return widths[beamIndex];
            }
            return BeamWidthDeg;
        }

        public BlockPos Pos
        {
            // The position is rebuilt lazily from PosRef and cached; the setter keeps both in
            // step, so PosRef should not be changed directly after Pos has been read.
            get => pos ??= PosRef.ToBlockPos();
            set
            {
                pos = value;
                PosRef = BeaconPosRef.From(value);
            }
        }

        public bool IsBurning(double nowTotalHours)
        {
            // The burn window is half-open: the lamp is lit for nowTotalHours in [ignition,
            // ignition + fuel). With zero fuel it is never burning.
            return IgnitedAtTotalHours >= 0
                && nowTotalHours - IgnitedAtTotalHours < FuelHoursAtIgnition;
        }
    }

    public static class BeaconVisibility
    {
        public const float RangeConstant = 6f;

        /// <summary>Directional beacons: the tight cone comes to full brightness
        /// this far up the beam, and only the broad outer shell ramps up beyond
        /// it.</summary>
        private const float DirectionalBeamFullBrightFraction = 0.78f;

        /// <summary>
        /// Range within which a directional beacon's close-range glare applies.
        /// </summary>
        public const float CloseRangeBlocks = 30f;

        /// <summary>Full angular width of the close-range glare arc around the
        /// source heading (60 degrees each side).</summary>
        public const float CloseGlareArcDeg = 120f;
        private const float CloseGlareFullBrightFraction = 0.7f;

        /// <summary>
        /// Sighting range from the sea-level-relative heights of the light and
        /// the observer, plus the light's intensity bonus.
        /// </summary>
        public static float MaxRange(float lightHeightAboveSeaLevel, float observerHeightAboveSeaLevel, float intensityRangeBonus)
        {
            // Heights below sea level count as zero, so the square root never sees a negative
            // value.
            float lightTop = MathF.Max(0f, lightHeightAboveSeaLevel);
            float observerTop = MathF.Max(0f, observerHeightAboveSeaLevel);
            // Geometric horizon range plus a flat bonus. Example: light at 16 and observer at 4
            // gives 6*(4+2)=36, plus a bonus of 1000 gives 1036 blocks.
            return RangeConstant * (MathF.Sqrt(lightTop) + MathF.Sqrt(observerTop)) + intensityRangeBonus;
        }

        /// <summary>
        /// Range for an observer standing at sea level.
        /// </summary>
        public static float MaxRange(BeaconInfo info, float seaLevel) => MaxRange(info, (int)seaLevel, 0f);

        /// <summary>
        /// The tier's tower height lifts the light; its intensity, the fitted plates and the prism
        /// add to the range.
        /// </summary>
        public static float MaxRange(BeaconInfo info, int seaLevel, float observerHeightAboveSea)
        {
            BeaconArchetypeData archetype = BeaconArchetypeData.ByTier[(int)info.Tier];
            float bonus = archetype.BaseIntensityRangeBonus
                + archetype.PlateRangeBonus(info.PlateMetal, info.PlateCount)
                + (info.HasPrism ? archetype.PrismRangeBonus : 0f);
            return MaxRange(info.Pos.Y - seaLevel + archetype.TowerHeightBonus, observerHeightAboveSea, bonus);
        }

        /// <summary>
        /// 0..1 proximity glare for a directional beacon: full brightness
        /// straight ahead within the glare arc around the source heading,
        /// feathering to nothing at both the arc edge and
        /// <see cref="CloseRangeBlocks"/>.
        /// </summary>
        public static float CloseGlareFactor(BeaconInfo info, Vec3d observerPos, float headingRad, double dist)
        {
            if (dist >= CloseRangeBlocks)
            {
                return 0f;
            }
            double dx = observerPos.X - info.Pos.X;
            double dz = observerPos.Z - info.Pos.Z;
            // Atan2(dx, dz) measures the bearing from +Z toward +X, so headingRad has to use the
            // same convention or the glare arc ends up rotated.
            float bearingToObserver = (float)Math.Atan2(dx, dz);
            float offAxis = MathF.Abs(GameMath.AngleRadDistance(headingRad, bearingToObserver));
            float arc = CloseGlareArcDeg * 0.5f * MathF.PI / 180f;
            if (offAxis >= arc)
            {
                return 0f;
            }
            // Glare stays at full strength within 70% of the half-arc (42 of 60 degrees), then
            // eases to 0 at 60 degrees.
            float fullEdge = arc * CloseGlareFullBrightFraction;
            float anglePress = offAxis <= fullEdge ? 1f : GameMath.SmoothStep(1f - (offAxis - fullEdge) / (arc - fullEdge));
            // Distance glare eases from 1 at the lamp to 0 at 30 blocks; the result is the product
            // of the angle and distance factors.
            float distPress = GameMath.SmoothStep(1f - (float)(dist / CloseRangeBlocks));
            return anglePress * distPress;
        }
    }

    /// <summary>
    /// Per-beam color for a beacon, packed as RRGGBB in one int (-1 = use the
    /// tier's own <see cref="BeaconArchetypeData"/> color). Lives on
    /// <see cref="BeaconInfo"/> like every other beam setting.
    /// </summary>
    public static class BeamColor
    {
        /// <summary>Packed value meaning "not set - fall back to the tier's color
        /// in <see cref="BeaconArchetypeData"/>".</summary>
        public const int TierDefault = -1;

        public static int Pack(int r, int g, int b)
        {
            // Each channel is masked to 8 bits, so out-of-range inputs wrap instead of spilling
            // into the neighbouring channel.
            return ((r & 255) << 16) | ((g & 255) << 8) | (b & 255);
        }

        /// <summary>Resolves one beam's packed color to floats in [0,1] (shader
        /// ready), falling back to the tier color when unset/short.</summary>
        public static void Resolve(BeaconInfo info, int beamIndex, in BeaconArchetypeData archetype, out float r, out float g, out float b)
        {
            int[]? colors = info.BeamColors;
            // Negative entries, including TierDefault, and missing indexes fall through to the
            // tier colour.
            if (colors != null && beamIndex >= 0 && beamIndex < colors.Length && colors[beamIndex] >= 0)
            {
                int packed = colors[beamIndex];
                r = ((packed >> 16) & 255) / 255f;
                g = ((packed >> 8) & 255) / 255f;
                b = (packed & 255) / 255f;
                return;
            }
            r = archetype.ColorR;
            g = archetype.ColorG;
            b = archetype.ColorB;
        }

        private static readonly Dictionary<string, int> Named = new()
        {
            ["white"] = Pack(255, 255, 255),
            ["warm"] = Pack(255, 229, 166),
            ["amber"] = Pack(255, 191, 64),
            ["yellow"] = Pack(255, 224, 64),
            ["orange"] = Pack(255, 128, 32),
            ["red"] = Pack(255, 48, 48),
            ["pink"] = Pack(255, 128, 192),
            ["magenta"] = Pack(255, 64, 255),
            ["purple"] = Pack(160, 64, 255),
            ["blue"] = Pack(64, 96, 255),
            ["cyan"] = Pack(64, 255, 255),
            ["green"] = Pack(48, 255, 64)
        };

        /// <summary>Parses a color name (red, orange, cyan...), a hex code with
        /// or without a leading '#' (ff8800), or 'reset' (= tier default) into a
        /// packed value. Returns false when it can't be read.</summary>
        public static bool TryParse(string? text, out int packed)
        {
            packed = TierDefault;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string normalized = text.Trim().ToLowerInvariant();
            if (normalized is "reset" or "default" or "tier")
            {
                packed = TierDefault;
                return true;
            }
            if (Named.TryGetValue(normalized, out packed))
            {
                return true;
            }
            // The length check before parsing prevents a '-' sign or short input from being read;
            // masking keeps the result non-negative, so a parsed colour can never be mistaken for
            // TierDefault.
            string hex = normalized.StartsWith('#') ? normalized[1..] : normalized;
            if (hex.Length == 6 && int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int value))
            {
                packed = value & 0xFFFFFF;
                return true;
            }
            return false;
        }

        public static string Describe(int packed)
        {
            return packed < 0 ? "tier default" : $"#{packed & 0xFFFFFF:x6}";
        }
    }
}
