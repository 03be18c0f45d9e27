using System;
using Newtonsoft.Json;
using Vintagestory.API.Common;

namespace GardaRio.Config;

/// <summary>
/// Loads <c>assets/gardario/config/modconfig.json</c> once on
/// <see cref="AssetsLoaded"/> and caches the values in static fields.
/// </summary>
public class ModSystemCannedGoodsConfig : ModSystem
{
    // -----------------------------------------------------------------
    // Cached values – default to file-schema defaults
    // -----------------------------------------------------------------
    private static float preservedMultiplier     = 25f;
    /// <summary>
    /// These fields keep their defaults whenever the file is missing, cannot be parsed, or
    /// deserializes to null.
    /// </summary>
    private static int   servingsPerCan           = 4;
    private static int   servingsPerJar           = 4;
    private static float woodLidJarMultiplier     = 10f;
    private static float metalLidJarMultiplier    = 15f;
    private static float hotJarShatterChancePercent = 15f;

    /// <summary>
    /// Multiplier for preserved goods, clamped to 1–50.
    /// Default: 25.
    /// </summary>
    public static float PreservedMultiplier => preservedMultiplier;

    /// <summary>Number of food-item units consumed from a slot to produce one tin can. Default: 4.</summary>
    public static int ServingsPerCan => servingsPerCan;

    /// <summary>Number of food-item units consumed from a slot to produce one glass jar. Default: 4.</summary>
    public static int ServingsPerJar => servingsPerJar;

    /// <summary>
    /// Multiplier for jars sealed with a <b>wooden lid</b>, clamped to 1–50.
    /// Default: 10.
    /// </summary>
    public static float WoodLidJarMultiplier => woodLidJarMultiplier;

    /// <summary>
    /// Multiplier for jars sealed with a <b>metal lid</b>, clamped to 1–50.
    /// Default: 15.
    /// </summary>
    public static float MetalLidJarMultiplier => metalLidJarMultiplier;

    /// <summary>
    /// Probability (0–1) that a hot jar shatters.
    /// Derived from the config percentage (value / 100).
    /// Default: 0.15 (15 %).
    /// </summary>
    public static float HotJarShatterChance => hotJarShatterChancePercent / 100f;

    // -----------------------------------------------------------------
    // ModSystem overrides
    // -----------------------------------------------------------------

    public override double ExecuteOrder() => 0.1;

    /// <summary>
    /// Loads settings once the assets are available, so every later reader sees either the file
    /// values or the defaults.
    /// </summary>
    public override void AssetsLoaded(ICoreAPI api)
    {
        LoadConfig(api);
    }

    // -----------------------------------------------------------------
    // Private helpers
    // -----------------------------------------------------------------

    private static void LoadConfig(ICoreAPI api)
    {
        var asset = api.Assets.TryGet(
            new AssetLocation("gardario", "config/modconfig.json"), true);

        if (asset == null)
        {
            api.Logger.Warning(
                "[ICG] Could not find config/modconfig.json – using defaults.");
            return;
        }

        ModConfig? cfg = null;

        try
        {
            // Only JsonException is caught; on a parse failure the earlier values remain in place
            // and nothing is partly applied.
            cfg = asset.ToObject<ModConfig>();
        }
        catch (JsonException ex)
        {
            api.Logger.Error($"[ICG] Failed to parse config/modconfig.json: {ex.Message}");
            return;
        }

        if (cfg == null) return;

        preservedMultiplier     = Math.Clamp(cfg.PreservedMultiplier,     1f, 50f);
        // Servings are read as floats, clamped and then rounded, so 4.6 becomes 5 for cans; cans
        // are limited to 4–6 servings and jars to 4–8.
        servingsPerCan          = (int)Math.Round(Math.Clamp(cfg.ServingsPerCan,  4f, 6f));
        servingsPerJar          = (int)Math.Round(Math.Clamp(cfg.ServingsPerJar,  4f, 8f));
        woodLidJarMultiplier    = Math.Clamp(cfg.WoodLidJarMultiplier,    1f, 50f);
        metalLidJarMultiplier   = Math.Clamp(cfg.MetalLidJarMultiplier,   1f, 50f);
        // Clamping the percentage to 0–100 keeps HotJarShatterChance within 0–1.
        hotJarShatterChancePercent = Math.Clamp(cfg.HotJarShatterChancePercent, 0f, 100f);

        api.Logger.Notification(
            $"[ICG] Config loaded – preservedMultiplier={preservedMultiplier:F2}, " +
            $"servingsPerCan={servingsPerCan}, " +
            $"servingsPerJar={servingsPerJar}, " +
            $"woodLidJarMultiplier={woodLidJarMultiplier:F2}, " +
            $"metalLidJarMultiplier={metalLidJarMultiplier:F2}, " +
            $"hotJarShatterChancePercent={hotJarShatterChancePercent:F1}");
    }

    /// <summary>
    /// Restores every static to its default so values loaded for one world do not carry over into
    /// the next.
    /// </summary>
    public override void Dispose()
    {
        preservedMultiplier      = 25f;
        servingsPerCan           = 4;
        servingsPerJar           = 4;
        woodLidJarMultiplier     = 10f;
        metalLidJarMultiplier    = 15f;
        hotJarShatterChancePercent = 15f;
        base.Dispose();
    }
}

// -----------------------------------------------------------------
// JSON deserialization model
// -----------------------------------------------------------------

/// <summary>
/// Internal model matching <c>modconfig.json</c>.
/// </summary>
internal sealed class ModConfig
{
    /// <summary>
    /// Property defaults match the static defaults, so a key missing from the file leaves that
    /// setting at its default.
    /// </summary>
    [JsonProperty("preservedMultiplier")]
    public float PreservedMultiplier  { get; set; } = 25f;

    [JsonProperty("servingsPerCan")]
    public float ServingsPerCan       { get; set; } = 4f;

    [JsonProperty("servingsPerJar")]
    public float ServingsPerJar       { get; set; } = 4f;

    [JsonProperty("woodLidJarMultiplier")]
    public float WoodLidJarMultiplier { get; set; } = 10f;

    [JsonProperty("metalLidJarMultiplier")]
    public float MetalLidJarMultiplier { get; set; } = 15f;

    [JsonProperty("hotJarShatterChancePercent")]
    public float HotJarShatterChancePercent { get; set; } = 15f;
}
