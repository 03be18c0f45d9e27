/*
 * Builds the grimoire dialog's layout and its Hours tab. Compose sizes the dialog from the screen
 * and a clamped width preference, and drops a saved tab with nothing to show back to Clues. It
 * then adds a tab strip, a clipped scrolling sidebar and a clipped scrolling detail pane for the
 * active tab, and sets scrollbar heights from the heights those panes report. Tab clicks, the
 * sidebar toggle and cache change events update state and call RequestCompose. The scroll handlers
 * pan the inner bounds that Compose creates, so they do nothing until Compose has run. The Hours
 * tab shows the current time and sky phase, a moon countdown, rows from a yearly almanac and a
 * glossary.
 */
using RenteVo.Altar;
using RenteVo.Celestial;
using RenteVo.Config;
using RenteVo.Gui;
using RenteVo.Idol;
using RenteVo.Shipwright;
using RenteVo.Systems;
using RenteVo.Totem;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace RenteVo.Gui;

public partial class GuiDialogGrimoire : GuiDialogGeneric
{
    // ── Layout ───────────────────────────────────────────────

    private void Compose()
    {
        // Frame pixels divided by the GUI scale give the screen size in GUI units, which all the
        // bounds below use; 1920 px at scale 1.5 gives 1280.
        double screenW = capi.Render.FrameWidth / RuntimeEnv.GUIScale;
        double screenH = capi.Render.FrameHeight / RuntimeEnv.GUIScale;

        // Missing prefs give 38, and a saved value outside 38..60 is clamped, so 75 becomes 60. At
        // 1280 wide, 38% is 486.4, which the 500 floor then raises.
        int percent = Math.Clamp(RenteVoModSystem.ClientPrefs?.GrimoireWidthPercent ?? 38, 38, 60);
        _dialogWidth = Math.Max(500.0, screenW * (percent / 100.0));
        _dialogHeight = Math.Max(400.0, screenH * DIALOG_HEIGHT_FRACTION);
        _sidebarWidth = _dialogWidth * SIDEBAR_WIDTH_FRACTION;
        // Holds back 30 units for the margin between the sidebar and the content area.
        _contentWidth = _dialogWidth - _sidebarWidth - 30.0;
        _imageSize = _contentWidth * 0.55;
        // The body starts below the title bar and the tab row, which sits at y 35 with height 26
        // and so ends at 61.
        _bodyOriginY = 69.0;
        ResetScrollLayoutTracking();

        // Demote a saved tab that no longer has anything to show.
        if (_activeTab == GrimoireTab.Patterns && BuildPatternsTemplateList().Count == 0)
        {
            _activeTab = GrimoireTab.Clues;
        }
        // Mastery survives with no templates if any fixture mastery progress exists;
        // ComposeTabStrip uses the same test to decide whether the tab button is shown.
        if (_activeTab == GrimoireTab.Mastery
            && BuildMasteryTemplateList().Count == 0
            && !_idolCache.HasAnyFixtureMasteryProgress)
        {
            _activeTab = GrimoireTab.Clues;
        }
        if (_activeTab == GrimoireTab.Altars && !HasAnyJourneyStages())
        {
            _activeTab = GrimoireTab.Clues;
        }
        // Constellations is kept if constellation rows exist or a promise is waiting tonight.
        if (_activeTab == GrimoireTab.Constellations && !HasAnyConstellationRows() && !HasPromiseTonight)
        {
            _activeTab = GrimoireTab.Clues;
        }

        // The outer bounds autosize around the fixed-size dialog bounds and centre the whole
        // dialog on screen.
        var deepDialogBounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle);
        var dialogBounds = ElementBounds.Fixed(0, 0, _dialogWidth, _dialogHeight);

        var composer = capi.Gui.CreateCompo(DialogKey, deepDialogBounds)
            .AddShadedDialogBG(dialogBounds, true, 5.0, 0.75f)
            .AddDialogTitleBar(
                Lang.Get("rentevo:grimoire-title", "Ritual Grimoire"),
                () => TryClose())
            .BeginChildElements(dialogBounds);

        ComposeTabStrip(composer);

        // When collapsed, the content starts at x 10 and spans the dialog width minus 30. Either
        // way, 40 more is removed for the scrollbar. For a 500-wide collapsed dialog, the content
        // is 430 wide and its scrollbar sits at 10 + 430 + 3 = 443.
        bool collapsed = SidebarCollapsed;
        double contentX = collapsed ? 10 : _sidebarWidth + 20;
        double contentWidth = (collapsed ? _dialogWidth - 10 - 20 : _contentWidth) - 40;
        _contentPaneWidth = contentWidth;

