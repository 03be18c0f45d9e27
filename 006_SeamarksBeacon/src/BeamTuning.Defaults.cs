namespace Seamarks.Beacon;

public static partial class BeamTuning
{
    /// <summary>
    /// Puts every knob back to its default: both looks are seeded from the directional tier's beam
    /// shapes, and the geometry is marked for a rebuild.
    /// </summary>
    public static void Reset()
    {
        foreach (BeaconArchetypeData archetype in BeaconArchetypeData.ByTier)
        {
            if (archetype.Beam.Directional)
            {
                Focused.Seed(archetype.Beam.Focused);
                Unfocused.Seed(archetype.Beam.Unfocused);
            }
        }
        OcclusionSoftness = 0.05f;
        FogScale = 20f;
        DayFadeLow = 0.35f;
        DayFadeHigh = 0.75f;
        LodStartBlocks = 200f;
        LodEndBlocks = 400f;
        PointLightOffset = 8f;
        PointLightBrightness = 12f;
        PointLightRange = 32f;
        PointLightDownPitch = 20f;
        DustPerTick = 2f;
        DustMinSize = 0.1f;
        DustMaxSize = 0.3f;
        DustLife = 1.5f;
        DustAlpha = 120f;
        DustRange = 48f;
        DustLead = 0.2f;
        DustNear = 2f;
        DustFar = 24f;
        IgnitionFadeSeconds = 1f;
        InvalidateGeometry();
    }
}
