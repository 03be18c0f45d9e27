/*
 * Renders the altar and clue tabs of a grimoire dialog, each as a sidebar list beside a scrollable
 * detail pane. Every compose method takes a running vertical position, adds elements below it and
 * returns the next free position, so callers can chain sections from top to bottom. Selection is
 * kept in instance fields: the chosen altar, the expanded ritual, the chosen clue and the stage
 * being viewed. Click handlers change one of these fields and call RequestCompose, which rebuilds
 * the dialog from that state. The altar guide is gated by a reveal tier worked out from cumulative
 * journey stages. The clue pane reads the client caches and the clue registry, asks the server for
 * a survey reading, and draws that reading once it has been cached.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using RenteVo.Gui.TextCarousel;

using RenteVo.Systems;
using RenteVo.Idol;
using RenteVo.Totem;
using RenteVo.Celestial;
using RenteVo.Shipwright;

namespace RenteVo.Gui
{
    public partial class GuiDialogGrimoire : GuiDialogGeneric
    {
        // --- Altars Tab ---
        private const int AltarMaxTiers = 5;
        /// <summary>
        /// Altar shown in the detail pane, compared case-insensitively. It stays null until the
        /// altar sidebar first composes, which then picks the first entry.
        /// </summary>
        private string _selectedAltarId;
        /// <summary>
        /// Ritual ids starting with this prefix (ordinal, case-sensitive) are hidden from the clue
        /// sidebar and do not count when deciding whether any clues exist.
        /// </summary>
        private const string JOURNEY_RITUAL_PREFIX = "totem-journey-";
        /// <summary>
        /// Clue id for which a survey was last requested during compose. It stops a new request
        /// from being sent on every rebuild of the same page.
        /// </summary>
        private string _lastClueSurveyRequestedId;
        private readonly ClientWitnessCache _witnessCache;
        private string _selectedConstellationCode;
        private const double CHART_MAX_SIZE = 230;

        public const string DialogKey = "rentevo-grimoire";

        private const double DIALOG_WIDTH_FRACTION = 0.38;
        private const double DIALOG_HEIGHT_FRACTION = 0.70;
        private const double SIDEBAR_WIDTH_FRACTION = 0.28;
        private const double IMAGE_SIZE_FRACTION = 0.55;

        private const int TAB_HEIGHT = 28;
        private const int TAB_GAP = 4;
        private const int NAV_HEIGHT = 40;
        private const int TOP_TAB_HEIGHT = 30;
        private const int TOP_TAB_BOTTOM_GAP = 8;
        private const int TITLE_BAR_CLEARANCE = 31;
        private const int COLLAPSE_BTN_WIDTH = 24;

        private double _sidebarWidth;
        private double _contentWidth;
        private double _dialogHeight;
        private double _dialogWidth;
        private double _imageSize;

        private double _bodyOriginY;

        private readonly ClientClueStateCache _cache;
        private readonly ScrollClueRegistry _clueRegistry;
        private readonly ClientIdolStateCache _idolCache;
        private readonly IdolTemplateRegistry _idolTemplates;
        private readonly ClientResonanceCache _resonanceCache;
        private readonly ClientSpiritJourneyCache _journeyCache;
        private readonly ClientTotemMasteryCache _totemMasteryCache;
        private readonly ClientShipyardSurveyCache _surveyCache;
        private readonly ClientClueSurveyCache _clueSurveyCache;

        private ElementBounds _contentInnerBounds;
        private ElementBounds _sidebarInnerBounds;
        private double _contentClipHeight;
        private double _contentPaneWidth;

        private GrimoireTab _activeTab;

        private readonly ClientPendingAnswers _pendingAnswers;
        private const string GlyphPromise = "★ ";

        /// <summary>
        /// Ritual whose clues are expanded under its header in the sidebar. Clues of other rituals
        /// stay collapsed.
        /// </summary>
        private string _selectedRitualId;
        /// <summary>
        /// Holds either a real clue id or the SurveyPageId sentinel. The sentinel sends the detail
        /// pane to the survey panel and suppresses the clue navigation arrows.
        /// </summary>
        private string _selectedClueId;
        /// <summary>
        /// Stage page the reader is browsing; null means the latest revealed stage is shown. The
        /// value is clamped at render time, so a value left over from another clue cannot index
        /// past this clue's stages.
        /// </summary>
        private int? _viewingStage;
        private int? _viewingJourneyClueStage;
        private string _selectedPatternTemplateId;
        private string _selectedMasteryTemplateId;

        private const string CARVING_TOOLS_GUIDE_ID = "__rentevo_carving_tools_guide__";
        private const string SELECTION_SUPPRESSION_PAGE_ID = "__rentevo_selection_suppression__";

        private string _selectedJourneyTypeId;

        private const double PATTERN_IMG_HEADER_HEIGHT = 24;
        private const double PATTERN_IMG_HEADER_GAP = 4;
        private const double PATTERN_IMG_WIDTH_FRACTION = 0.55;
        private const double PATTERN_IMG_MIN_SIZE = 90;
        private const double PATTERN_IMG_MAX_SIZE = 260;
        private const double PATTERN_IMG_SECTION_GAP = 8;

        private int _scrollElemCounter;

        private const double SIDEBAR_ICON_GUTTER = 24;
        /// <summary>
        /// Also used as the horizontal indent of clue and survey rows nested under a ritual header.
        /// </summary>
        private const double SIDEBAR_ICON_SIZE = 15;
        private const double SIDEBAR_ROW_TEXT_PAD = 8;

        /// <summary>
        /// Sentinel stored in _selectedClueId for the shipwright survey row. The detail pane tests
        /// for it before any clue lookup, because the registry holds no clue with this id.
        /// </summary>
        internal const string SurveyPageId = "__shipwright-survey__";
        /// <summary>
        /// Only the ritual with exactly this id gets the extra survey row appended after its clues.
        /// </summary>
        private const string ShipwrightRitualId = "shipwright-ritual";
        private const double SurveyGlyphColumnWidth = 48;

        // ============================================================
        // ALTARS SIDEBAR (list of altar entries)
        // ============================================================
        private double ComposeAltarsSidebar(GuiComposer composer)
        {
            double cy = 0;
            double textX = 10;
            // One tier is computed for the whole list, so every altar row carries the same badge
            // and the same lock state.
            int tier = ComputeAltarRevealTier();

            // Defaults to the first entry so the detail pane has content on first open. It stays
            // null when the entry list is empty.
            if (_selectedAltarId == null)
            {
                _selectedAltarId = AltarEntries.Length > 0 ? AltarEntries[0].Id : null;
            }

            for (int i = 0; i < AltarEntries.Length; i++)
            {
                AltarEntryDefinition entry = AltarEntries[i];
                bool selected = string.Equals(entry.Id, _selectedAltarId, StringComparison.OrdinalIgnoreCase);
                // An entry counts as unlocked only at the full tier of 5. Any lower tier shows the
                // no-entry icon unless the row is selected.
                bool locked = tier < 5;

                // Selection takes precedence over lock state: the selected row shows the amber
                // hourglass, an unselected row shows the green check when unlocked, and the
                // no-entry icon otherwise.
                StatusIcon icon = selected ? StatusIcon.HourglassAmber
                    : !locked ? StatusIcon.CheckGreen
                    : StatusIcon.LockedNoEntry;

                string displayName = Lang.Get(entry.DisplayNameLangKey, entry.DisplayNameFallback);
                // For example, tier 3 appends " [3/5]" to the localized altar name.
                string tierBadge = $" [{tier}/{AltarMaxTiers}]";

                // Copied into a per-iteration local so that each button's closure reports its own
                // altar id when clicked.
                string capturedId = entry.Id;
                double rowH = AddSidebarRowButton(composer, displayName + tierBadge,
                    icon,
                    new ActionConsumable(() => OnAltarEntryClicked(capturedId)),
                    textX, cy, _sidebarWidth - 20, 28);
                // Rows are stacked with a 4 px gap. The total returned is the sidebar's content
                // height, used by the caller to size the scroll area.
                cy += rowH + 4;
            }

            return cy;
        }

        private bool OnAltarEntryClicked(string altarId)
        {
            _selectedAltarId = altarId;
            // Rebuilding the dialog moves the highlight to the new row and swaps the guide shown
            // in the detail pane.
            RequestCompose();
            return true;
        }

        // ============================================================
        // ALTARS DETAIL PANE
        // ============================================================
        private double ComposeAltarsDetailInner(GuiComposer composer)
        {
            double x = 10;
            double y = 10;
            double paneW = _contentPaneWidth - 20;

            // Only happens when there are no altar entries, because the sidebar otherwise fills
            // the selection in. The prompt reserves 100 px.
            if (_selectedAltarId == null)
            {
                GrimoireTheme.ComposeNoSelectionPrompt(composer,
                    "rentevo:grimoire-select-altar",
                    "Select an altar on the left to view its construction guide.",
                    x, y, paneW);
                return y + 100;
            }

            int tier = ComputeAltarRevealTier();

            // Only the pentagram altar has a guide. Any other id falls through to an 80 px empty
            // state.
            if (string.Equals(_selectedAltarId, "pentagram", StringComparison.OrdinalIgnoreCase))
            {
                y = ComposePentagramDetail(composer, x, y, paneW, tier);
            }
            else
            {
                GrimoireTheme.ComposeEmptyState(composer,
                    "rentevo:grimoire-altar-unknown",
                    "Unknown altar type.",
                    x, y, paneW, height: 80);
                y += 80;
            }

            return y;
        }

        private double ComposePentagramDetail(GuiComposer composer, double x, double y, double paneW, int revealTier)
        {
            string title = Lang.Get("rentevo:altar-pentagram-name", "Pentagram Altar");
            y = AddScrollableText(composer, title, GrimoireTheme.Title(),
                x, y, paneW) + 5;

            // The progress bar sits between the title and the first section, then 10 px of space
            // follows.
            y = ComposeAltarProgressBar(composer, x, y, paneW, revealTier);
            y += 10;

            // --- Tier 1: always visible ---
            y = ComposeAltarSection(composer, x, y, paneW,
                "rentevo:altar-pentagram-t1-title", "The Five-Pointed Path",
                "rentevo:altar-pentagram-t1-body",
                "Your spirit journeys have revealed the existence of a sacred altar -- a great pentagram inscribed upon the earth. " +
                "It is through this altar that battle totems are consecrated, binding their power to the world. " +
                "The altar serves tools and armor totems alike. Continue your journeys to learn how it is constructed.",
                false);

            // --- Tier 2 ---
            if (revealTier >= 2)
            {
                // The withDivider argument is always true inside this branch, so a divider
                // separates tier 2 from tier 1 in the same way the later tiers are separated.
                y = ComposeAltarSection(composer, x, y, paneW,
                    "rentevo:altar-pentagram-t2-title", "The Central Dias",
                    "rentevo:altar-pentagram-t2-body",
                    "At the heart of the pentagram stands a dias sculpted from white marble. " +
                    "The grimoire reveals its shape as a wireframe pattern -- chisel a block of white marble to match the template precisely. " +
                    "When the shape is recognized, the block becomes a functional ritual dias.",
                    revealTier >= 2);
            }
            else
            {
                // Runs at tiers 0 and 1. The count shown is the gap between the cumulative stages
                // and the second threshold, which is the one that unlocks tier 2.
                y = ComposeLockedSection(composer, x, y, paneW,
                    "rentevo:altar-locked-hint", "Continue your spirit journeys to reveal more...",
                    AltarRevealThresholds[1] - CumulativeJourneyStages());
            }

            // --- Tier 3 ---
            if (revealTier >= 3)
            {
                y = ComposeAltarSection(composer, x, y, paneW,
                    "rentevo:altar-pentagram-t3-title", "Sand Floor and Ley Lines",
                    "rentevo:altar-pentagram-t3-body",
                    "The dias must be placed upon an active ley line -- the currents of power that flow beneath the earth. " +
                    "Once positioned, fill the ground around it with sand. Any type of sand will serve. " +
                    "When the 15-by-15 floor is complete and the ley line pulses beneath, the earth itself transforms -- " +
                    "the pentagram is carved by forces beyond your chisel.",
                    true);
            }
            else if (revealTier >= 2)
            {
                // Each locked hint is guarded by the tier just below it, so at most one locked
                // hint appears, the one for the next tier. For example, at tier 3 only the tier 4
                // hint is drawn, and at tier 5 none is.
                y = ComposeLockedSection(composer, x, y, paneW,
                    "rentevo:altar-locked-hint", "Continue your spirit journeys to reveal more...",
                    AltarRevealThresholds[2] - CumulativeJourneyStages());
            }

            // --- Tier 4 ---
            if (revealTier >= 4)
            {
                y = ComposeAltarSection(composer, x, y, paneW,
                    "rentevo:altar-pentagram-t4-title", "The Five Vertices",
                    "rentevo:altar-pentagram-t4-body",
                    "At each point of the star, a smaller dias of stone must be placed. " +
                    "Sculpt five vertex dias from the wireframe pattern shown in this grimoire, then place each one at a vertex of the pentagram -- " +
                    "they will snap into position. Once all five vertices stand, the altar is ready for " +
                    "Novice-tier consecration rituals. No additional materials are needed for your first consecration.",
                    true);
            }
            else if (revealTier >= 3)
            {
                y = ComposeLockedSection(composer, x, y, paneW,
                    "rentevo:altar-locked-hint", "Continue your spirit journeys to reveal more...",
                    AltarRevealThresholds[3] - CumulativeJourneyStages());
            }

            // --- Tier 5 ---
            if (revealTier >= 5)
            {
                y = ComposeAltarSection(composer, x, y, paneW,
                    "rentevo:altar-pentagram-t5-title", "Consecration and the Vertex Lights",
                    "rentevo:altar-pentagram-t5-body",
                    "With the altar complete, consecration may begin. Place a battle totem on the central dias " +
                    "and insulate the pentagram lines with phosphorite powder. When the altar is primed, place a unique ritual gem " +
                    "at each vertex, then sit at the center to begin the ritual.\n\n" +
                    "During the ritual, each vertex glows with a distinct color: Red, Blue, Green, Gold, and Purple -- counter-clockwise from the first point. " +
                    "Charge each vertex with a temporal gear in the correct sequence. You will hear a rising chime with each successful charge. " +
                    "The activation order is unique to each totem type and world seed.\n\n" +
                    "Higher mastery tiers impose stricter timing and environmental gates. " +
                    "The altar's construction is the same for all tiers -- your mastery level determines the difficulty of the ritual itself.",
                    true);

                // The construction summary appears only at the full tier, separated from the tier
                // 5 text by a divider.
                y += 5;
                y = ComposeAltarDivider(composer, x, y, paneW);
                string summarTitle = Lang.Get("rentevo:altar-pentagram-summary-title", "Construction Summary");
                y = AddScrollableText(composer, summarTitle, GrimoireTheme.Banner(19),
                    x, y, paneW) + 4;

                // The fallback text is used when the language file has no entry for the summary
                // key.
                string summaryBody = Lang.Get("rentevo:altar-pentagram-summary-body",
                    "1. Chisel a white marble block to match the central dias template.\n" +
                    "2. Place the dias on an active ley line.\n" +
                    "3. Fill the surrounding 15×15 floor with sand.\n" +
                    "4. The pentagram is auto-carved when the floor is complete.\n" +
                    "5. Sculpt and place 5 vertex dias at the star points.\n" +
                    "6. Insulate with phosphorite powder and place a battle totem.\n" +
                    "7. Place 5 unique gems, then sit to prime the ritual.\n" +
                    "8. Walk the vertices and charge each in order with temporal gears.\n" +
                    "Vertex colors (counter-clockwise): Red, Blue, Green, Gold, Purple.");
                y = AddScrollableText(composer, summaryBody, GrimoireTheme.Body(16),
                    x, y, paneW) + 10;
            }
            else if (revealTier >= 4)
            {
                // At tier 4 the remaining gap is measured against the fifth threshold, index 4.
                y = ComposeLockedSection(composer, x, y, paneW,
                    "rentevo:altar-locked-hint", "Continue your spirit journeys to reveal more...",
                    AltarRevealThresholds[4] - CumulativeJourneyStages());
            }

            return y;
        }

        // --- Grimoire section helpers ---
        private double ComposeAltarSection(GuiComposer composer, double x, double y, double paneW,
            string titleLangKey, string titleFallback,
            string bodyLangKey, string bodyFallback, bool withDivider)
        {
            // Tier 1 passes false, so the first section sits directly under the progress bar
            // without a divider.
            if (withDivider)
                y = ComposeAltarDivider(composer, x, y, paneW);

            // Each section is a banner title with 4 px of space below it, followed by body text
            // with 10 px of space below it. Both the title and the body fall back to the supplied
            // English text.
            string titleText = Lang.Get(titleLangKey, titleFallback);
            y = AddScrollableText(composer, titleText, GrimoireTheme.Banner(19),
                x, y, paneW) + 4;

            string body = Lang.Get(bodyLangKey, bodyFallback);
            y = AddScrollableText(composer, body, GrimoireTheme.Body(16),
                x, y, paneW) + 10;

            return y;
        }

        private double ComposeLockedSection(GuiComposer composer, double x, double y, double paneW,
            string hintLangKey, string hintFallback, int stagesNeeded)
        {
            // Locked hints always start with a divider, which keeps them visually apart from the
            // section above.
            y = ComposeAltarDivider(composer, x, y, paneW);

            string hintText = Lang.Get(hintLangKey, hintFallback);
            // The plural message, which includes the count, is used only when more than one stage
            // remains. A gap of one, zero or a negative number all produce the singular message,
            // which carries no number.
            string stagesMsg = stagesNeeded > 1
                ? Lang.Get("rentevo:altar-stages-remaining-plural", stagesNeeded)
                : Lang.Get("rentevo:altar-stages-remaining-singular");

            // The icon sits at the left edge, and the hint text is indented by 20 px so it clears
            // the 16 px icon.
            AddStatusIcon(composer, StatusIcon.LockedNoEntry,
                ElementBounds.Fixed(x, y + 1, 16, 16));
            y = AddScrollableText(composer, hintText, GrimoireTheme.Disabled(16),
                x + 20, y, paneW - 20) + 2;

            y = AddScrollableText(composer, stagesMsg, GrimoireTheme.Info(14),
                x + 5, y, paneW - 5) + 6;

            return y;
        }

        private double ComposeAltarProgressBar(GuiComposer composer, double x, double y, double paneW, int revealTier)
        {
            // The label receives the current tier and the maximum, for example 2 and 5, as
            // arguments to the translated entry.
            string tierLabel = Lang.Get("rentevo:altar-knowledge-progress", revealTier, AltarMaxTiers);
            ElementBounds labelBounds = ElementBounds.Fixed(x, y, paneW, 22);
            AddScrollableLabel(composer, tierLabel, GrimoireTheme.Label(17), labelBounds);
            y += 24;

            // Draws one block character per tier at a 30 px step (the value of TOP_TAB_HEIGHT),
            // each in a 25 px box. Blocks with an index below revealTier use the fill colour. At
            // tier 2, for example, the first two blocks are filled and the other three use the
            // rail colour.
            for (int i = 0; i < AltarMaxTiers; i++)
            {
                ElementBounds segBounds = ElementBounds.Fixed(x + i * TOP_TAB_HEIGHT, y, 25, 22);
                double[] color = i < revealTier ? GrimoireTheme.BarFillActive : GrimoireTheme.BarRail;
                AddScrollableLabel(composer, '█'.ToString(),
                                   CairoFont.WhiteSmallText().WithColor(color).WithFontSize(20), segBounds);
            }
            // Returns the height of the 22 px segment row plus a 6 px gap.
            return y + 28;
        }

        private double ComposeAltarDivider(GuiComposer composer, double x, double y, double paneW)
        {
            // The divider is a run of 30 box-drawing dashes, its length taken from TOP_TAB_HEIGHT,
            // placed in a 16 px label. Each divider advances the layout by 20 px.
            string divider = new string('─', TOP_TAB_HEIGHT);
            ElementBounds divBounds = ElementBounds.Fixed(x, y, paneW, 16);
            AddScrollableLabel(composer, divider,
                               CairoFont.WhiteSmallText().WithColor(GrimoireTheme.DividerFaint).WithFontSize(12),
                               divBounds);
            return y + 20;
        }

        private int ComputeAltarRevealTier()
        {
            int stages = CumulativeJourneyStages();
            // Counts the thresholds met in array order and stops at the first one that is not met.
            // A later threshold therefore cannot raise the tier past an unmet earlier one. For
            // example, stages that meet the first three entries but not the fourth give tier 3.
            int tier = 0;
            for (int i = 0; i < AltarRevealThresholds.Length; i++)
            {
                if (stages >= AltarRevealThresholds[i])
                    tier = i + 1;
                else
                    break;
            }
            // The result is capped at 5 even if the threshold array holds more entries than that.
            return Math.Min(tier, AltarMaxTiers);
        }

        // ============================================================
        // COMPOSE: SIDEBAR
        // ============================================================
        private static bool IsSpiritJourneyRitual(string ritualId)
        {
            // Null and empty ids are not treated as journey rituals.
            return !string.IsNullOrEmpty(ritualId) && ritualId.StartsWith(JOURNEY_RITUAL_PREFIX, StringComparison.Ordinal);
        }
        private double ComposeSidebar(GuiComposer composer)
        {
            double cy = 0;
            double textX = 10;

            IReadOnlyList<string> ritualIds = _cache.RitualIds;
            // A pre-scan shows the empty state both when no rituals are cached and when every
            // cached ritual is a hidden journey ritual.
            bool hasNonJourneyRituals = false;
            for (int i = 0; i < ritualIds.Count; i++)
            {
                if (!IsSpiritJourneyRitual(ritualIds[i]))
                {
                    hasNonJourneyRituals = true;
                    break;
                }
            }
            if (!hasNonJourneyRituals)
            {
                GrimoireTheme.ComposeEmptyState(composer,
                    "rentevo:grimoire-no-clues",
                    "No clues discovered yet.",
                    textX, cy, _sidebarWidth - textX * 2, height: 60);
                return cy + 60;
            }

            // When the world or its calendar is unavailable, the cooldown checks compare against
            // hour zero.
            double hoursNow = capi.World?.Calendar?.TotalHours ?? 0.0;

            for (int r = 0; r < ritualIds.Count; r++)
            {
                string ritualId = ritualIds[r];
                if (IsSpiritJourneyRitual(ritualId)) continue; // hidden from grimoire
                string ritualName = _cache.GetRitualDisplayName(ritualId);
                bool ritualSelected = ritualId == _selectedRitualId;
                IReadOnlyList<ClueStateEntry> clues = _cache.GetCluesForRitual(ritualId);

                bool ritualOnAdvCooldown = _cache.IsRitualOnAdvancementCooldown(ritualId, hoursNow);
                // Hint the player with hourglass only when there's something further to unlock.
                bool anyDecipherable = false;
                for (int i = 0; i < clues.Count; i++)
                {
                    if (!clues[i].FullyDecoded) { anyDecipherable = true; break; }
                }
                // A ritual whose clues are all fully decoded never shows the cooldown hourglass on
                // its header, even while the ritual is on cooldown.
                bool ritualShowCooldownIcon = ritualOnAdvCooldown && anyDecipherable;

                // Ritual header — clickable, shows ritual name
                double rowH = AddSidebarRowButton(composer, ritualName,
                    ritualSelected ? StatusIcon.HourglassAmber
                        : (ritualShowCooldownIcon ? StatusIcon.Hourglass : StatusIcon.None),
                    new ActionConsumable(() => OnRitualTabClicked(ritualId)),
                    textX, cy, _sidebarWidth - 20, 28);
                // Headers are 28 px tall plus a 4 px gap. Nested clue rows below are shorter.
                cy += rowH + 4;

                // Expanded clues — nested under this ritual
                if (ritualSelected)
                {
                    // Only the selected ritual is expanded, and its clues are listed in the order
                    // the cache returns them.
                    for (int c = 0; c < clues.Count; c++)
                    {
                        ClueStateEntry clue = clues[c];
                        bool clueSelected = clue.ClueId == _selectedClueId;
                        string clueName = StripDiagramPrefix(clue.Title);
                        bool decoded = clue.FullyDecoded;
                        // Icon precedence for a clue row: selected shows the amber hourglass, then
                        // fully decoded shows the green check, then a ritual on advancement
                        // cooldown shows the plain hourglass, and otherwise the row is locked.
                        StatusIcon icon = clueSelected ? StatusIcon.HourglassAmber
                            : decoded ? StatusIcon.CheckGreen
                            : (ritualOnAdvCooldown ? StatusIcon.Hourglass : StatusIcon.LockedNoEntry);

                        // Clue rows are indented by the icon size, made 15 px narrower than
                        // headers, and drawn 24 px tall. The closure captures this iteration's
                        // ritual and clue.
                        double clueH = AddSidebarRowButton(composer, clueName,
                            icon,
                            new ActionConsumable(() => OnClueTabClicked(ritualId, clue.ClueId)),
                            textX + SIDEBAR_ICON_SIZE, cy, _sidebarWidth - 35, 24);
                        cy += clueH + 4;
                    }

                    // Shipwright-only extra row: the pacing survey occupies the final
                    // position in the ritual's clue sequence.
                    if (ritualId == ShipwrightRitualId)
                    {
                        string surveyName     = Lang.Get("rentevo:grimoire-survey-row");
                        // The row counts as selected when the selection holds the sentinel id
                        // rather than a real clue id.
                        bool   surveySelected = _selectedClueId == SurveyPageId;
                        double surveyH        = AddSidebarRowButton(composer, surveyName,
                            surveySelected ? StatusIcon.HourglassAmber : StatusIcon.None,
                            new ActionConsumable(() => OnSurveyRowClicked(ritualId)),
                            textX + SIDEBAR_ICON_SIZE, cy, _sidebarWidth - 35, 24);
                        cy += surveyH + 4;
                    }
                }
            }

            return cy;
        }

        // ============================================================
        // COMPOSE: DETAIL PANE
        // ============================================================
        private double ComposeContentPaneInner(GuiComposer composer)
        {
            double x = 10;
            double y = 10;
            double availableWidth = _contentPaneWidth - 20;

            // A null or empty selection shows a prompt that reserves 140 px.
            if (string.IsNullOrEmpty(_selectedClueId))
            {
                GrimoireTheme.ComposeNoSelectionPrompt(composer,
                    "rentevo:grimoire-select-clue",
                    "Select a clue from the left to read it.",
                    x, y, availableWidth);
                return y + 140;
            }

            // ---- Shipwright survey-row branch ----
            // Renders a dedicated panel for the pacing-survey row,
            // bypassing the clue lookup and stage rendering the real clues use.
            if (_selectedClueId == SurveyPageId)
            {
                return ComposeSurveyPaneInner(composer, x, y, availableWidth);
            }

            // Both the player's clue state and the registry definition are needed. If either is
            // missing, a plain message is shown in place of the page.
            ClueStateEntry clue = _cache.GetClue(_selectedClueId);
            ScrollClueDefinition def = _clueRegistry.Get(_selectedClueId);

            if (clue == null || def == null)
            {
                ElementBounds missingBounds =
                    ElementBounds.Fixed(x, y + 40, availableWidth, 60);
                GuiComposerHelpers.AddStaticText(
                    composer,
                    "Clue data not found.",
                    CairoFont.WhiteSmallText(),
                    missingBounds);
                return y + 100;
            }

            // This guard must run before the clamp below. With zero stages, the clamp's upper
            // bound would be -1, below its lower bound, which Math.Clamp rejects by throwing.
            if (def.Stages == null || def.Stages.Count == 0)
            {
                ElementBounds noStagesBounds =
                    ElementBounds.Fixed(x, y + 40, availableWidth, 60);
                GuiComposerHelpers.AddStaticText(
                    composer,
                    "Clue '" + _selectedClueId + "' has no stage data.",
                    CairoFont.WhiteSmallText(),
                    noStagesBounds);
                return y + 100;
            }

            // The stored stage may run past the definition, so it is clamped. For example, with 4
            // defined stages and CurrentStage 6, latestStage becomes 3.
            int latestStage = Math.Clamp(clue.CurrentStage, 0, def.Stages.Count - 1);
            // _viewingStage is a lightweight page index (no cooldown); without it the
            // latest revealed stage is shown.
            int stageIdx = _viewingStage.HasValue ? Math.Clamp(_viewingStage.Value, 0, latestStage) : latestStage;
            // Continuing that example, a _viewingStage of 5 is clamped to 3, while a _viewingStage
            // of 1 shows stage 1.
            ClueStageContent stage = def.Stages[stageIdx];

            // A localized title keyed by clue id overrides the registry title when such an entry
            // exists.
            string title = Lang.GetIfExists(
                               $"rentevo:scrollclue-{_selectedClueId}-title")
                           ?? def.Title;

            CairoFont titleFont = GrimoireTheme.Title();
            y = AddScrollableRichtext(composer, title, titleFont, x, y,
                                      availableWidth, NextScrollElementKey()) + 4;

            bool isFullyDecoded = clue.FullyDecoded;

            // Row 1: [ ◀ | Stage N / Max  Fully decoded | ▶ ]
            if (latestStage > 0)
            {
                ElementBounds prevBounds = ElementBounds.Fixed(x, y, 44, 32);
                if (stageIdx > 0)
                {
                    // The closure captures this compose's stageIdx. A click sets the page to the
                    // previous stage and rebuilds, so no arrow ever holds a stale page.
                    AddScrollableArrowButton(composer, left: true, GrimoireTheme.ArrowAmber,
                        prevBounds, new ActionConsumable(() =>
                        {
                            _viewingStage = stageIdx - 1;
                            RequestCompose();
                            return true;
                        }));
                }

                bool showDecodedAtLatest = (stageIdx == latestStage) && isFullyDecoded;
                string stageNum;
                // Older pages read "Viewing stage N / Max". The latest page adds "Fully decoded"
                // or "(latest)". Numbers are shown one-based.
                if (stageIdx < latestStage)
                    stageNum = $"Viewing stage {stageIdx + 1} / {clue.MaxStages}";
                else
                    stageNum = isFullyDecoded
                        ? $"Stage {stageIdx + 1} / {clue.MaxStages}  Fully decoded"
                        : $"Stage {stageIdx + 1} / {clue.MaxStages}  (latest)";

                // Green marks the latest page of a decoded clue, dimmed marks older pages, and
                // amber marks the latest page of an undecoded clue.
                CairoFont stageTextFont = CairoFont.WhiteSmallText()
                    .WithColor(
                        (stageIdx == latestStage && isFullyDecoded)
                            ? GrimoireTheme.StatusGreen
                            : (stageIdx < latestStage ? GrimoireTheme.StageDimmed : GrimoireTheme.StageAmber))
                    .WithFontSize(16);

                double labelX = x + 44 + 6;
                if (showDecodedAtLatest)
                {
                    AddStatusIcon(composer, StatusIcon.CheckGreen,
                        ElementBounds.Fixed(labelX, y + 7, 17, 17));
                    labelX += 21;
                }
                ElementBounds stageLabelBounds =
                    ElementBounds.Fixed(labelX, y + 7, availableWidth - 88 - 12 - (showDecodedAtLatest ? 21 : 0), 18);
                AddScrollableLabel(composer, stageNum, stageTextFont, stageLabelBounds);

                // The next arrow is right-aligned and is added only when a newer revealed stage
                // exists.
                ElementBounds nextBounds = ElementBounds.Fixed(x + availableWidth - 44, y, 44, 32);
                if (stageIdx < latestStage)
                {
                    AddScrollableArrowButton(composer, left: false, GrimoireTheme.ArrowAmber,
                        nextBounds, new ActionConsumable(() =>
                        {
                            _viewingStage = stageIdx + 1;
                            RequestCompose();
                            return true;
                        }));
                }

                // Advances past the 32 px arrow row plus a 6 px gap.
                y += 38;
            }
            else
            {
                string stageNum = $"Stage {stageIdx + 1} / {clue.MaxStages}";
                CairoFont stageTextFont = CairoFont.WhiteSmallText()
                    .WithColor(GrimoireTheme.StageAmber)
                    .WithFontSize(16);
                ElementBounds stageLabelBounds =
                    ElementBounds.Fixed(x, y, availableWidth, 18);
                AddScrollableLabel(composer, stageNum, stageTextFont, stageLabelBounds);
                y += 24;
            }

            // Now render cooldown + image + text for the shown stage
            double cdEnd = _cache.GetRitualCooldownEndHours(clue.RitualId);
            double hoursNow = capi.World?.Calendar?.TotalHours ?? 0.0;
            // Fully decoded clues never show a cooldown, whatever end time the cache holds for
            // their ritual.
            bool cooldownActive = !isFullyDecoded && cdEnd > hoursNow;

            if (cooldownActive)
            {
                double remainingHours = cdEnd - hoursNow;
                string cdText = FormatGameHoursRemaining(remainingHours);
                AddStatusIcon(composer, StatusIcon.HourglassAmber,
                    ElementBounds.Fixed(x, y + 1, 17, 17));

                // Falls back to the English sentence when the translation is missing or empty. The
                // {0} placeholder receives the formatted remaining time.
                string cdMsgTemplate = Lang.GetIfExists("rentevo:grimoire-clue-cooldown");
                if (string.IsNullOrEmpty(cdMsgTemplate))
                    cdMsgTemplate = "The knowledge needs time to settle. Further insight into this rite will not come for {0}.";
                string cdMsg = string.Format(cdMsgTemplate, cdText);
                // Math.Max keeps y below the 17 px icon, plus 1 px, even when the message renders
                // shorter than the icon. Then a 10 px gap follows.
                y = Math.Max(
                    AddScrollableRichtext(composer, cdMsg, GrimoireTheme.CooldownWarning(15),
                                          x + 17 + 6, y,
                                          availableWidth - 17 - 6, NextScrollElementKey()),
                    y + 17 + 1) + 10;
            }

            double imgSz = _imageSize;
            if (!string.IsNullOrEmpty(stage.ImagePath))
            {
                // Images use the "rentevo" domain with ".png" appended. Existence is checked under
                // the "textures/" prefix, while ComposeScaledImage receives the location without
                // that prefix.
                AssetLocation imageLoc = new AssetLocation("rentevo", stage.ImagePath + ".png");
                AssetLocation imageTextureLoc = imageLoc.Clone().WithPathPrefixOnce("textures/");

                if (capi.Assets.TryGet(imageTextureLoc, loadAsset: true) != null)
                {
                    // The square image is centered horizontally in the pane and followed by a 12
                    // px gap.
                    ElementBounds imageBounds = ElementBounds.Fixed(
                        x + (availableWidth - imgSz) / 2, y,
                        imgSz, imgSz);
                    ComposeScaledImage(composer, imageLoc, imageBounds, "grimoireClueImage");
                    y += imgSz + 12;
                }
                else
                {
                    // A missing texture is replaced by a note that shows the location that was
                    // looked up.
                    y = ComposeMissingArtDevNote(composer, imageTextureLoc, x, y, availableWidth);
                }
            }

            // The stage text is first tried as a language key suffix under "rentevo:". If no entry
            // exists, it is shown as written.
            string bodyText =
                Lang.GetIfExists($"rentevo:{stage.Text}")
                ?? stage.Text;

            string hintKey = "rentevo:clue-hint-" + _selectedClueId;
            // A per-clue hint is optional. Without a translation entry, nothing is appended.
            string hintText = Lang.GetIfExists(hintKey);
            if (!string.IsNullOrEmpty(hintText))
            {
                double hoursNow2 = capi.World?.Calendar?.TotalHours ?? 0.0;
                double elapsed = hoursNow2 - clue.DiscoveredAtHours;
                float requiredDelay = _cache.HintRevealDelayHours;
                // The hint is revealed only after enough in-game hours have passed since
                // discovery. For example, a clue discovered at hour 100 and viewed at hour 130
                // with a delay of 24 has an elapsed time of 30, so the hint is shown.
                if (elapsed >= requiredDelay)
                {
                    // The hint is appended as italic, muted richtext, separated from the stage
                    // text by a blank line.
                    bodyText += "\n\n<i><font color=\"#8a7e6a\">" + hintText + "</font></i>";
                }
            }

            CairoFont bodyFont = GrimoireTheme.Body(18);
            y = AddScrollableRichtext(composer, bodyText, bodyFont, x, y, availableWidth,
                                      "grimoireClueText");

            // --- Clue survey section ---
            y = ComposeClueSurveySection(composer, _selectedClueId, x, y, availableWidth);

            return y;
        }
        private double ComposeClueSurveySection(GuiComposer composer, string clueId, double x, double y, double availableWidth)
        {
            // With no clue id, the section adds nothing and y is returned unchanged.
            if (string.IsNullOrEmpty(clueId)) return y;

            // Request the survey once whenever a different clue's page is opened.
            if (clueId != _lastClueSurveyRequestedId)
            {
                // The id is recorded before the send. If the network channel is null, nothing is
                // sent and no request is made again until a different clue is opened.
                _lastClueSurveyRequestedId = clueId;
                RenteVoModSystem.RitualNet?.RequestClueSurvey(clueId, false);
            }

            // Until a response is cached, or while the survey state is Hidden, the section adds
            // nothing at all, not even its divider.
            ClueSurveyResponsePacket resp = _clueSurveyCache?.Get(clueId);
            if (resp == null || resp.State == EnumSurveyState.Hidden) return y; // hasn't arrived yet

            y += 12;
            // The section opens with a 12 px gap and a divider of 30 dashes.
            y = AddScrollableText(composer, new string('─', 30), GrimoireTheme.Body(12).WithColor(GrimoireTheme.DividerFaint), x, y, availableWidth) + 12;

            if (resp.State == EnumSurveyState.Button)
            {
                // Opt-in: button lets the user request a deeper passive survey.
                y = AddScrollableRichtext(composer, Lang.Get("rentevo:survey-optin-invite"), GrimoireTheme.RecipeNote(15), x, y, availableWidth, NextScrollElementKey()) + 8;
                string capturedClue = clueId;
                ElementBounds btnBounds = ElementBounds.Fixed(x, y, 200, 30);
                // The opt-in request passes true, unlike the automatic and re-listen requests,
                // which pass false. The rebuild afterwards redraws from whatever survey data is
                // cached at that moment.
                GuiComposerHelpers.AddSmallButton(composer, Lang.Get("rentevo:survey-optin-button"), new ActionConsumable(() =>
                {
                    RenteVoModSystem.RitualNet?.RequestClueSurvey(capturedClue, true);
                    RequestCompose();
                    return true;
                }), btnBounds, EnumButtonStyle.Small);
                // Returns the height of the 30 px button plus a 12 px gap.
                return y + 30 + 12;
            }

            // Survey arrived: section header + translated data rows (passive archive reading).
            y = AddScrollableRichtext(composer, Lang.Get("rentevo:survey-section-header"), GrimoireTheme.SurveyHeader(15), x, y, availableWidth, NextScrollElementKey()) + 10;
            // When Rows is null, only the header and the re-listen button are drawn.
            if (resp.Rows != null)
            {
                foreach (SurveyRowDto row in resp.Rows)
                {
                    // Each row's Value is passed as an argument to the translated entry for its
                    // LangKey. Rows are indented by 14 px and spaced 9 px apart.
                    string rowText = Lang.Get(row.LangKey, row.Value);
                    y = AddScrollableRichtext(composer, rowText, GrimoireTheme.SurveyReading(18), x + 14, y, availableWidth - 14, NextScrollElementKey()) + 9;
                }
            }

            // Re-listen button ("Listen again"): hands back a fresh passive reading.
            string againClue = clueId;
            ElementBounds againBounds = ElementBounds.Fixed(x, y + 4, 170, 28);
            // Re-listening sends a new non-opt-in request for the same clue. This is needed
            // because composing again alone does not re-request a clue that was already requested.
            GuiComposerHelpers.AddSmallButton(composer, Lang.Get("rentevo:survey-listen-again"), new ActionConsumable(() =>
            {
                RenteVoModSystem.RitualNet?.RequestClueSurvey(againClue, false);
                RequestCompose();
                return true;
            }), againBounds, EnumButtonStyle.Small);

            // Accounts for the 4 px offset, the 28 px button and a 10 px gap.
            return y + 4 + 28 + 10;
        }

        private void ComposeClueNavArrows(GuiComposer composer, double x, double availableWidth)
        {
            // The arrows are anchored to the bottom of the dialog rather than following the
            // running content position.
            double navY = _dialogHeight - NAV_HEIGHT - 5;

            // If the pacing-survey sub-page is active, hide the
            // clue-prev/next arrows entirely. The survey shouldn't cycle through
            // real clues as if it were one of them.
            if (_selectedClueId == SurveyPageId)
            {
                return;
            }

            // IndexOf returns -1 when the selection is absent from the ordered list, so the label
            // then reads "Clue 0 of N".
            int currentIdx = _allClueIdsOrdered.IndexOf(_selectedClueId ?? "");
            int total = _allClueIdsOrdered.Count;

            // Previous arrow
            ElementBounds prevBounds = ElementBounds.Fixed(x, navY, 50, 28);
            // Both arrows are added whenever the survey page is not selected, including when the
            // list is empty.
            GuiComposerHelpers.AddSmallButton(
                composer, "←",
                new ActionConsumable(() => NavigatePrev()),
                prevBounds, EnumButtonStyle.Small);

            // Position display
            string posText = total > 0 ? $"Clue {currentIdx + 1} of {total}" : "No clues";
            CairoFont posFont = GrimoireTheme.Label(16);
            // The position label fills the space between the arrows: it is offset by 60 px, which
            // is the 50 px arrow plus a 10 px gap, and narrowed by 120 px to leave the same room
            // on the right.
            ElementBounds posBounds = ElementBounds.Fixed(x + 60, navY + 5, availableWidth - 120, 20);
            GuiComposerHelpers.AddStaticText(composer, posText, posFont, posBounds);

            // Next arrow
            ElementBounds nextBounds = ElementBounds.Fixed(x + availableWidth - 50, navY, 50, 28);
            GuiComposerHelpers.AddSmallButton(
                composer, "→",
                new ActionConsumable(() => NavigateNext()),
                nextBounds, EnumButtonStyle.Small);
        }
    }
}
