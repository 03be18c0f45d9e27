/*
 * Models the height (y-component) of a direction as it turns about a rotation axis, and reduces it
 * to C0 + Amp·cos(α − Phase). FromAxisDir builds the wave once from an axis and a direction.
 * Classify, TryGetCrossings and the RotationsUntil methods then answer rise and set questions
 * against a minimum height without rotating any vectors.
 */
using System;
using Vintagestory.API.MathTools;

namespace RenteVo.Celestial
{
    public readonly struct AltitudeWave
    {
        public readonly float C0;
        public readonly float Amp;
        public readonly float Phase;

        public AltitudeWave(float c0, float amp, float phase)
        {
            C0 = c0;
            Amp = amp;
            Phase = phase;
        }

        /// <summary>
        /// Expands Rodrigues' rotation of d by α about a, which assumes a is unit length: y(α) = c0
        /// + py·cos α + qy·sin α. Here py is the y of d's part perpendicular to a, and qy is the y
        /// of a × d. The pair folds into one cosine with amplitude √(py² + qy²), shifted by
        /// atan2(qy, py).
        /// </summary>
        public static AltitudeWave FromAxisDir(float ax, float ay, float az, float dx, float dy, float dz)
        {
            // c0 = (a·d) * a.y -- the height of d's component along a.
            float dot = ax * dx + ay * dy + az * dz;
            float c0 = ay * dot;
            float py = dy - c0;
            float qy = az * dx - ax * dz;
            float amp = MathF.Sqrt(py * py + qy * qy);
            float phase = MathF.Atan2(qy, py);
            return new AltitudeWave(c0, amp, phase);
        }

        public float AltitudeAt(float alpha) => C0 + Amp * MathF.Cos(alpha - Phase);

        public float MaxAltitude => C0 + Amp;
        public float MinAltitude => C0 - Amp;

        /// <summary>
        /// Amp is never negative, so Amp = 0 always gives Circumpolar or NeverRises, never
        /// RisesAndSets.
        /// </summary>
        public SkyVisibilityState Classify(float minY)
        {
            if (MinAltitude >= minY) return SkyVisibilityState.Circumpolar;
            if (MaxAltitude < minY) return SkyVisibilityState.NeverRises;
            return SkyVisibilityState.RisesAndSets;
        }

        public bool TryGetCrossings(float minY, out float alphaRise, out float alphaSet)
        {
            alphaRise = 0f;
            alphaSet = 0f;
            if (Classify(minY) != SkyVisibilityState.RisesAndSets) return false;
            // The peak sits at α = Phase, so the wave falls through minY at Phase + delta and
            // climbs back at Phase − delta. Amp is nonzero here because RisesAndSets needs Min <
            // minY ≤ Max, and the clamp only absorbs rounding. Example: C0 0, Amp 1, Phase 0 and
            // minY 0.5 give delta π/3, with the set at π/3 and the rise at −π/3.
            float delta = MathF.Acos(GameMath.Clamp((minY - C0) / Amp, -1f, 1f));
            alphaSet = Phase + delta;   // sets here..
            alphaRise = Phase - delta;  // ..comes back up here (mod 2π, implied)
            return true;
        }

        public float RotationsUntilSet(float alphaNow, float minY)
        {
            var state = Classify(minY);
            // A point that never rises counts as already set, and a circumpolar one never sets.
            // The wrap gives a forward fraction in [0, 1): setting at π/3, seen from α 0, is 1/6
            // of a rotation.
            if (state == SkyVisibilityState.NeverRises) return 0f;
            if (state == SkyVisibilityState.Circumpolar) return float.PositiveInfinity;
            TryGetCrossings(minY, out _, out float alphaSet);
            return GameMath.Mod(alphaSet - alphaNow, MathF.PI * 2f) / (MathF.PI * 2f);
        }

        public float RotationsUntilRise(float alphaNow, float minY)
        {
            // Mirrors RotationsUntilSet: a circumpolar point is up now, and one that never rises
            // waits forever.
            var state = Classify(minY);
            if (state == SkyVisibilityState.Circumpolar) return 0f;
            if (state == SkyVisibilityState.NeverRises) return float.PositiveInfinity;
            TryGetCrossings(minY, out float alphaRise, out _);
            return GameMath.Mod(alphaRise - alphaNow, MathF.PI * 2f) / (MathF.PI * 2f);
        }
    }
}
