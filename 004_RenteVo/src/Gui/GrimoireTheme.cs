using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace RenteVo.Gui;

/// <summary>
/// Readability + layout vocabulary for every Grimoire surface. Centralises
/// colours, font style factories, and small composer idioms so the Grimoire
/// panels read from one theme rather than drifting.
///
/// Colours live here (readonly doubles) rather than in per-class constants, so any
/// future palette adjustment lands in one place. Font style factories compose through the
/// <c>WhiteSmallText()...</c> base.
/// </summary>
public static class GrimoireTheme
{
    /// <summary>Hex string form of a palette colour, for use inside VTML markup.</summary>
    public static string Hex(double[] color) => VtmlUtil.toHexColor(color);

    // ---------------- Palette ----------------
    // RGBA double[] colors. Callers that need a hex string for VTML use Hex().
    public static readonly double[] TitleCream        = new double[] { 1d, 0.92, 0.75, 1d };
    /// <summary>
    /// Palette values are RGBA doubles in the 0 to 1 range, fourth entry alpha. Every entry here is
    /// fully opaque except DividerFaint.
    /// </summary>
    public static readonly double[] BodyCream         = new double[] { 0.91, 0.85, 0.75, 1d };
    public static readonly double[] LabelTan          = new double[] { 0.75, 0.72, 0.65, 1d };
    public static readonly double[] DisabledGrey      = new double[] { 0.7, 0.7, 0.7, 1d };
    public static readonly double[] InfoAmber         = new double[] { 0.8, 0.75, 0.65, 1d };
    public static readonly double[] BannerAmber       = new double[] { 0.85, 0.8, 0.65, 1d };
    public static readonly double[] StageAmber        = new double[] { 0.8, 0.75, 0.6, 1d };
    public static readonly double[] ArrowAmber        = new double[] { 0.85, 0.78, 0.62, 1d };
    public static readonly double[] CategoryMuted     = new double[] { 0.65, 0.6, 0.5, 1d };
    public static readonly double[] StatusGreen       = new double[] { 0.55, 0.9, 0.55, 1d };
    public static readonly double[] StatusRed         = new double[] { 0.85, 0.55, 0.45, 1d };
    public static readonly double[] NextTargetAmber   = new double[] { 0.95, 0.8, 0.45, 1d };
    public static readonly double[] StageDimmed       = new double[] { 0.65, 0.6, 0.55, 1d };
    public static readonly double[] LockedMuted       = new double[] { 0.55, 0.5, 0.45, 1d };
    public static readonly double[] BarRail           = new double[] { 0.3, 0.28, 0.24, 1d };
    public static readonly double[] BarFillActive     = new double[] { 0.85, 0.7, 0.35, 1d };
    public static readonly double[] BarFillLocked     = new double[] { 0.45, 0.42, 0.38, 1d };
    /// <summary>
    /// PlaceholderDark holds the same numbers as BarFillLocked but is a separate array, so retuning
    /// one leaves the other untouched.
    /// </summary>
    public static readonly double[] PlaceholderDark   = new double[] { 0.45, 0.42, 0.38, 1d };
    public static readonly double[] PlaceholderLight  = new double[] { 0.85, 0.8, 0.7, 1d };
    public static readonly double[] FlavorKnown       = new double[] { 0.82, 0.77, 0.65, 1d };
    public static readonly double[] FlavorLocked      = new double[] { 0.4, 0.38, 0.35, 1d };
    /// <summary>
    /// Alpha 0.6 lets the page show through the divider. The rule converter passes this fourth
    /// channel to Cairo, so it takes effect.
    /// </summary>
    public static readonly double[] DividerFaint      = new double[] { 0.5, 0.47, 0.4, 0.6 };
    public static readonly double[] ResonanceTitle    = new double[] { 0.85, 0.75, 0.55, 1d };
    /// <summary>
    /// The five drain-severity colours run green, yellow, orange, then two reds, rising with
    /// severity for a quick read.
    /// </summary>
    public static readonly double[] DrainSeverityNone     = new double[] { 0.55, 0.85, 0.55, 1d };
    public static readonly double[] DrainSeverityMild     = new double[] { 0.85, 0.85, 0.55, 1d };
    public static readonly double[] DrainSeverityModerate = new double[] { 0.95, 0.75, 0.35, 1d };
    public static readonly double[] DrainSeveritySevere   = new double[] { 0.95, 0.5, 0.3, 1d };
    public static readonly double[] DrainSeverityCritical = new double[] { 0.95, 0.3, 0.3, 1d };
    public static readonly double[] ImagePlaceholder  = new double[] { 0.5, 0.5, 0.5, 1d };
    /// <summary>
    /// Matching is exact and case-sensitive: "Mild", or any unknown or null severity, falls back to
    /// InfoAmber rather than throwing.
    /// </summary>
    public static double[] DrainSeverityColor(string severity) => severity switch
    {
        "none" => DrainSeverityNone,
        "mild" => DrainSeverityMild,
        "moderate" => DrainSeverityModerate,
        "severe" => DrainSeveritySevere,
        "critical" => DrainSeverityCritical,
        _ => InfoAmber,
    };

