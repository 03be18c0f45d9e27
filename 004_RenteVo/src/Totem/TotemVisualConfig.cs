using System;
using Vintagestory.API.MathTools;

namespace RenteVo.Totem
{
    /// <summary>
    /// Shared visual configuration for totem particle effects and glow blending.
    /// Centralizes color mappings and blending constants used by both nearby totems
    /// and altar boundary rendering.
    /// </summary>
    public static class TotemVisualConfig
    {
        // ---------------------------------------------------------------------------
        // Particle color mapping (packed ARGB int)
        // ---------------------------------------------------------------------------

        /// <summary>Minimum fraction of full glow brightness at any charge ratio > 0.</summary>
        public const float MIN_CHARGE_GLOW_FRACTION = 0.15f;

        /// <summary>Charge ratio below which particles sputter (belief guttering).</summary>
        public const float SPUTTER_THRESHOLD = 0.25f;

        /// <summary>Interval multiplier at maximum sputter.</summary>
        public const float SPUTTER_INTERVAL_MULTIPLIER = 3.0f;

        /// <summary>
        /// Alpha 200 is the full-strength accent. The boundary variants below reuse the same RGB
        /// values at alpha 165.
        /// </summary>
        private static readonly int ColorIronfang = ColorUtil.ColorFromRgba(110, 110, 190, 200);
        private static readonly int ColorBarkskin = ColorUtil.ColorFromRgba(70, 120, 170, 200);
        private static readonly int ColorFletchwind = ColorUtil.ColorFromRgba(190, 180, 70, 200);
        private static readonly int ColorTimbersaw = ColorUtil.ColorFromRgba(80, 165, 100, 200);
        private static readonly int ColorStoneshear = ColorUtil.ColorFromRgba(120, 190, 200, 200);
        private static readonly int ColorDefault = ColorUtil.ColorFromRgba(200, 170, 230, 200);

        /// <summary>
        /// Resolves an accent particle color (packed ARGB) for the given totem type.
        /// Returns a neutral purple accent for unknown types.
        /// </summary>
        public static int GetParticleColor(string totemTypeId)
        {
            if (string.IsNullOrEmpty(totemTypeId)) return ColorDefault;

            // Matching is case-insensitive. Any ID not listed gets the neutral default, including
            // a typo.
            return totemTypeId.ToLowerInvariant() switch
            {
                "ironfang"   => ColorIronfang,
                "barkskin"   => ColorBarkskin,
                "fletchwind" => ColorFletchwind,
                "timbersaw"  => ColorTimbersaw,
                "stoneshear" => ColorStoneshear,
                _            => ColorDefault
            };
        }

        /// <summary>
        /// Boundary aura colors at 65% opacity (alpha=165), making the altar edge
        /// readable as "weaker source" without overpowering nearby totem glow.
        /// </summary>
        private static readonly int ColorBoundaryIronfang = ColorUtil.ColorFromRgba(110, 110, 190, 165);
        private static readonly int ColorBoundaryBarkskin = ColorUtil.ColorFromRgba(70, 120, 170, 165);
        private static readonly int ColorBoundaryFletchwind = ColorUtil.ColorFromRgba(190, 180, 70, 165);
        private static readonly int ColorBoundaryTimbersaw = ColorUtil.ColorFromRgba(80, 165, 100, 165);
        private static readonly int ColorBoundaryStoneshear = ColorUtil.ColorFromRgba(120, 190, 200, 165);
        private static readonly int ColorBoundaryDefault = ColorUtil.ColorFromRgba(200, 170, 230, 165);

        /// <summary>
        /// Resolves the boundary particle color (packed ARGB) for the given totem type.
        /// Returns the 65% alpha version of the corresponding nearby totem accent.
        /// A null or empty type ID yields the full-alpha default accent.
        /// </summary>
        public static int GetBoundaryParticleColor(string totemTypeId)
        {
            // Only null or empty hits this full-alpha default. An unrecognised non-empty ID gets
            // the 165-alpha default below.
            if (string.IsNullOrEmpty(totemTypeId)) return ColorDefault;

            return totemTypeId.ToLowerInvariant() switch
            {
                "ironfang"   => ColorBoundaryIronfang,
                "barkskin"   => ColorBoundaryBarkskin,
                "fletchwind" => ColorBoundaryFletchwind,
                "timbersaw"  => ColorBoundaryTimbersaw,
                "stoneshear" => ColorBoundaryStoneshear,
                _            => ColorBoundaryDefault
            };
        }

        // ---------------------------------------------------------------------------
        // Light emission HSV configs (byte HSV)
        // ---------------------------------------------------------------------------

        /// <summary>
        /// Returns the light emission HSV bytes for a totem type. Returns null
        /// for unknown types.
        /// </summary>
        public static byte[] GetDefaultLightHsv(string totemTypeId)
        {
            // Null means there is no per-type light for this ID. Callers must handle null for
            // unknown IDs as well as for empty input.
            if (string.IsNullOrEmpty(totemTypeId)) return null;

            // A fresh array is allocated on every call, so a caller may modify the result without
            // affecting later calls.
            return totemTypeId.ToLowerInvariant() switch
            {
                "ironfang"   => new byte[]{ 1, 5, 26 },
                "barkskin"   => new byte[]{ 5, 4, 24 },
                "fletchwind" => new byte[]{ 35, 5, 26 },
                "timbersaw"  => new byte[]{ 20, 5, 24 },
                "stoneshear" => new byte[]{ 11, 4, 26 },
                _            => null
            };
        }

        // ---------------------------------------------------------------------------
        // Glow brightness blending
        // ---------------------------------------------------------------------------

        /// <summary>
        /// Computes the brightness fraction of full nearby glow based on belief charge ratio.
        /// Full charge (1.0) → 1.0 brightness. Zero charge (0.0) → MIN_CHARGE_GLOW_FRACTION.
        /// Between: linear interpolation from MIN → 1.0.
        /// </summary>
        public static float GetGlowBrightnessFraction(float chargeRatio)
        {
            // Inputs above 1 or below 0 are clamped, so an out-of-range ratio never goes past the
            // 1.0 or 0.15 ends.
            if (chargeRatio >= 1.0f) return 1.0f;
            if (chargeRatio <= 0.0f) return MIN_CHARGE_GLOW_FRACTION;

            // Worked example: a ratio of 0.5 gives 0.15 + 0.85 × 0.5 = 0.575.
            return MIN_CHARGE_GLOW_FRACTION
                 + (1.0f - MIN_CHARGE_GLOW_FRACTION) * chargeRatio;
        }

        /// <summary>
        /// Computes the fraction of full particle density for sputter mode.
        /// Full charge (>= SPUTTER_THRESHOLD) → 1.0. Near zero (0.0) → 0.4.
        /// Between 0.0 and SPUTTER_THRESHOLD: linear from 0.4 → 1.0.
        /// </summary>
        public static float GetParticleCountFraction(float chargeRatio)
        {
            // Particle count only starts dropping below the sputter threshold, while glow dims
            // across the whole 0–1 range.
            if (chargeRatio >= SPUTTER_THRESHOLD) return 1.0f;
            if (chargeRatio <= 0.0f) return 0.4f;

            // Worked example: a ratio of 0.125 gives t = 0.5, so 0.4 + 0.6 × 0.5 = 0.7 of full
            // density.
            float t = chargeRatio / SPUTTER_THRESHOLD;
            return 0.4f + 0.6f * t;
        }
    }
}
