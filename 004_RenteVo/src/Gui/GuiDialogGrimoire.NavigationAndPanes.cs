/*
 * Builds the Grimoire dialog's state and most of its pages. The constructor stores the client
 * caches and hooks each one's StateChanged to a single handler. Clicks go through Select, which
 * applies a selection change and recomposes only while the dialog is open. The scroll-pane helpers
 * take a y, add one element there and return the y just below it, so each page is laid out by
 * threading y from element to element. Richtext elements are also recorded with their top, so that
 * the pane height can later be raised to their measured bottoms. Each sidebar falls back to a
 * default selection before its rows are drawn, and its detail page reads that selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using RenteVo.Altar;
using RenteVo.Celestial;
using RenteVo.Gui.TextCarousel;
using RenteVo.Idol;
using RenteVo.Systems;
using RenteVo.Totem;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace RenteVo.Gui;

// The Grimoire's construction, selection and navigation, its scroll-pane element helpers and the
// Patterns, Mastery, Journeys, Constellations and survey pages.
public partial class GuiDialogGrimoire
{
    /// <summary>
    /// Flat list of clue ids across every non-journey ritual, in the cache's ritual order and then
    /// each ritual's clue order. Prev/next navigation walks this list.
    /// </summary>
    private readonly List<string> _allClueIdsOrdered = new();
    /// <summary>
    /// Key and top y of each richtext added to the scroll pane since the last reset. These pairs
    /// are what RaiseToRegisteredRichtextBottoms measures.
    /// </summary>
    private readonly List<(string Key, double Top)> _scrollRichtexts = new();
    /// <summary>
    /// RGBA colour used for the promise line in both the Constellations sidebar and its detail
    /// page.
    /// </summary>
    private static readonly double[] PromiseGold = { 1.0, 0.82, 0.35, 1.0 };
    private static readonly AltarEntryDefinition[] AltarEntries = AltarCatalog.Entries;
    private static readonly int[] AltarRevealThresholds = AltarCatalog.RevealThresholds;

    /// <summary>
    /// The clue and idol caches are dereferenced without a null check, so they must be supplied.
    /// The other caches may be null, and each is subscribed only when present.
    /// </summary>
    public GuiDialogGrimoire(ICoreClientAPI capi, ClientClueStateCache cache, ScrollClueRegistry clueRegistry,
        ClientIdolStateCache idolCache, IdolTemplateRegistry idolTemplates, ClientResonanceCache resonanceCache,
        ClientSpiritJourneyCache journeyCache, ClientTotemMasteryCache totemMasteryCache, ClientWitnessCache witnessCache)
        : base(Lang.Get("rentevo:grimoire-title", "Ritual Grimoire"), capi)
    {
        _cache = cache;
        _clueRegistry = clueRegistry;
        _idolCache = idolCache;
        _idolTemplates = idolTemplates;
        _resonanceCache = resonanceCache;
        _journeyCache = journeyCache;
        _totemMasteryCache = totemMasteryCache;
        _witnessCache = witnessCache;
        // The pending answers and the two survey caches come from static fields on the mod system
        // rather than from parameters, so they can be null here as well.
        _pendingAnswers = RenteVoModSystem.PendingAnswers;
        _surveyCache = RenteVoModSystem.ShipyardSurveyCache;
        _clueSurveyCache = RenteVoModSystem.ClueSurveyCache;
        _cache.StateChanged += OnCacheStateChanged;
        _idolCache.StateChanged += OnCacheStateChanged;
        if (_resonanceCache != null) _resonanceCache.StateChanged += OnCacheStateChanged;
        if (_journeyCache != null) _journeyCache.StateChanged += OnCacheStateChanged;
        if (_totemMasteryCache != null) _totemMasteryCache.StateChanged += OnCacheStateChanged;
        if (_witnessCache != null) _witnessCache.StateChanged += OnCacheStateChanged;
        if (_pendingAnswers != null) _pendingAnswers.StateChanged += OnCacheStateChanged;
        if (_surveyCache != null) _surveyCache.StateChanged += OnCacheStateChanged;
        if (_clueSurveyCache != null) _clueSurveyCache.StateChanged += OnCacheStateChanged;
    }

    public override void OnGuiOpened()
    {
        base.OnGuiOpened();
        // Composes on every open, because RequestCompose does nothing while the dialog is closed
        // and changes made in the meantime are otherwise not drawn.
        Compose();
    }

    private void RequestCompose()
    {
        if (IsOpened()) Compose();
    }

    /// <summary>
    /// Prefixes the key with "rentevo:" and returns the fallback only when no lang entry exists.
    /// </summary>
    private static string LangOr(string key, string fallback) => Lang.GetIfExists("rentevo:" + key) ?? fallback;

    /// <summary>
    /// Reuses TruncateTitle with int.MaxValue as the length limit, so the length limit never
    /// shortens the title.
    /// </summary>
    private static string StripDiagramPrefix(string title) => TruncateTitle(title, int.MaxValue);

    /// <summary>
    /// Switches to days once 24 hours or more remain. For example, 30.5 gives 1d and 30.5 % 24 =
    /// 6.5, shown as "1d 6h", while 5.75 gives "5h 45m" (0.75 × 60).
    /// </summary>
    private static string FormatGameHoursRemaining(double hours)
        => hours >= 24 ? $"{(int)(hours / 24)}d {(int)(hours % 24)}h" : $"{(int)hours}h {(int)(hours % 1 * 60)}m";

    // ── Clue selection and navigation ───────────────────────

    private void RebuildClueNavigationList()
    {
        // Journey rituals are left out because their clues are shown on the Journeys page, so
        // prev/next never lands on them.
        _allClueIdsOrdered.Clear();
        _allClueIdsOrdered.AddRange(_cache.RitualIds.Where(r => !IsSpiritJourneyRitual(r))
            .SelectMany(r => _cache.GetCluesForRitual(r)).Select(c => c.ClueId));
    }

    private void AutoSelectFirstClue()
    {
        RebuildClueNavigationList();
        // When no clues exist, FirstOrDefault gives null, and SelectClue(null) clears both the
        // clue and the ritual selection.
        SelectClue(_allClueIdsOrdered.FirstOrDefault());
    }

    private void SelectClue(string clueId, string ritualId = null)
    {
        _selectedClueId = clueId;
        // An explicit ritual id wins. Otherwise the ritual is looked up from the clue, which lets
        // the survey page, a ritual with no clues and ordinary clues share this path.
        _selectedRitualId = ritualId ?? (clueId == null ? null : _cache.GetClue(clueId)?.RitualId);
        // Cleared on every selection change, so a stage viewed for one clue never carries over to
        // the next.
        _viewingStage = null;
    }

    private bool NavigatePrev() => NavigateBy(-1);
    private bool NavigateNext() => NavigateBy(1);

    private bool NavigateBy(int delta)
    {
        // IndexOf gives -1 when nothing is selected or the selection is not in the list, for
        // example the survey page.
        int count = _allClueIdsOrdered.Count, idx = _allClueIdsOrdered.IndexOf(_selectedClueId ?? "");
        // On an empty list, the method returns true without selecting anything. A -1 index selects
        // the first clue whatever the direction. Otherwise the double modulo wraps both ways: with
        // count 5, idx 0 and delta -1 give (-1 % 5 + 5) % 5 = 4, the last clue, and idx 4 with
        // delta +1 gives 0.
        return count == 0 || Select(() => SelectClue(_allClueIdsOrdered[((idx < 0 ? 0 : idx + delta) % count + count) % count]));
    }

    /// <summary>
    /// Keeps the ritual id even when the ritual has no clues, in which case the clue selection is
    /// null.
    /// </summary>
    private bool OnRitualTabClicked(string ritualId)
        => Select(() => SelectClue(_cache.GetCluesForRitual(ritualId).FirstOrDefault()?.ClueId, ritualId));

    private bool OnClueTabClicked(string ritualId, string clueId) => Select(() => SelectClue(clueId, ritualId));

    /// <summary>
    /// Selects the survey pseudo-page under that ritual and asks the server for a fresh survey. No
    /// request is sent when the network object is null.
    /// </summary>
    private bool OnSurveyRowClicked(string ritualId) => Select(() =>
    {
        SelectClue(SurveyPageId, ritualId);
        RenteVoModSystem.RitualNet?.RequestShipyardSurvey();
    });

    /// <summary>Applies a selection and recomposes; the click is handled.</summary>
    private bool Select(Action set)
    {
        set();
        // Returns true in every case, so the GUI treats the click as consumed.
        RequestCompose();
        return true;
    }

    // ── Scroll-pane elements ─────────────────────────────────

    private void ResetScrollLayoutTracking()
    {
        // Keys start again from grimoireScroll0, and richtext entries from an earlier layout are
        // dropped, so they are not measured against the new composer.
        _scrollElemCounter = 0;
        _scrollRichtexts.Clear();
    }

    /// <summary>
    /// Post-increment, so each call yields a new key for the current layout.
    /// </summary>
    private string NextScrollElementKey() => "grimoireScroll" + _scrollElemCounter++;

    /// <summary>
    /// Replaces the estimated heights with the real ones. Each registered richtext is looked up by
    /// key, and the height grows to its top plus its measured fixedHeight. For example, a height of
    /// 300 with a richtext at top 250 that measures 80 becomes 330. Keys with no element are
    /// skipped.
    /// </summary>
    private double RaiseToRegisteredRichtextBottoms(double height)
    {
        foreach (var (key, top) in _scrollRichtexts)
        {
            GuiElementRichtext rt = GuiComposerHelpers.GetRichtext(SingleComposer, key);
            if (rt != null) height = Math.Max(height, top + rt.Bounds.fixedHeight);
        }
        return height;
    }

    /// <summary>The wrapped height of a text in a box of the given width, from the font's own measures.</summary>
    private static double TextHeight(CairoFont font, string text, double width)
    {
        // Font extents are in scaled pixels, so they are divided by GUIScale to match the unscaled
        // layout units of the bounds.
        double scale = RuntimeEnv.GUIScale;
        int lines = 0;
        // Each newline-separated paragraph counts at least one line, even when empty. The line
        // count is the paragraph width over the box width, rounded up, with the width floored at 1
        // to avoid dividing by zero. For example, 500 units in a 200-wide box gives 3 lines.
        foreach (string para in (text ?? "").Split('\n'))
            lines += Math.Max(1, (int)Math.Ceiling(font.GetTextExtents(para).Width / scale / Math.Max(1, width)));
        return lines * font.GetFontExtents().Height / scale;
    }

    private double AddScrollableText(GuiComposer composer, string text, CairoFont font, double x, double y, double width)
    {
        double h = TextHeight(font, text, width);
        composer.AddStaticText(text, font, ElementBounds.Fixed(x, y, width, h));
        return y + h;
    }

    private double AddScrollableRichtext(GuiComposer composer, string vtml, CairoFont font, double x, double y, double width, string key)
    {
        // Measures the text without markup. Line breaks become newlines first so they count as
        // lines, then any remaining tag is removed. For example, "a<br/>b <i>c</i>" is measured as
        // "a\nb c".
        string plain = Regex.Replace(Regex.Replace(vtml ?? "", "<br\\s*/?>", "\n"), "<[^>]*>", "");
        double h = TextHeight(font, plain, width);
        composer.AddRichtext(vtml, font, ElementBounds.Fixed(x, y, width, h), key);
        // Records the top so the estimated height can later be corrected from the element's
        // measured bottom.
        _scrollRichtexts.Add((key, y));
        return y + h;
    }

    private void AddScrollableLabel(GuiComposer composer, string text, CairoFont font, ElementBounds bounds)
        => composer.AddStaticText(text, font, bounds);

    private double AddScrollableLine(GuiComposer composer, string key, string text, TextStyle style, double x, double y,
        double paneW, ElementBounds parent, double widthFrac, double gapBelow, double leftIndent)
    {
        // A negative widthFrac means the full pane width minus the indent. Otherwise the fraction
        // is taken of the whole pane width and the indent is not subtracted. gapBelow serves as
        // both the box height and the y advance.
        double width = widthFrac < 0 ? paneW - leftIndent : paneW * widthFrac;
        composer.AddStaticText(text, style, ElementBounds.Fixed(x + leftIndent, y, width, gapBelow), key);
        return y + gapBelow;
    }

    private void AddScrollableArrowButton(GuiComposer composer, bool left, double[] color, ElementBounds bounds, ActionConsumable onClick)
        => composer.AddButton(left ? CarouselGlyphs.Prev : CarouselGlyphs.Next, onClick, bounds,
            CairoFont.WhiteSmallText().WithColor(color), EnumButtonStyle.Small);

    private void AddStatusIcon(GuiComposer composer, StatusIcon icon, ElementBounds bounds)
    {
        // None draws nothing. Any value not matched in the switch falls through to the red stop
        // glyph.
        if (icon == StatusIcon.None) return;
        (string glyph, double[] color) = icon switch
        {
            StatusIcon.CheckGreen => ("✔", GrimoireTheme.StatusGreen),
            StatusIcon.Hourglass => ("⌛", GrimoireTheme.LabelTan),
            StatusIcon.HourglassAmber => ("⌛", GrimoireTheme.NextTargetAmber),
            _ => ("⛔", GrimoireTheme.StatusRed),
        };
        // The font size is set to the bounds height, so the glyph fills its square.
        composer.AddStaticText(glyph, CairoFont.WhiteSmallText().WithColor(color).WithFontSize((float)bounds.fixedHeight), bounds);
    }

    /// <summary>An icon in the gutter and a button with the row's text; returns the row's height,
    /// taller than asked when the text wraps.</summary>
    private double AddSidebarRowButton(GuiComposer composer, string text, StatusIcon icon, ActionConsumable onClick,
        double x, double y, double width, double height)
    {
        // The icon is centred in the gutter and on the requested row height, not on the possibly
        // taller wrapped height.
        AddStatusIcon(composer, icon, ElementBounds.Fixed(x + (SIDEBAR_ICON_GUTTER - SIDEBAR_ICON_SIZE) / 2,
            y + (height - SIDEBAR_ICON_SIZE) / 2, SIDEBAR_ICON_SIZE, SIDEBAR_ICON_SIZE));
        double textW = width - SIDEBAR_ICON_GUTTER;
        // The text is measured inside the button's horizontal padding on both sides, plus 8. The
        // row is never shorter than the requested height.
        double rowH = Math.Max(height, TextHeight(CairoFont.WhiteSmallText(), text, textW - SIDEBAR_ROW_TEXT_PAD * 2) + 8);
        composer.AddSmallButton(text, onClick, ElementBounds.Fixed(x + SIDEBAR_ICON_GUTTER, y, textW, rowH), EnumButtonStyle.Small);
        return rowH;
    }

    private void AddSidebarScrollbar(GuiComposer composer, Action<float> onScroll, ElementBounds scrollBounds,
        ElementBounds clipBounds, string key)
        => composer.AddVerticalScrollbar(onScroll, scrollBounds, key);

    private void ComposeScaledImage(GuiComposer composer, AssetLocation image, ElementBounds bounds, string key)
        => composer.AddImage(bounds, image);

    private double ComposeMissingArtDevNote(GuiComposer composer, AssetLocation missing, double x, double y, double width)
        => AddScrollableText(composer, "[missing art: " + missing + "]", GrimoireTheme.Disabled(13), x, y, width) + 8;

    // ── Shipwright pacing survey ─────────────────────────────

    private double ComposeSurveyPaneInner(GuiComposer composer, double x, double y, double width)
    {
        y = AddScrollableText(composer, LangOr("grimoire-survey-title", "Shipyard Survey"), GrimoireTheme.Title(), x, y, width) + 8;
        ShipyardSurveyResponsePacket s = _surveyCache?.Latest;
        // Three cases: no packet yet shows the waiting text, a packet without a zone shows the
        // no-shipyard text, and otherwise the figures are shown.
        if (s == null || !s.HasZone)
        {
            y = AddScrollableText(composer, LangOr(s == null ? "grimoire-survey-waiting" : "grimoire-survey-nozone",
                s == null ? "The survey is listening..." : "No shipyard stands near you."), GrimoireTheme.Info(15), x, y, width) + 8;
        }
        else
        {
            string[] rows =
            {
                $"Corner totems charged: {s.ChargedCorners} / {s.CornerCount}",
                $"Hull blocks: {s.HullBlocks} (at least {s.MinHullBlocks}){(s.Contiguous ? "" : ", not all joined")}",
                $"Wheels: {s.WheelCount} / {s.MaxWheels}, sails: {s.SailCount} / {s.MaxSails}, oars: {s.OarCount} / {s.MaxOars}",
                s.BuoyancyComputed ? $"Floats: {(s.WillFloat ? "yes" : "no")} (lift {s.MaxLiftKg:0} kg, mass {s.TotalMassKg:0} kg)" : "Floats: not yet reckoned",
                $"Water under the corners: {s.WetCorners} / {s.CornerCount}",
                s.Ready ? "The shipyard is ready." : "The shipyard is not ready yet.",
            };
            foreach (string row in rows)
                y = AddScrollableText(composer, row, s.Ready ? GrimoireTheme.Body(15).WithColor(GrimoireTheme.StatusGreen) : GrimoireTheme.Body(15), x, y, width) + 4;
        }
        // The button is added in every case, 8 below the content. The returned bottom counts the 8
        // gap, the 28 button height and a 10 margin.
        GuiComposerHelpers.AddSmallButton(composer, LangOr("grimoire-survey-again", "Survey again"), new ActionConsumable(() =>
        {
            RenteVoModSystem.RitualNet?.RequestShipyardSurvey();
            return true;
        }), ElementBounds.Fixed(x, y + 8, 170, 28), EnumButtonStyle.Small);
        return y + 8 + 28 + 10;
    }

    // ── Patterns and Mastery ─────────────────────────────────

    private List<IdolTemplate> BuildPatternsTemplateList()
    {
        // Ordinal sorting by template id keeps the row order stable between composes.
        var knowledge = new ClientPatternKnowledgeSource(_idolCache, _cache, _journeyCache);
        return (_idolTemplates?.AllTemplates.Values ?? Enumerable.Empty<IdolTemplate>())
            .Where(t => GrimoireVisibilityPredicates.ShouldShowPatternRow(t.TemplateId, knowledge))
            .OrderBy(t => t.TemplateId, StringComparer.Ordinal).ToList();
    }

    private List<IdolTemplate> BuildMasteryTemplateList()
        => (_idolTemplates?.AllTemplates.Values ?? Enumerable.Empty<IdolTemplate>())
            .Where(t => GrimoireVisibilityPredicates.ShouldShowMasteryRow(t.TemplateId, _idolCache))
            .OrderBy(t => t.TemplateId, StringComparer.Ordinal).ToList();

    private double ComposeTemplateSidebar(GuiComposer composer, List<IdolTemplate> templates, ref string selectedId)
    {
        string current = selectedId;
        // Falls back to the first template when the stored id is null or no longer listed, or to
        // null when the list is empty. Because selectedId is passed by ref, the fallback is
        // written into the tab's own selection field.
        if (current == null || !templates.Any(t => t.TemplateId == current)) selectedId = templates.FirstOrDefault()?.TemplateId;
        double cy = 0;
        foreach (IdolTemplate t in templates)
        {
            string id = t.TemplateId;
            bool selected = id == selectedId;
            // The id is copied into a local so each row's click lambda keeps its own template.
            // Each row is at least 28 high with a 4 gap below it.
            cy += AddSidebarRowButton(composer, TruncateTitle(ResolveTemplateDisplayName(t), 40),
                selected ? StatusIcon.HourglassAmber : StatusIcon.CheckGreen,
                new ActionConsumable(() => OnTemplateRowClicked(id)), 10, cy, _sidebarWidth - 20, 28) + 4;
        }
        return cy;
    }

    /// <summary>
    /// One handler serves both template sidebars, and the active tab decides which selection field
    /// it writes.
    /// </summary>
    private bool OnTemplateRowClicked(string templateId)
        => Select(() => { if (_activeTab == GrimoireTab.Mastery) _selectedMasteryTemplateId = templateId; else _selectedPatternTemplateId = templateId; });

    private double ComposePatternsSidebar(GuiComposer composer, List<IdolTemplate> templates)
        => ComposeTemplateSidebar(composer, templates, ref _selectedPatternTemplateId);

    private double ComposeMasterySidebar(GuiComposer composer, List<IdolTemplate> templates)
        => ComposeTemplateSidebar(composer, templates, ref _selectedMasteryTemplateId);

    private double ComposePatternsDetailInner(GuiComposer composer, List<IdolTemplate> templates)
    {
        double x = 10, y = 10, w = _contentPaneWidth - 20;
        IdolTemplate t = templates.FirstOrDefault(e => e.TemplateId == _selectedPatternTemplateId);
        // When nothing is selected, only a prompt is drawn, and a fixed 100 is reserved for it.
        if (t == null)
        {
            GrimoireTheme.ComposeNoSelectionPrompt(composer, "rentevo:grimoire-select-pattern", "Select a pattern on the left to study it.", x, y, w);
            return y + 100;
        }
        y = AddScrollableText(composer, ResolveTemplateDisplayName(t), GrimoireTheme.Title(), x, y, w) + 6;
        y = AddScrollableText(composer, LangOr("grimoire-pattern-category-" + t.Category, t.Category), GrimoireTheme.Label(15), x, y, w) + 8;
        string desc = Lang.GetIfExists("rentevo:idol-desc-" + t.TemplateId);
        // The description is optional and keyed by template id. It is drawn as richtext so its
        // markup renders, which also registers it for the height correction.
        if (desc != null) y = AddScrollableRichtext(composer, desc, GrimoireTheme.Body(16), x, y, w, NextScrollElementKey()) + 8;
        if (t.RequiredMaterials.Length > 0)
        {
            y = AddScrollableText(composer, LangOr("grimoire-pattern-materials", "Materials"), GrimoireTheme.CategoryHeader(), x, y, w) + 4;
            foreach (string m in t.RequiredMaterials)
                y = AddScrollableText(composer, "• " + m, GrimoireTheme.Info(15), x + 14, y, w - 14) + 2;
        }
        if (!string.IsNullOrEmpty(t.RitualAssociation))
            y = AddScrollableText(composer, string.Format(LangOr("grimoire-pattern-ritual", "Serves the rite: {0}"), _cache.GetRitualDisplayName(t.RitualAssociation)), GrimoireTheme.Info(15), x, y + 6, w);
        return y + 10;
    }

    private double ComposeMasteryDetailInner(GuiComposer composer, List<IdolTemplate> templates)
    {
        double x = 10, y = 10, w = _contentPaneWidth - 20;
        IdolTemplate t = templates.FirstOrDefault(e => e.TemplateId == _selectedMasteryTemplateId);
        if (t == null)
        {
            GrimoireTheme.ComposeNoSelectionPrompt(composer, "rentevo:grimoire-select-mastery", "Select a pattern on the left to see your mastery.", x, y, w);
            return y + 100;
        }
        y = AddScrollableText(composer, ResolveTemplateDisplayName(t), GrimoireTheme.Title(), x, y, w) + 6;
        string tier = _idolCache.GetMasteryTier(t.TemplateId);
        y = AddScrollableText(composer, string.Format(LangOr("grimoire-mastery-tier", "Mastery: {0}"), ResolveTierLabel(tier)), GrimoireTheme.Banner(17), x, y, w) + 8;
        IdolStateEntry e = _idolCache.Entries.FirstOrDefault(s => s.TemplateId == t.TemplateId);
        // The counts are parallel to the tiers array below. A template with no state entry shows
        // zero for every tier.
        int[] counts = { e?.NoviceCount ?? 0, e?.PracticedCount ?? 0, e?.SkilledCount ?? 0, e?.MasterCount ?? 0 };
        string[] tiers = { IdolTemplate.TierNovice, IdolTemplate.TierPracticed, IdolTemplate.TierSkilled, IdolTemplate.TierMaster };
        for (int i = 0; i < tiers.Length; i++)
        {
            // int.MaxValue means the tier has no target. The "/ need" part is then left out, and
            // the count can never reach it, so that line is never green.
            int need = t.GetMasteryUnlockCount(tiers[i]);
            y = AddScrollableText(composer, $"{ResolveTierLabel(tiers[i])}: {counts[i]}" + (need == int.MaxValue ? "" : $" / {need}"),
                counts[i] >= need ? GrimoireTheme.Body(15).WithColor(GrimoireTheme.StatusGreen) : GrimoireTheme.Body(15), x + 14, y, w - 14) + 3;
        }
        // The totem line is shown only for battle totems that have a mastery entry. An unbounded
        // CreditsNeeded is shown as "-".
        TotemMasteryEntry totem = _totemMasteryCache?.State.Entries.FirstOrDefault(m => m.TotemTypeId == t.TotemTypeId);
        if (t.IsBattleTotem && totem != null)
            y = AddScrollableText(composer, string.Format(LangOr("grimoire-totem-mastery", "Totem mastery: {0}, credits {1} / {2}"), ResolveTierLabel(totem.CurrentTier), totem.CreditsEarned,
                totem.CreditsNeeded == int.MaxValue ? "-" : totem.CreditsNeeded.ToString()), GrimoireTheme.Info(15), x, y + 8, w);
        return y + 10;
    }

    // ── Journeys ─────────────────────────────────────────────

    private static string JourneyName(string totemTypeId) => LangOr("totem-" + totemTypeId, totemTypeId);

    private double ComposeJourneysSidebar(GuiComposer composer)
    {
        var entries = _journeyCache.AllEntries;
        // Falls back to the first journey when the selection is missing or no longer listed.
        if (_selectedJourneyTypeId == null || !entries.Any(j => j.TotemTypeId == _selectedJourneyTypeId))
            _selectedJourneyTypeId = entries.FirstOrDefault()?.TotemTypeId;
        double cy = 0;
        foreach (SpiritJourneyEntry j in entries)
        {
            string id = j.TotemTypeId;
            // A complete journey shows MaxStages over MaxStages. Otherwise the raw CurrentStage is
            // shown, for example "[2/5]".
            cy += AddSidebarRowButton(composer, $"{JourneyName(id)} [{(j.IsComplete ? j.MaxStages : j.CurrentStage)}/{j.MaxStages}]",
                id == _selectedJourneyTypeId ? StatusIcon.HourglassAmber : j.IsComplete ? StatusIcon.CheckGreen : StatusIcon.Hourglass,
                new ActionConsumable(() => Select(() => { _selectedJourneyTypeId = id; _viewingJourneyClueStage = null; })),
                10, cy, _sidebarWidth - 20, 28) + 4;
        }
        return cy;
    }

    private double ComposeJourneysDetailInner(GuiComposer composer)
    {
        double x = 10, y = 10, w = _contentPaneWidth - 20;
        SpiritJourneyEntry j = _journeyCache.GetEntry(_selectedJourneyTypeId);
        if (j == null)
        {
            GrimoireTheme.ComposeNoSelectionPrompt(composer, "rentevo:grimoire-select-journey", "Select a journey on the left to follow it.", x, y, w);
            return y + 100;
        }
        y = AddScrollableText(composer, JourneyName(j.TotemTypeId), GrimoireTheme.Title(), x, y, w) + 6;
        y = AddScrollableText(composer, j.IsComplete ? LangOr("grimoire-journey-complete", "The journey is complete.")
            : string.Format(LangOr("grimoire-journey-stage", "Stage {0} of {1}"), j.CurrentStage + 1, j.MaxStages), GrimoireTheme.Banner(17), x, y, w) + 10;
        // The journey's own clues (its ritual's clues, hidden from the Clues tab) are read here.
        foreach (ClueStateEntry clue in _cache.GetCluesForRitual(JOURNEY_RITUAL_PREFIX + j.TotemTypeId))
        {
            ScrollClueDefinition def = _clueRegistry.Get(clue.ClueId);
            y = AddScrollableText(composer, StripDiagramPrefix(clue.Title), GrimoireTheme.Recipe(16), x, y, w) + 4;
            // A clue with no definition or no stages shows only its title.
            if (def == null || def.Stages.Count == 0) continue;
            // The stage index is clamped into range. For example, CurrentStage 7 with 3 stages
            // shows the last stage (index 2), and a negative value shows the first. The stage text
            // is tried as a lang key with the prefix and used raw when none exists.
            ClueStageContent stage = def.Stages[Math.Clamp(clue.CurrentStage, 0, def.Stages.Count - 1)];
            y = AddScrollableRichtext(composer, Lang.GetIfExists("rentevo:" + stage.Text) ?? stage.Text, GrimoireTheme.Body(16), x, y, w, NextScrollElementKey()) + 10;
        }
        ResonanceSyncPacket res = _resonanceCache?.State;
        // The resonance line appears only when at least one totem is deployed.
        if (res != null && res.TotalDeployedCount > 0)
            y = AddScrollableText(composer, string.Format(LangOr("grimoire-resonance", "Totems resonating: {0} of {1} (resonance {2})"), res.ActiveTotemCount, res.TotalDeployedCount, res.WeightedResonance.ToString("0.##")),
                GrimoireTheme.Info(15), x, y + 6, w);
        return y + 10;
    }

    // ── Hours: one almanac row in words ──────────────────────

    private static IEnumerable<string> AlmanacRowLines(AlmanacRow row)
    {
        ThresholdCrossings night = row.NightBand, day = row.DayBand, touch = row.SunsetTouch;
        // Polar night is checked before midnight sun, and each yields its single line alone.
        // Otherwise there is always a night line and a day line, plus a sunset line only when the
        // sunset threshold is crossed.
        if (night.Regime == ThresholdRegime.AlwaysBelow)
        {
            yield return LangOr("hours-row-polar-night", "Night the whole day: the sun never climbs out of the dark.");
            yield break;
        }
        if (day.Regime == ThresholdRegime.AlwaysAbove)
        {
            yield return LangOr("hours-row-midnight-sun", "Day the whole day: the sun never sinks from the sky.");
            yield break;
        }
        yield return night.Regime == ThresholdRegime.Crosses
            ? string.Format(LangOr("hours-row-night", "Night until {0}, and again from {1}"), Hm(night.MorningHour), Hm(night.EveningHour))
            : LangOr("hours-row-no-night", "No true night: the stars never fully come out.");
        yield return day.Regime == ThresholdRegime.Crosses
            ? string.Format(LangOr("hours-row-day", "Day from {0} to {1}"), Hm(day.MorningHour), Hm(day.EveningHour))
            : LangOr("hours-row-no-day", "No full day: the sun never clears the horizon.");
        if (touch.Regime == ThresholdRegime.Crosses)
            yield return string.Format(LangOr("hours-row-sunset", "Sunset at {0}"), Hm(touch.EveningHour));
    }

    // ── Constellations ───────────────────────────────────────

    private bool HasPromiseTonight => _pendingAnswers != null && _pendingAnswers.PendingPools.Count > 0;

    private bool HasAnyConstellationRows() => _witnessCache != null && _witnessCache.All.Count > 0;

    /// <summary>
    /// Uses the registry's lang key when the definition has a non-empty one, and otherwise
    /// "rentevo:constellation-" plus the code. If the lang entry is missing, the raw code is shown.
    /// </summary>
    private static string ConstellationName(string code)
        => Lang.GetIfExists(ConstellationRegistry.Get(code) is { NameLangKey.Length: > 0 } def ? def.NameLangKey : "rentevo:constellation-" + code) ?? code;

    private double ComposeConstellationsSidebar(GuiComposer composer)
    {
        // A null witness cache gives an empty list. Ordinal sorting by code fixes the row order.
        var states = (_witnessCache?.All ?? (IReadOnlyCollection<ConstellationWitnessState>)Array.Empty<ConstellationWitnessState>())
            .OrderBy(s => s.Code, StringComparer.Ordinal).ToList();
        // A default is chosen only when nothing is selected. A set code is kept even if no row
        // carries it.
        if (_selectedConstellationCode == null) _selectedConstellationCode = states.FirstOrDefault()?.Code;
        double cy = 0;
        // The promise line sits above the rows whenever any pending pool exists, and pushes them
        // down by its height plus 8.
        if (HasPromiseTonight)
            cy = AddScrollableText(composer, GlyphPromise + LangOr("grimoire-promise-row", "A promise waits tonight"),
                CairoFont.WhiteSmallText().WithColor(PromiseGold), 10, cy, _sidebarWidth - 20) + 8;
        foreach (ConstellationWitnessState s in states)
        {
            string code = s.Code;
            // The label shows the rung's enum name. The selected row gets the amber hourglass, an
            // attuned row a green check, and other rows no icon.
            cy += AddSidebarRowButton(composer, $"{ConstellationName(code)} ({s.Rung})",
                code == _selectedConstellationCode ? StatusIcon.HourglassAmber : s.Rung == WitnessRung.Attuned ? StatusIcon.CheckGreen : StatusIcon.None,
                new ActionConsumable(() => Select(() => _selectedConstellationCode = code)), 10, cy, _sidebarWidth - 20, 28) + 4;
        }
        return cy;
    }

    private double ComposeConstellationsDetailInner(GuiComposer composer)
    {
        double x = 10, y = 10, w = _contentPaneWidth - 20;
        if (HasPromiseTonight)
            y = AddScrollableText(composer, GlyphPromise + LangOr("grimoire-promise-tonight", "Tonight the sky keeps a promise for you: watch it."),
                CairoFont.WhiteSmallText().WithColor(PromiseGold).WithFontSize(16), x, y, w) + 10;
        ConstellationWitnessState s = _witnessCache?.Get(_selectedConstellationCode);
        if (s == null)
        {
            GrimoireTheme.ComposeNoSelectionPrompt(composer, "rentevo:grimoire-select-constellation", "Select a constellation on the left.", x, y, w);
            return y + 100;
        }
        y = AddScrollableText(composer, ConstellationName(s.Code), GrimoireTheme.Title(), x, y, w) + 6;
        // The rung's enum name, lower-cased, forms the lang key. For example, Attuned looks up
        // "rung-attuned", with "Attuned" as the fallback.
        y = AddScrollableText(composer, string.Format(LangOr("grimoire-constellation-rung", "Your knowledge: {0}"), LangOr("rung-" + s.Rung.ToString().ToLowerInvariant(), s.Rung.ToString())),
            GrimoireTheme.Banner(17), x, y, w) + 6;
        y = AddScrollableText(composer, string.Format(LangOr("grimoire-constellation-counts", "Revealed {0} times, witnessed {1} times over {2} nights"), s.RevealCount, s.WitnessCount, s.DistinctNightCount),
            GrimoireTheme.Info(15), x, y, w) + 10;
        // Lists each recipe that requires this constellation. Unwitnessed codes count as rung None
        // for the lookup. A recipe with no missing pieces gets a check mark, and otherwise each
        // gap is appended as the constellation's name with the rung it has over the rung it needs.
        foreach (ConstellationRecipe recipe in ConstellationRecipes.All.Where(r => r.Requires.ContainsKey(s.Code)))
        {
            var gaps = ConstellationLore.MissingPieces(recipe, code => (int)(_witnessCache.Get(code)?.Rung ?? WitnessRung.None));
            y = AddScrollableText(composer, (gaps.Count == 0 ? "✔ " : "• ") + LangOr("recipe-" + recipe.Code, recipe.Code)
                + string.Concat(gaps.Select(g => $"  {ConstellationName(g.Code)} {(WitnessRung)g.HaveRungValue}/{(WitnessRung)g.NeededRungValue}")),
                GrimoireTheme.Body(15), x, y, w) + 4;
        }
        return y + 10;
    }
}