    // ---------------- Glyphs ----------------
    // One source of truth — the Grimoire's nav row and survey pager use matching arrows.
    // Inline float-bar in the drain panel composes from the fill/empty pair.
    public const string GlyphNavPrev = "←";
    /// <summary>
    /// The nav arrows are strings while the bar and divider glyphs are chars, so they are appended
    /// differently by callers.
    /// </summary>
    public const string GlyphNavNext = "→";
    public const char   GlyphBarBlock   = '█';
    public const char   GlyphDividerLine = '─';

    // ---------------- Reading-text serif toggle ----------------
    // The whole grimoire does NOT switch to serif — chrome, headers, numbers stay in
    // the default font. Only LONG READING TEXT (body copy, description paragraphs,
    // survey prose, recipe notes) opts into the serif family. The
    // `GrimoireSerifBody` pref gates the toggle so players can opt out.
    public const string SerifFamily = "Lora";

    /// <summary>
    /// Player-local serif-body toggle. Reads through the client-side
    /// <see cref="RenteVoModSystem.ClientPrefs"/> property;
    /// returns <c>false</c> (sans fallback) when the prefs aren't available yet.
    /// </summary>
    static bool SerifBody
    {
        // Read on every call rather than cached, so flipping the pref takes effect on the next
        // font built without restarting the GUI.
        get
        {
            // ClientPrefs can be null early in client startup; the null check keeps font
            // construction working before prefs load.
            var prefs = RenteVoModSystem.ClientPrefs;
            return prefs != null && prefs.GrimoireSerifBody;
        }
    }

    /// <summary>
    /// Apply the serif-body family to a reading-text font when the player opts in.
    /// Idempotent — calling twice is a no-op after the first flip.
    /// </summary>
    static CairoFont MaybeSerif(CairoFont font)
    {
        // When the pref is off the font is returned unchanged. Fontname is never reset back to the
        // default here.
        if (SerifBody)
        {
            // Mutates the font passed in. Callers always hand in a freshly built CairoFont from a
            // factory, so no shared instance is changed.
            font.Fontname = SerifFamily;
        }
        // Returns the same instance so the call can wrap a fluent builder chain inline.
        return font;
    }

    // ---------------- Font styles ----------------
    /// <summary>Page headline / panel title.</summary>
    public static CairoFont Title()
        => CairoFont.WhiteSmallishText().WithColor(TitleCream).WithFontSize(22f).WithWeight(FontWeight.Bold);

    /// <summary>
    /// Body text — long-form descriptions, lore, hint text. Honours the
    /// <c>GrimoireSerifBody</c> pref (serif when on, default font when off).
    /// </summary>
    public static CairoFont Body(float size = 17f)
        => MaybeSerif(CairoFont.WhiteSmallText().WithColor(BodyCream).WithFontSize(size));

    /// <summary>Label / metadata text — tiered, status, grimoire-name lines.</summary>
    public static CairoFont Label(float size = 17f)
        => CairoFont.WhiteSmallText().WithColor(LabelTan).WithFontSize(size);

