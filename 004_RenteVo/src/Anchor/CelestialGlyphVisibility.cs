using System;
using System.Collections.Generic;
using RenteVo.Celestial;
using Vintagestory.API.MathTools;

#nullable enable

namespace RenteVo.Anchor
{
    /// <summary>
    /// The classifier the signature generator is constructed with: rejects glyphs whose
    /// constellation peaks below the configured min max-altitude at the anchor's latitude.
    /// </summary>
    public sealed class CelestialGlyphVisibility : IGlyphVisibilityClassifier
    {
        private readonly Func<string, float[]?> _centerDirLookup;
        private readonly float _minPeakY;

        public CelestialGlyphVisibility(Func<string, float[]?> centerDirLookup, float minMaxAltitudeDeg)
        {
            _centerDirLookup = centerDirLookup ?? throw new ArgumentNullException(nameof(centerDirLookup));
            // The altitude threshold becomes a sine, so it can be compared with the peak height
            // directly; for example 30 degrees gives 0.5.
            _minPeakY = MathF.Sin(minMaxAltitudeDeg * GameMath.DEG2RAD);
        }

        /// <summary>
        /// Looks up centre directions via <c>ConstellationRegistry.Get(code)?.CenterDir</c>.
        /// The registry is only touched when the lookup runs, not at construction.
        /// </summary>
        public static CelestialGlyphVisibility ForRegistry(float minMaxAltitudeDeg) =>
            new CelestialGlyphVisibility(
                code => ConstellationRegistry.Get(code)?.CenterDir,
                minMaxAltitudeDeg);

        public List<string> FilterVisible(double latitude, IReadOnlyList<string> alphabet)
        {
            var passed = new List<string>();
            if (alphabet == null || alphabet.Count == 0) return passed;

            // The forward vector is the celestial pole direction for this latitude, lying in the
            // Y-Z plane with X always 0.
            float theta = SkyMath.PoleTheta((float)latitude);
            float fX = 0.0f;
            float fY = -GameMath.Sin(theta);
            float fZ = GameMath.Cos(theta);

            foreach (string glyph in alphabet)
            {
                float[]? bdir = _centerDirLookup(glyph);
                // Glyphs with no known constellation direction, or a short one, are dropped rather
                // than treated as visible.
                if (bdir == null || bdir.Length < 3) continue;
                var wave = AltitudeWave.FromAxisDir(fX, fY, fZ,
                    bdir[0], bdir[1], bdir[2]);
                // The comparison is inclusive: a glyph whose peak sits exactly at the threshold
                // still passes.
                if (wave.MaxAltitude >= _minPeakY) passed.Add(glyph);
            }
            return passed;
        }
    }
}