        double contentClipHeight = _dialogHeight - _bodyOriginY - 10;
        _contentClipHeight = contentClipHeight;
        var contentClipBounds = ElementBounds.Fixed(contentX, _bodyOriginY, contentWidth, contentClipHeight);
        // The inner box is 8000 tall so its children are not cut off by their own parent. The clip
        // bounds decide what is visible, and OnContentPaneScroll shifts this box's fixedY.
        _contentInnerBounds = ElementBounds.Fixed(0, 0, contentWidth, 8000);
        double scrollbarX = contentX + contentWidth + 3;
        var scrollbarBounds = ElementBounds.Fixed(scrollbarX, _bodyOriginY, 20, contentClipHeight);

        // The sidebar clip stops 4 units short of the sidebar width, and its scrollbar starts at
        // that edge.
        double sidebarWidth = _sidebarWidth - 4;
        var sidebarClipBounds = ElementBounds.Fixed(0, _bodyOriginY, sidebarWidth, contentClipHeight);
        _sidebarInnerBounds = ElementBounds.Fixed(0, 0, sidebarWidth, 8000);
        var sidebarScrollbarBounds = ElementBounds.Fixed(sidebarWidth, _bodyOriginY, 20, contentClipHeight);

        // Compose-time size of the scrolled virtual coords — for the scrollbar
        // thumb heights only (SingleComposer is not yet assigned here).
        double scrollVirtualHeight = _bodyOriginY;
        // Stays 0 when the sidebar is collapsed, because ComposeSidebarClipped then returns 0.
        double sidebarVirtualHeight = 0;

