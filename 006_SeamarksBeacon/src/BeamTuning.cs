/*
 * Holds live beam tuning values for the whole process that can be read and changed by string key
 * through the '.seamarkstune' command text. Two Look objects hold the with-lens and no-lens shape
 * values, which can be seeded from a BeamShape, and EditingFocused picks which one the shape keys
 * change. The other keys set single static fields for occlusion, fog, day fade, distance LOD,
 * point light, dust and ignition fade. Setting a key marked as geometry raises GeometryGeneration,
 * a counter that changes whenever mesh-shaping values change.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Seamarks.Beacon;

public static partial class BeamTuning
{
    /// <summary>
    /// A mutable copy of the BeamShape fields under shorter names, so the knobs can change them.
    /// </summary>
    public sealed class Look
    {
        public float Length, NearRadius, FarRadius, HScale, VScale, RadialBands;
        public float CoreFraction, RadialSoftness, LengthFadePow, HaloIntensity, CoreIntensity;

        public void Seed(BeamShape s)
        {
            Length = s.LengthBlocks;
            NearRadius = s.NearRadiusBlocks;
            FarRadius = s.FarRadiusBlocks;
            HScale = s.HorizontalScale;
            VScale = s.VerticalScale;
            RadialBands = s.RadialBands;
            CoreFraction = s.CoreRadiusFraction;
            RadialSoftness = s.RadialSoftness;
            LengthFadePow = s.LengthFadePow;
            HaloIntensity = s.HaloIntensity;
            CoreIntensity = s.CoreIntensity;
        }
    }

    /// <summary>
    /// These two instances are shared; every knob and every ShapeFor caller sees the same objects.
    /// </summary>
    public static readonly Look Focused = new(), Unfocused = new();

    public static bool EditingFocused;
    /// <summary>
    /// The knob lambdas read Active on each call, so switching EditingFocused sends the same keys
    /// to the other Look.
    /// </summary>
    private static Look Active => EditingFocused ? Focused : Unfocused;

    public static BeamTuning.Look ShapeFor(bool hasPrism) => hasPrism ? Focused : Unfocused;

    public static int GeometryGeneration { get; private set; }
    /// <summary>
    /// The counter only ever goes up, both here and in TrySet for geometry knobs.
    /// </summary>
    public static void InvalidateGeometry() => GeometryGeneration++;

    public static float OcclusionSoftness;
    public static float FogScale;

    public static float DayFadeLow, DayFadeHigh;
    public static float LodStartBlocks, LodEndBlocks;

    public static float PointLightOffset, PointLightBrightness, PointLightRange, PointLightDownPitch;

    public static float DustPerTick, DustMinSize, DustMaxSize, DustLife, DustAlpha;
    public static float DustRange, DustLead, DustNear, DustFar;

    public static float IgnitionFadeSeconds;

    public static string SetEditingFocused(bool focused)
    {
        EditingFocused = focused;
        return "Now editing the " + (focused ? "WITH-LENS (focused)" : "NO-LENS (unfocused)") +
               " beam shape.";
    }

    /// <summary>
    /// Each knob pairs getter and setter closures with a flag for whether it shapes geometry and
    /// with bounds reported by TryGet.
    /// </summary>
    private sealed record Knob(Func<float> Get, Action<float> Set, bool Geometry, float Min, float Max);

    /// <summary>
    /// Keys compare ignoring case, so "LENGTH" and "length" name the same knob.
    /// </summary>
    private static readonly Dictionary<string, Knob> Knobs =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["length"] = new Knob(() => Active.Length, v => Active.Length = v, true, 8f, 256f),
            ["nearradius"] = new Knob(() => Active.NearRadius, v => Active.NearRadius = v, true, 0f, 4f),
            ["farradius"] = new Knob(() => Active.FarRadius, v => Active.FarRadius = v, true, 0f, 20f),
            ["hscale"] = new Knob(() => Active.HScale, v => Active.HScale = v, true, 0.2f, 3f),
            ["vscale"] = new Knob(() => Active.VScale, v => Active.VScale = v, true, 0.02f, 3f),
            ["radialbands"] = new Knob(() => Active.RadialBands, v => Active.RadialBands = v, true, 2f, 16f),
            ["corefraction"] = new Knob(() => Active.CoreFraction, v => Active.CoreFraction = v, false, 0f, 1f),
            ["radialsoftness"] = new Knob(() => Active.RadialSoftness, v => Active.RadialSoftness = v, false, 0.2f, 4f),
            ["lengthfade"] = new Knob(() => Active.LengthFadePow, v => Active.LengthFadePow = v, false, 0.2f, 4f),
            ["halo"] = new Knob(() => Active.HaloIntensity, v => Active.HaloIntensity = v, false, 0f, 2f),
            ["core"] = new Knob(() => Active.CoreIntensity, v => Active.CoreIntensity = v, false, 0f, 3f),
            ["occlusionsoftness"] = new Knob(() => OcclusionSoftness, v => OcclusionSoftness = v, false, 0.005f, 0.2f),
            ["fogscale"] = new Knob(() => FogScale, v => FogScale = v, false, 0f, 100f),
            ["dayfadelow"] = new Knob(() => DayFadeLow, v => DayFadeLow = v, false, 0f, 1f),
            ["dayfadehigh"] = new Knob(() => DayFadeHigh, v => DayFadeHigh = v, false, 0f, 1.5f),
            ["lodstart"] = new Knob(() => LodStartBlocks, v => LodStartBlocks = v, false, 50f, 500f),
            ["lodend"] = new Knob(() => LodEndBlocks, v => LodEndBlocks = v, false, 100f, 600f),
            ["lightoffset"] = new Knob(() => PointLightOffset, v => PointLightOffset = v, false, 0f, 32f),
            ["lightbrightness"] = new Knob(() => PointLightBrightness, v => PointLightBrightness = v, false, 0f, 60f),
            ["lightrange"] = new Knob(() => PointLightRange, v => PointLightRange = v, false, 0f, 96f),
            ["lightdownpitch"] = new Knob(() => PointLightDownPitch, v => PointLightDownPitch = v, false, 0f, 90f),
            ["dustpertick"] = new Knob(() => DustPerTick, v => DustPerTick = v, false, 0f, 10f),
            ["dustminsize"] = new Knob(() => DustMinSize, v => DustMinSize = v, false, 0f, 1f),
            ["dustmaxsize"] = new Knob(() => DustMaxSize, v => DustMaxSize = v, false, 0f, 1f),
            ["dustlife"] = new Knob(() => DustLife, v => DustLife = v, false, 0f, 3f),
            ["dustalpha"] = new Knob(() => DustAlpha, v => DustAlpha = v, false, 0f, 255f),
            ["dustrange"] = new Knob(() => DustRange, v => DustRange = v, false, 0f, 96f),
            ["dustlead"] = new Knob(() => DustLead, v => DustLead = v, false, -1f, 1f),
            ["dustnear"] = new Knob(() => DustNear, v => DustNear = v, false, 0f, 30f),
            ["dustfar"] = new Knob(() => DustFar, v => DustFar = v, false, 2f, 64f),
            ["ignitefade"] = new Knob(() => IgnitionFadeSeconds, v => IgnitionFadeSeconds = v, false, 0f, 3f),
        };

    /// <summary>
    /// The static constructor runs Reset before any member of the class is first used.
    /// </summary>
    static BeamTuning() => Reset();

    public static bool TrySet(string key, float value, out string message)
    {
        // Null is tested first because Dictionary.TryGetValue throws ArgumentNullException on a
        // null key.
        if (key == null || !Knobs.TryGetValue(key, out var k))
        {
            message = "Unknown key '" + key + "'. '.seamarkstune list' shows all keys."; return false;
        }
        // The value is stored as given; Min and Max are not applied here.
        k.Set(value);
        // Only length, the two radii, the two scales and the radial bands carry the geometry flag.
        if (k.Geometry) GeometryGeneration++;
        message = $"{key} = {value:0.###}"; return true;
    }

    public static IReadOnlyCollection<string> KnobKeys => Knobs.Keys;

    public static bool TryGet(string key, out float value, out float min, out float max)
    {
        // An unknown key returns false with the value and both bounds set to zero.
        if (Knobs.TryGetValue(key, out var k)) { value = k.Get(); min = k.Min; max = k.Max; return true; }
        value = min = max = 0f; return false;
    }

    /// <summary>
    /// The text names the shape now being edited and the edit command that switches to the other
    /// one.
    /// </summary>
    public static string List() =>
        $"Editing {(EditingFocused ? "WITH-LENS" : "NO-LENS")} shape " +
        $"(switch: '.seamarkstune edit {(EditingFocused ? "nolens" : "lens")}'). " +
        "Keys: " + string.Join(", ", Knobs.Keys);

    /// <summary>
    /// Prints each key with its current value to three decimals; the shape keys show the Look that
    /// is active.
    /// </summary>
    public static string Dump() =>
        "Current beam tuning (shape shown = " +
        (EditingFocused ? "WITH-LENS/focused" : "NO-LENS/unfocused") + "):\n" +
        string.Join("\n", Knobs.Select(kv => $"  {kv.Key} = {kv.Value.Get():0.###}"));
}