    /// <summary>Disabled / "no data" placeholder — em-dashes, locked teasers.</summary>
    public static CairoFont Disabled(float size = 17f)
        => CairoFont.WhiteSmallText().WithColor(DisabledGrey).WithFontSize(size);

    /// <summary>Informational amber — hints, "— complete —" tail, "↩ unlocks: …" preview.</summary>
    public static CairoFont Info(float size = 15f)
        => CairoFont.WhiteSmallText().WithColor(InfoAmber).WithFontSize(size);

    /// <summary>Banner amber — full-word knowledge labels in recipe headers, brighter than Info.</summary>
    public static CairoFont Banner(float size = 17f)
        => CairoFont.WhiteSmallText().WithColor(BannerAmber).WithFontSize(size);

    /// <summary>Recipe-card headline — per-ingredient banners, action-button captions.</summary>
    public static CairoFont Recipe(float size = 17f)
        => CairoFont.WhiteSmallText().WithColor(TitleCream).WithFontSize(size).WithWeight(FontWeight.Bold);

    /// <summary>
    /// Recipe-card hint italic note — spirit return, spirit requirement, out-of-scope notice.
    /// Honours the <c>GrimoireSerifBody</c> pref via the italic + serif combination.
    /// </summary>
    public static CairoFont RecipeNote(float size = 15f)
        => MaybeSerif(CairoFont.WhiteSmallText().WithColor(InfoAmber).WithFontSize(size).WithSlant(FontSlant.Italic));

    /// <summary>React-slot cooldown reminder — "◑ Mastered 1/3 — cast again in 7h 22m".</summary>
    public static CairoFont CooldownWarning(float size = 15f)
        => CairoFont.WhiteSmallText().WithColor(NextTargetAmber).WithFontSize(size).WithSlant(FontSlant.Italic);

    /// <summary>Category header inside a tier (ITEMS, MECHANICS, etc.).</summary>
    public static CairoFont CategoryHeader()
        => CairoFont.WhiteSmallText().WithColor(CategoryMuted).WithFontSize(15f).WithWeight(FontWeight.Bold);

    /// <summary>Survey panel headers — "SURVEY RESONANCE", "RECENT SURVEYS".</summary>
    public static CairoFont SurveyHeader(float size = 15f)
        => CairoFont.WhiteSmallText().WithColor(ResonanceTitle).WithFontSize(size);

    /// <summary>Survey panel narrative — italic reading text.</summary>
    public static CairoFont SurveyReading(float size = 18f)
        => MaybeSerif(CairoFont.WhiteSmallText().WithColor(BodyCream).WithFontSize(size).WithSlant(FontSlant.Italic));

    // ---------------- Layout primitives ----------------
    /// <summary>
    /// Compose an empty-state label in the disabled style at fixed bounds.
    /// </summary>
    public static void ComposeEmptyState(GuiComposer composer, string langKey, string fallback,
        double x, double y, double width, double height = 80d)
    {
        // Height defaults to 80, enough room for a wrapped line or two in the disabled style.
        var bounds = ElementBounds.Fixed(x, y, width, height);
        // The fallback is shown when the caller's key has no translation.
        composer.AddStaticText(Lang.HasTranslation(langKey) ? Lang.Get(langKey, fallback) : fallback, Disabled(), bounds);
    }

    /// <summary>
    /// Place a prompt a fixed band below the header — used when there's no active
    /// selection (no spells, no subject, etc.).
    /// </summary>
    public static void ComposeNoSelectionPrompt(GuiComposer composer, string langKey, string fallback,
        double x, double y, double width)
    {
        // The prompt sits 40 units below y in a 60-high band, using an 18-point disabled font
        // slightly larger than the default 17.
        var bounds = ElementBounds.Fixed(x, y + 40, width, 60);
        composer.AddStaticText(Lang.HasTranslation(langKey) ? Lang.Get(langKey, fallback) : fallback, Disabled(18f), bounds);
    }
}