        // Every case follows the same order: the sidebar, then the detail pane inside
        // BeginClip/BeginChildElements, closed by EndChildElements/EndClip, then the content
        // scrollbar. These calls must stay paired, or the children would nest under the wrong
        // parent.
        switch (_activeTab)
        {
            case GrimoireTab.Clues:
                // Rebuilt before the sidebar is composed, so the sidebar and the pane list the
                // current clues.
                RebuildClueNavigationList();
                sidebarVirtualHeight = ComposeSidebarClipped(
                    composer, sidebarClipBounds, sidebarScrollbarBounds,
                    () => ComposeSidebar(composer));

                GuiElementClipHelpler.BeginClip(composer, contentClipBounds)
                    .BeginChildElements(_contentInnerBounds);
                scrollVirtualHeight = ComposeContentPaneInner(composer);
                GuiElementClipHelpler.EndClip(composer.EndChildElements());

                composer.AddVerticalScrollbar(
                    OnContentPaneScroll,
                    scrollbarBounds,
                    "contentScroll");

                // The navigation arrows are added after the clip is closed, so they stay fixed
                // while the pane scrolls.
                ComposeClueNavArrows(composer, contentX, contentWidth);
                break;

            case GrimoireTab.Patterns:
                sidebarVirtualHeight = ComposeSidebarClipped(
                    composer, sidebarClipBounds, sidebarScrollbarBounds,
                    () => ComposePatternsSidebar(composer, BuildPatternsTemplateList()));

                GuiElementClipHelpler.BeginClip(composer, contentClipBounds)
                    .BeginChildElements(_contentInnerBounds);
                scrollVirtualHeight = ComposePatternsDetailInner(composer, BuildPatternsTemplateList());
                GuiElementClipHelpler.EndClip(composer.EndChildElements());

                composer.AddVerticalScrollbar(
                    OnContentPaneScroll,
                    scrollbarBounds,
                    "contentScroll");
                break;

            case GrimoireTab.Mastery:
                sidebarVirtualHeight = ComposeSidebarClipped(
                    composer, sidebarClipBounds, sidebarScrollbarBounds,
                    () => ComposeMasterySidebar(composer, BuildMasteryTemplateList()));

                GuiElementClipHelpler.BeginClip(composer, contentClipBounds)
                    .BeginChildElements(_contentInnerBounds);
                scrollVirtualHeight = ComposeMasteryDetailInner(composer, BuildMasteryTemplateList());
                GuiElementClipHelpler.EndClip(composer.EndChildElements());

                composer.AddVerticalScrollbar(
                    OnContentPaneScroll,
                    scrollbarBounds,
                    "contentScroll");
                break;

            case GrimoireTab.Journeys:
                // Journeys has no check before the switch. A missing or empty journey cache is
                // handled here by storing Clues as the tab and jumping to that case, so the Clues
                // content is composed in this same pass.
                if (_journeyCache is not { HasAnyJourneys: true })
                {
                    _activeTab = GrimoireTab.Clues;
                    goto case GrimoireTab.Clues;
                }

                sidebarVirtualHeight = ComposeSidebarClipped(
                    composer, sidebarClipBounds, sidebarScrollbarBounds,
                    () => ComposeJourneysSidebar(composer));

                GuiElementClipHelpler.BeginClip(composer, contentClipBounds)
                    .BeginChildElements(_contentInnerBounds);
                scrollVirtualHeight = ComposeJourneysDetailInner(composer);
                GuiElementClipHelpler.EndClip(composer.EndChildElements());

                composer.AddVerticalScrollbar(
                    OnContentPaneScroll,
                    scrollbarBounds,
                    "contentScroll");
                break;

            case GrimoireTab.Altars:
                // Repeats the earlier Altars check, since the tab can also arrive here by other
                // routes; the goto composes Clues in this pass.
                if (!HasAnyJourneyStages())
                {
                    _activeTab = GrimoireTab.Clues;
                    goto case GrimoireTab.Clues;
                }

                sidebarVirtualHeight = ComposeSidebarClipped(
                    composer, sidebarClipBounds, sidebarScrollbarBounds,
                    () => ComposeAltarsSidebar(composer));

                GuiElementClipHelpler.BeginClip(composer, contentClipBounds)
                    .BeginChildElements(_contentInnerBounds);
                scrollVirtualHeight = ComposeAltarsDetailInner(composer);
                GuiElementClipHelpler.EndClip(composer.EndChildElements());

                composer.AddVerticalScrollbar(
                    OnContentPaneScroll,
                    scrollbarBounds,
                    "contentScroll");
                break;

            case GrimoireTab.Constellations:
                if (!HasAnyConstellationRows() && !HasPromiseTonight)
                {
                    _activeTab = GrimoireTab.Clues;
                    goto case GrimoireTab.Clues;
                }

                sidebarVirtualHeight = ComposeSidebarClipped(
                    composer, sidebarClipBounds, sidebarScrollbarBounds,
                    () => ComposeConstellationsSidebar(composer));

                GuiElementClipHelpler.BeginClip(composer, contentClipBounds)
                    .BeginChildElements(_contentInnerBounds);
                scrollVirtualHeight = ComposeConstellationsDetailInner(composer);
                GuiElementClipHelpler.EndClip(composer.EndChildElements());

                composer.AddVerticalScrollbar(
                    OnContentPaneScroll,
                    scrollbarBounds,
                    "contentScroll");
                break;

            // Hours has no fallback, because its tab button is always shown.
            case GrimoireTab.Hours:
                sidebarVirtualHeight = ComposeSidebarClipped(
                    composer, sidebarClipBounds, sidebarScrollbarBounds,
                    () => ComposeHoursSidebar(composer));

                GuiElementClipHelpler.BeginClip(composer, contentClipBounds)
                    .BeginChildElements(_contentInnerBounds);
                scrollVirtualHeight = ComposeHoursDetailInner(composer);
                GuiElementClipHelpler.EndClip(composer.EndChildElements());

                composer.AddVerticalScrollbar(
                    OnContentPaneScroll,
                    scrollbarBounds,
                    "contentScroll");
                break;
        }

        // Closes the dialogBounds child group that was opened in the composer chain, then builds
        // the elements.
        composer.EndChildElements().Compose();
        // The scrollbars can only be found through SingleComposer once it is assigned, which is
        // why their heights are set after this point.
        SingleComposer = composer;
        float thumbHeight = (float)contentClipHeight;
        // A richtext slice can resolve taller than its composed box, so the
        // measured height is raised to the registered richtext bottoms.
        scrollVirtualHeight = RaiseToRegisteredRichtextBottoms(scrollVirtualHeight);
        // Adds 200 units of slack below the content, and never goes below the visible height. In a
        // 500-tall clip, content of 300 gives max(500, 500) = 500, and content of 900 gives 1100.
        float contentTotal = Math.Max(thumbHeight, (float)(scrollVirtualHeight + 200.0));
        GuiComposerHelpers.GetScrollbar(SingleComposer, "contentScroll")
            ?.SetHeights(thumbHeight, contentTotal);
        // The sidebar gets 12 units of slack. A collapsed sidebar added no "sidebarScroll", so the
        // null-conditional skips the call.
        GuiComposerHelpers.GetScrollbar(SingleComposer, "sidebarScroll")
            ?.SetHeights(thumbHeight, Math.Max(thumbHeight, (float)(sidebarVirtualHeight + 12.0)));
    }

    // ── Sidebar drawer: collapsed arrow + tabs ───────────────
    // Clips the sidebar into its scroll container and adds its scrollbar;
    // a collapsed sidebar composes nothing.
    private double ComposeSidebarClipped(
        GuiComposer composer, ElementBounds clipBounds, ElementBounds scrollBounds,
        Func<double> composeSidebar)
    {
        // Returning 0 adds no clip and no scrollbar, which is why Compose's lookup of
        // "sidebarScroll" may find nothing.
        if (SidebarCollapsed)
        {
            return 0;
        }

        // _sidebarInnerBounds is assigned in Compose before any call to this method.
        GuiElementClipHelpler.BeginClip(composer, clipBounds)
            .BeginChildElements(_sidebarInnerBounds!);
        double height = composeSidebar();
        GuiElementClipHelpler.EndClip(composer.EndChildElements());

        // The scrollbar is added after the clip is closed, so it does not move with the scrolled
        // content.
        AddSidebarScrollbar(composer, OnSidebarScroll, scrollBounds, clipBounds, "sidebarScroll");
        return height;
    }

    private void ComposeTabStrip(GuiComposer composer)
    {
        // The collapse toggle takes x 10 to 34, and the tabs start at x 38.
        double row1Y = 35;
        double tabOriginX = 38;
        composer.AddSmallButton((SidebarCollapsed ? ">" : "<"), OnToggleSidebarCollapsed,
            ElementBounds.Fixed(10, row1Y, 24, 26), EnumButtonStyle.Small);

        bool hasPatterns = BuildPatternsTemplateList().Count > 0;
        bool hasMastery = BuildMasteryTemplateList().Count > 0 || _idolCache.HasAnyFixtureMasteryProgress;
        bool hasJourneys = _journeyCache is { HasAnyJourneys: true };
        bool hasAltars = HasAnyJourneyStages();
        bool hasConstellations = HasAnyConstellationRows() || HasPromiseTonight;
        // Clues and Hours are always shown, so the count starts at 2; each optional tab adds one.
        // The row width, less 48 for margins and the toggle and less the gaps, is shared equally.
        // A 500-wide dialog with all seven tabs gives (452 - 24) / 7 ≈ 61.1 per tab.
        int enabledLen = 2
            + (hasPatterns ? 1 : 0)
            + (hasMastery ? 1 : 0)
            + (hasJourneys ? 1 : 0)
            + (hasAltars ? 1 : 0)
            + (hasConstellations ? 1 : 0);

        const double tabGap = 4;
        double tabSlotW = (_dialogWidth - 20 - 24 - 4 - tabGap * Math.Max(enabledLen - 1, 0)) / enabledLen;

        var clueTabBounds = ElementBounds.Fixed(tabOriginX, row1Y, tabSlotW, 26);
        string clueLabel = FormatTabLabel(Lang.Get("rentevo:grimoire-tab-clues", "Clues"), GrimoireTab.Clues);
        composer.AddSmallButton(clueLabel, () => OnTabClicked(GrimoireTab.Clues),
            clueTabBounds, EnumButtonStyle.Small);

        // slot counts the tabs already placed, so a hidden tab leaves no gap. The order here must
        // match the checks used for enabledLen, or the tabs would overrun the row.
        int slot = 1;
        if (hasPatterns)
        {
            double patternsX = tabOriginX + (tabSlotW + tabGap) * slot;
            var patternsTabBounds = ElementBounds.Fixed(patternsX, row1Y, tabSlotW, 26);
            string patternsLabel = FormatTabLabel(Lang.Get("rentevo:grimoire-tab-patterns", "Patterns"), GrimoireTab.Patterns);
            composer.AddSmallButton(patternsLabel, () => OnTabClicked(GrimoireTab.Patterns),
                patternsTabBounds, EnumButtonStyle.Small);
            slot++;
        }

        if (hasMastery)
        {
            double masteryX = tabOriginX + (tabSlotW + tabGap) * slot;
            var masteryTabBounds = ElementBounds.Fixed(masteryX, row1Y, tabSlotW, 26);
            string masteryLabel = FormatTabLabel(Lang.Get("rentevo:grimoire-tab-mastery", "Mastery"), GrimoireTab.Mastery);
            composer.AddSmallButton(masteryLabel, () => OnTabClicked(GrimoireTab.Mastery),
                masteryTabBounds, EnumButtonStyle.Small);
            slot++;
        }

        if (hasJourneys)
        {
            var journeysTabBounds = ElementBounds.Fixed(tabOriginX + (tabSlotW + tabGap) * slot, row1Y, tabSlotW, 26);
            string journeysLabel = FormatTabLabel(Lang.Get("rentevo:grimoire-tab-journeys", "Journeys"), GrimoireTab.Journeys);
            composer.AddSmallButton(journeysLabel, () => OnTabClicked(GrimoireTab.Journeys),
                journeysTabBounds, EnumButtonStyle.Small);
            slot++;
        }

        if (hasAltars)
        {
            var altarsTabBounds = ElementBounds.Fixed(tabOriginX + (tabSlotW + tabGap) * slot, row1Y, tabSlotW, 26);
            string altarsLabel = FormatTabLabel(Lang.Get("rentevo:grimoire-tab-altars", "Altars"), GrimoireTab.Altars);
            composer.AddSmallButton(altarsLabel, () => OnTabClicked(GrimoireTab.Altars),
                altarsTabBounds, EnumButtonStyle.Small);
            slot++;
        }

        if (hasConstellations)
        {
            var constX = tabOriginX + (tabSlotW + tabGap) * slot;
            var constTabBounds = ElementBounds.Fixed(constX, row1Y, tabSlotW, 26);
            bool glow = HasPromiseTonight;
            string constLabel = FormatTabLabel(
                (glow ? GlyphPromise : "") + LangOr("grimoire-tab-constellations", "Constellations"),
                GrimoireTab.Constellations);

            // AddSmallButton takes no font, so the gold button is built by hand. Its normal font
            // is gold, and its active font uses a cloned copy of the standard active colour array.
            if (glow)
            {
                // A promise waiting tonight gets its label in gold.
                var normalFont = CairoFont.SmallButtonText(EnumButtonStyle.Small);
                normalFont.Color = PromiseGold;
                var activeFont = CairoFont.SmallButtonText(EnumButtonStyle.Small);
                activeFont.Color = (double[])GuiStyle.ActiveButtonTextColor.Clone();
                var btn = new GuiElementTextButton(capi, constLabel,
                    normalFont,
                    activeFont,
                    () => OnTabClicked(GrimoireTab.Constellations),
                    constTabBounds, EnumButtonStyle.Small);
                // Copies the font's orientation onto the button, which AddSmallButton would
                // otherwise take care of.
                btn.SetOrientation(normalFont.Orientation);
                composer.AddInteractiveElement(btn, null);
            }
            else
            {
                composer.AddSmallButton(constLabel, () => OnTabClicked(GrimoireTab.Constellations),
                    constTabBounds, EnumButtonStyle.Small);
            }
            slot++;
        }

        {
            // Hours is always last; by this point slot equals enabledLen - 1, the final slot.
            var hoursTabBounds = ElementBounds.Fixed(tabOriginX + (tabSlotW + tabGap) * slot, row1Y, tabSlotW, 26);
            string hoursLabel = FormatTabLabel(LangOr("grimoire-tab-hours", "Hours"), GrimoireTab.Hours);
            composer.AddSmallButton(hoursLabel, () => OnTabClicked(GrimoireTab.Hours),
                hoursTabBounds, EnumButtonStyle.Small);
        }
    }

    /// <summary>
    /// Without loaded prefs, the sidebar reads as expanded.
    /// </summary>
    private static bool SidebarCollapsed => RenteVoModSystem.ClientPrefs?.GrimoireSidebarCollapsed ?? false;

    private bool OnToggleSidebarCollapsed()
    {
        var prefs = RenteVoModSystem.ClientPrefs;
        // Without prefs, the toggle does nothing but still reports the click as handled.
        if (prefs == null) return true;
        prefs.GrimoireSidebarCollapsed = !prefs.GrimoireSidebarCollapsed;
        // Saved before the recompose, so the new state outlasts the dialog.
        prefs.Save(capi);
        RequestCompose();
        return true;
    }

    private string FormatTabLabel(string label, GrimoireTab tabForThisButton)
    {
        // The active tab is marked with "▪ ", and the other tabs are padded with two spaces so
        // that the labels line up.
        string prefix = tabForThisButton == _activeTab ? "▪ " : "  ";
        return prefix + label;
    }

    private bool OnTabClicked(GrimoireTab tab)
    {
        // Clicking the tab that is already active skips the recompose.
        if (_activeTab == tab) return true;
        _activeTab = tab;
        RequestCompose();
        return true;
    }

    private void OnCacheStateChanged()
    {
        if (!IsOpened())
        {
            return;
        }
        // If the selected clue is no longer in the cache, and is not the survey page, the
        // selection moves to the first clue before the rebuild.
        if (_activeTab == GrimoireTab.Clues && _selectedClueId != null
            && _selectedClueId != SurveyPageId
            && _cache.GetClue(_selectedClueId) == null)
        {
            AutoSelectFirstClue();
        }
        RequestCompose();
    }

    // ── Text helpers ─────────────────────────────────────────

    private static string TruncateTitle(string title, int maxLen)
    {
        // Strips one "Cryptic Diagram" prefix in either its em-dash or hyphen form, then cuts the
        // text to maxLen including the ellipsis. With maxLen 10, "Cryptic Diagram — Stone circle"
        // becomes "Stone cir…". Non-empty text needs a maxLen of at least 1, because the cut uses
        // maxLen - 1.
        if (string.IsNullOrEmpty(title)) return "";
        string trimmed = title;
        if (trimmed.StartsWith("Cryptic Diagram — "))
            trimmed = trimmed["Cryptic Diagram — ".Length..];
        if (trimmed.StartsWith("Cryptic Diagram - "))
            trimmed = trimmed["Cryptic Diagram - ".Length..];
        if (trimmed.Length <= maxLen) return trimmed;
        return trimmed[..(maxLen - 1)] + "…";
    }

    private string ResolveTemplateDisplayName(IdolTemplate tmpl)
    {
        // Falls back to TemplateId when there is no lang key or the key has no translation.
        if (tmpl == null) return "";
        if (!string.IsNullOrEmpty(tmpl.DisplayNameLangKey))
        {
            var resolved = Lang.GetIfExists(tmpl.DisplayNameLangKey);
            if (!string.IsNullOrEmpty(resolved)) return resolved;
        }
        return tmpl.TemplateId;
    }

    private static string ResolveTierLabel(string tier)
    {
        if (string.IsNullOrEmpty(tier)) return "";
        // The key uses the lowercased tier, so "Rare" looks up "rentevo:idol-quality-rare"; with
        // no translation, the raw tier is returned.
        var key = "rentevo:idol-quality-" + tier.ToLowerInvariant();
        var resolved = Lang.GetIfExists(key);
        return string.IsNullOrEmpty(resolved) ? tier : resolved;
    }

    private bool HasAnyJourneyStages() => CumulativeJourneyStages() > 0;

    /// <summary>The Altars page's own tally — finished journeys count every
    /// stage.</summary>
    private int CumulativeJourneyStages()
    {
        if (_journeyCache == null || !_journeyCache.HasAnyJourneys) return 0;
        int total = 0;
        foreach (var entry in _journeyCache.AllEntries)
        {
            if (entry == null) continue;
            // A finished journey counts MaxStages and an unfinished one counts CurrentStage. One
            // finished journey of 5 stages plus one at stage 2 totals 7. Null entries are skipped.
            total += entry.IsComplete ? entry.MaxStages : entry.CurrentStage;
        }

        return total;
    }

    // The sidebar and detail-pane scrollbars each pan their own clip by
    // offsetting the retained inner bounds.

    private void OnContentPaneScroll(float value)
    {
        if (_contentInnerBounds == null) return;
        // A negative offset moves the content up by the scroll amount; CalcWorldBounds then
        // recomputes the absolute positions of the children.
        _contentInnerBounds.fixedY = -value;
        _contentInnerBounds.CalcWorldBounds();
    }

    private void OnSidebarScroll(float value)
    {
        if (_sidebarInnerBounds == null) return;
        _sidebarInnerBounds.fixedY = -value;
        _sidebarInnerBounds.CalcWorldBounds();
    }

    // ── IDialog ──────────────────────────────────────────────

    public override string ToggleKeyCombinationCode => DialogKey;

    public override double DrawOrder => 0.5;
    public override bool PrefersUngrabbedMouse => true;

    public override void Dispose()
    {
        // Each cache handler is removed before the base dispose; the optional caches are
        // null-checked.
        _cache.StateChanged -= OnCacheStateChanged;
        _idolCache.StateChanged -= OnCacheStateChanged;
        if (_resonanceCache != null) _resonanceCache.StateChanged -= OnCacheStateChanged;
        if (_journeyCache != null) _journeyCache.StateChanged -= OnCacheStateChanged;
        if (_totemMasteryCache != null) _totemMasteryCache.StateChanged -= OnCacheStateChanged;
        if (_witnessCache != null) _witnessCache.StateChanged -= OnCacheStateChanged;
        if (_pendingAnswers != null) _pendingAnswers.StateChanged -= OnCacheStateChanged;
        if (_surveyCache != null) _surveyCache.StateChanged -= OnCacheStateChanged;
        if (_clueSurveyCache != null) _clueSurveyCache.StateChanged -= OnCacheStateChanged;
        base.Dispose();
    }

    // ── Hours tab: the sky's own clock ──────────────────────

    private double ComposeHoursSidebar(GuiComposer composer)
    {
        // The returned height adds up as follows: the title takes 40, the blurb takes its measured
        // height, or 80 if the richtext lookup fails, and 12 is added at the bottom.
        double leftInset = 8;
        double yToSet = 10;
        double innerWidth = _sidebarWidth - 28;

        GuiElementDynamicTextHelper.AddDynamicText(composer,
            LangOr("hours-sidebar-title", "The Sky Clock"),
            GrimoireTheme.Title(),
            ElementBounds.Fixed(leftInset, yToSet, innerWidth, 30),
            "hoursSbTitle");
        yToSet += 40;

        var blurbBounds = ElementBounds.Fixed(leftInset, yToSet, innerWidth, 600);
        composer.AddRichtext(
            LangOr("hours-sidebar-blurb",
                "The Grimoire keeps the sky's own time: dawn, dusk and the moon as they truly stand " +
                "over you, not as any clock pretends. Consult this page before any rite that names an hour."),
            GrimoireTheme.Info(15),
            blurbBounds, "hoursSidebarBlurb");
        var blurbText = GuiComposerHelpers.GetRichtext(composer, "hoursSidebarBlurb");
        if (blurbText != null)
        {
            // BeforeCalcBounds lays out the richtext, so fixedHeight holds the wrapped height
            // rather than the 600 given to the box.
            blurbText.BeforeCalcBounds();
            yToSet += blurbText.Bounds.fixedHeight;
        }
        else
        {
            yToSet += 80;
        }

        return yToSet + 12;
    }

    private double ComposeHoursDetailInner(GuiComposer composer)
    {
        double x = 10;
        double y = 10;
        double paneW = _contentPaneWidth - 20;
        int keySeq = 0;

        var cal = capi.World.Calendar;
        var player = capi.World.Player;
        Vec3d pos = player.Entity.Pos.XYZ;
        List<AlmanacRow> rows = SkyAlmanac.BuildYear(cal, pos);
        // rows[0] is treated as today's row, and the almanac loop below starts at 1, so BuildYear
        // must return at least one row.
        AlmanacRow today = rows[0];

        // ── Today's sky, said in the place's own words ──

        slot(LangOr("hours-title", "Of the Hours"), GrimoireTheme.Title(), 30, 0, 42);

        // Max keeps the division from hitting zero. The double modulo wraps negative TotalDays
        // into range: with 12 days a year, TotalDays of -1 gives day 11, and 30.5 gives day 6,
        // shown as day 7 of year 2.
        int daysPerYear = Math.Max(1, cal.DaysPerYear);
        int dayOfYear = (int)((cal.TotalDays % daysPerYear + daysPerYear) % daysPerYear);
        int year = (int)(cal.TotalDays / daysPerYear);
        slot(Lang.Get("rentevo:hours-clock", Hm(cal.HourOfDay), dayOfYear + 1, year),
            GrimoireTheme.Banner(17), 26, 0, 28);

        // The phase depends on the player's position as well as the calendar.
        DayPhase phase = SkyClock.GetPhase(cal, pos);
        slot(Lang.Get("rentevo:hours-now", SkyPhaseName(phase)), GrimoireTheme.Body(15), 22, 0, 30);

        slot(LangOr("hours-today-heading", "Today, at this sky"), GrimoireTheme.CategoryHeader(), 24, 0, 28);
        foreach (string line in AlmanacRowLines(today))
        {
            // Indented by 14; a gap of -1 advances by the 20-unit line height.
            slot(line, GrimoireTheme.Info(15), 20, 14, -1);
        }

        y += 12;
        slot(LangOr("moon-tracker-heading", "The Evening Sister"), GrimoireTheme.CategoryHeader(), 24, 0, 28);
        slot(Lang.Get("rentevo:moon-tracker-current", MoonName(cal.MoonPhase)), GrimoireTheme.Body(15), 22, 0, -1);
        // The countdowns use the exact moon phase rather than the enum. NightsWord turns 0 and 1
        // into "tonight" and "tomorrow night".
        double exact = cal.MoonPhaseExact;
        slot(Lang.Get("rentevo:hours-moon-fullnew",
            NightsWord(MoonClock.NightsUntil(exact, EnumMoonPhase.Full)),
            NightsWord(MoonClock.NightsUntil(exact, EnumMoonPhase.Empty))),
            GrimoireTheme.Info(15), 22, 0, 32);

        // ── The year, as the sky lives it ──

        slot(LangOr("hours-almanac-heading", "The turning of the year"), GrimoireTheme.CategoryHeader(), 24, 0, 28);
        // Starts at 1 because rows[0] was already shown as today. Each anchor gets a label, its
        // indented lines, and 8 extra units before the next anchor.
        for (int i = 1; i < rows.Count; i++)
        {
            slot(AnchorLabel(rows[i].Anchor), GrimoireTheme.Label(15), 22, 0, -1);
            foreach (string line in AlmanacRowLines(rows[i]))
            {
                slot(line, GrimoireTheme.Info(15), 20, 14, -1);
            }
            y += 8;
        }

        // ── What the words in this tab mean, said once ──

        y += 6;
        string glossary = LangOr("hours-glossary",
            "<strong>Of the words.</strong> Night is the hour the stars come out. Dawn and Dusk name the twilight " +
            "-- the sun climbing or sinking. Day, the sun clear of the horizon. Sunset, the instant the disc first " +
            "touches the rim of the world." +
            "<br><br><strong>Of the watches.</strong> Where the sky refuses a phase -- beneath the midnight sun, " +
            "or in the polar dark -- the rites keep the old watches instead: Dawn 3-9, Day 9-15, Dusk 15-21, " +
            "Night 21-3." +
            "<br><br><strong>The six-hour rule.</strong> No rite nor sign asks a window narrower than six full " +
            "hours, at every latitude, in every season; of the moon, no fewer than three nights in eight." +
            "<br><br><i>The southern skies mirror the seasons. Noon stands at twelve o'clock, always, everywhere.</i>");
        // The helper places the glossary richtext and returns the y below it.
        y = AddScrollableRichtext(composer, glossary, GrimoireTheme.Info(15), x, y, paneW, "hoursGlossary");

        // This height becomes scrollVirtualHeight in Compose, which later raises it to the
        // registered richtext bottoms.
        return y + 10;

        // Adds one line to the flow and advances y; a negative gap falls back
        // to the line height.
        void slot(string text, TextStyle style, double lineHeight, double indent, double gapBelow)
            => y = AddScrollableLine(
                composer, "hourSlot" + keySeq++, text, style, x, y,
                paneW, _contentInnerBounds!, widthFrac: -1, gapBelow: gapBelow < 0 ? lineHeight : gapBelow,
                leftIndent: indent);

    }

    /// <summary>
    /// The lang key uses the lowercased enum name, and the enum name itself is the fallback text.
    /// </summary>
    private static string SkyPhaseName(DayPhase phase)
        => LangOr("skyphase-" + phase.ToString().ToLowerInvariant(), phase.ToString());

    private static string MoonName(EnumMoonPhase phase)
        => LangOr("moonphase-" + phase.ToString().ToLowerInvariant(), phase.ToString());

    /// <summary>
    /// Any anchor that is not Today, DarkestDay or Equinox gets the brightest-day label.
    /// </summary>
    private static string AnchorLabel(AlmanacAnchor anchor) => anchor switch
    {
        AlmanacAnchor.Today => LangOr("hours-anchor-today", "Today"),
        AlmanacAnchor.DarkestDay => LangOr("hours-anchor-darkest", "The darkest day"),
        AlmanacAnchor.Equinox => LangOr("hours-anchor-equinox", "The equinox"),
        _ => LangOr("hours-anchor-brightest", "The brightest day"),
    };

    /// <summary>
    /// Counts above 1 go through the counted-nights lang entry, with the number as its argument.
    /// </summary>
    private static string NightsWord(int nights) => nights switch
    {
        0 => LangOr("moon-tracker-tonight", "tonight"),
        1 => LangOr("moon-tracker-tomorrow", "tomorrow night"),
        _ => Lang.Get("rentevo:moon-tracker-nights", nights),
    };

    /// <summary>"05:00" — a clock fraction past midnight, rounded to the minute.</summary>
    private static string Hm(float hour)
    {
        // Wraps the hour into 0..24 first, so -1.5 becomes 22.5, shown as "22:30". Rounding 23.999
        // gives 1440 minutes, and the modulo turns that into "00:00".
        hour %= 24f; if (hour < 0f) hour += 24f;
        int minute = ((int)Math.Round(hour * 60f)) % (24 * 60);
        return $"{minute / 60:00}:{minute % 60:00}";
    }
}
