/*
 * Lets the player view and edit two config sources on one searchable page: per-machine preferences
 * (My) and world rules (World). The constructor lists, sorts and indexes both sections once. The
 * section, search, scroll, collapse, save and revert handlers change dialog state and call
 * RequestCompose, which queues a single main-thread rebuild. Compose builds a new composer from
 * scratch, and AfterCompose then restores the scrollbar position, switch, text and slider values,
 * and search text in the new elements. Save parses each pending string into its field's type, sets
 * it and stores the affected config, and entries that fail to parse stay pending and are reported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RenteVo.Config;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.API.Server;
using System.Linq;

namespace RenteVo.Gui;

/// <summary>
/// Config dialog: every effective value on one scrollable, searchable page, with
/// the appropriate editor inline (switch / numeric slider / dropdown / text box)
/// and its description plus any "needs reload" / advanced / dev-only marking
/// shown right under the row.
/// </summary>
public partial class GuiDialogRitualConfig : GuiDialogGeneric
{
    /// <summary>
    /// Used as both the composer key and the toggle key code.
    /// </summary>
    public const string DialogKey = "rentevo-config";
    const string WorldConfigFileName = "rentevo.json";

    const double Margin = 12;
    const double RowHeight = 28;
    const double RowGap = 3;
    const double ScrollbarWidth = 20;
    const double TitleBarClearance = 31;
    /// <summary>
    /// Header cores are taller than their bars (32 vs 30, 28 vs 26), which leaves space below each
    /// bar.
    /// </summary>
    const double TopInset = 4, TailMargin = 6, GroupSpacing = 8, HeaderBarHeight = 30,
        HeaderCoreHeight = RowHeight + 4,
        HelpLineH = 18, SubGroupSpacing = 3,
        SubHeaderBarHeight = 26, SubHeaderCoreHeight = RowHeight, SubHeaderIndent = 20;

    enum ConfigSection { My = 0, World = 1 }

    ConfigSection _activeSection;
    readonly List<ConfigField> _myFields;
    readonly List<ConfigField> _worldFields;
    readonly Dictionary<string, ConfigField> _myByPath;
    readonly Dictionary<string, ConfigField> _worldByPath;
    /// <summary>
    /// Compose resets this before each build so element keys restart at zero.
    /// </summary>
    int _scrollElemCounter = 0;

    double _listClipHeight;
    double _lastContentHeight;
    double _dialogWidth, _dialogHeight;

    int _scrollTopRow = 0;
    int _maxTopRow = 0;
    /// <summary>
    /// Content offset of each visual row, built by BuildVisualModel; null before the first compose.
    /// </summary>
    List<double> _rowScroll = null;
    /// <summary>
    /// Set while AfterCompose moves the scrollbar, so OnListScroll ignores those changes.
    /// </summary>
    bool _suppressScroll = false;
    /// <summary>
    /// Collapses several compose requests into one queued rebuild.
    /// </summary>
    bool _composePending = false;
    /// <summary>
    /// A handle drag in progress is carried across recomposes, because each rebuild creates a new
    /// scrollbar.
    /// </summary>
    bool _dragActive = false;
    int _dragStartY = 0;
    bool _focusSearchAfterCompose = false;

    string _searchQuery = "";
    string _statusText = "";
    // Unsaved edits, keyed by config path -- they survive recompose and stay
    // out of the config files until saved.
    readonly Dictionary<string, string> _pendingMy = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, string> _pendingWorld = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled during composition and applied in AfterCompose, once the elements exist.
    /// </summary>
    List<(string key, bool on)> _switchInit = new();
    List<(string key, string text)> _textInit = new();
    List<(string key, SliderScale scale, int notch)> _sliderInit = new();
    // Group headers the user has collapsed (keyed by "section|groupName").
    // Collapsing is ignored while searching, and the state is not saved.
    readonly HashSet<string> _collapsedGroups = new(StringComparer.OrdinalIgnoreCase);

    public GuiDialogRitualConfig(ICoreClientAPI capi) : base("", capi)
    {
        // Both sections are built once; all later reads and writes go through these ConfigField
        // objects.
        _myFields =  SortForDisplay(ConfigFieldModel.Enumerate(RenteVoModSystem.ClientPrefs ));
        _worldFields = SortForDisplay(ConfigFieldModel.Enumerate(RenteVoModSystem.Config));
        _myByPath = BuildIndex(_myFields);
        _worldByPath = BuildIndex(_worldFields);

        // Default every world group to collapsed so the player sees the list
        // at the top level (section + group names only) instead of a wall
        // of fields. They click "+ Group name" to expand whichever bucket they
        // actually want.
        foreach (string group in _worldFields.Select(GroupOf).Distinct())
        {
            // Both the parent key and the subgroup key are added, so expanding a parent still
            // shows its subgroups collapsed.
            _collapsedGroups.Add(ConfigSection.World.ToString() + "|" + ConfigCategories.ParentOf(group));
            if (ConfigCategories.ChildOf(group) != null)
                _collapsedGroups.Add(ConfigSection.World.ToString() + "|" + group);
        }
    }

    public override void OnGuiOpened()
    {
        base.OnGuiOpened();
        // Status and scroll reset on open; search text, pending edits and collapse state are kept.
        _statusText = "";
        _scrollTopRow = 0;
        _focusSearchAfterCompose = true;
        Compose();
    }

    /// <summary>
    /// Sorts by the category sort key (ordinal) and then by name ignoring case, which keeps each
    /// parent group's fields adjacent for BuildVisualModel.
    /// </summary>
    static List<ConfigField> SortForDisplay(List<ConfigField> fields)
    {
        return fields
            .OrderBy(f => ConfigCategories.SortKey(GroupOf(f)), StringComparer.Ordinal)
            .ThenBy(f => f.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    static Dictionary<string, ConfigField> BuildIndex(List<ConfigField> fields)
    {
        // Case-insensitive to match the pending dictionaries; if two fields share a path, the
        // later one wins.
        Dictionary<string, ConfigField> index = new Dictionary<string, ConfigField>(StringComparer.OrdinalIgnoreCase);
        foreach (ConfigField field in fields)
        {
            index[field.Path] = field;
        }
        return index;
    }

    bool WorldAccessGranted => RenteVoModSystem.WorldConfigAccessGranted;
    bool WorldEditable => capi.IsSinglePlayer;

    // -----------------------------------------------------------------
    // Compose
    // -----------------------------------------------------------------

    void Compose()
    {
        // Falls back to My if world access is no longer granted.
        if (_activeSection == ConfigSection.World && !WorldAccessGranted)
            _activeSection = ConfigSection.My;

        // Initial-value lists and the key counter must be empty before composing, or stale entries
        // would be applied.
        _switchInit.Clear();
        _textInit.Clear();
        _sliderInit.Clear();
        _scrollElemCounter = 0;

        double uiScale = capi.Render.FrameWidth / RuntimeEnv.GUIScale;
        double guiHeight = capi.Render.FrameHeight / RuntimeEnv.GUIScale;
        // Width is 46% of the scaled frame width, kept between 560 and 760; height is 74% of the
        // scaled height, at least 420. Example: scaled width 1600 gives 736.
        _dialogWidth = Math.Max(560, Math.Min(760, uiScale * 0.46));
        _dialogHeight = Math.Max(420, guiHeight * 0.74);

        ElementBounds dialogBounds = ElementStdBounds.AutosizedMainDialog
            .WithAlignment(EnumDialogArea.CenterMiddle);
        ElementBounds bgBounds = ElementBounds.Fixed(0, 0, _dialogWidth, _dialogHeight);

        GuiComposer composer = capi.Gui
            .CreateCompo(DialogKey, dialogBounds)
            .AddShadedDialogBG(bgBounds, true, 5, 0.75f)
            .AddDialogTitleBar(
                Lang.Get("rentevo:config-title", "RenteVo Settings"),
                () => TryClose())
            .BeginChildElements(bgBounds);

        double footerH = 40;
        double footerY = _dialogHeight - footerH;
        double listTop = TitleBarClearance + 60;
        // Example: height 600 gives footerY 560 and listTop 91, so the list is 463 tall.
        _listClipHeight = footerY - listTop - 6;

        double rowGap = RowGap;
        // The row width leaves room for the gap and the scrollbar to its right.
        double rowW = _dialogWidth - Margin * 2 - ScrollbarWidth - rowGap;
        ElementBounds listContainer = ElementBounds.Fixed(Margin, listTop, rowW, _listClipHeight);
        ElementBounds scrollBounds = ElementBounds.Fixed(Margin + rowW + rowGap, listTop, ScrollbarWidth, _listClipHeight);

        ComposeHeader(composer);
        ComposeBanner(composer);
        ComposeList(composer, listContainer, scrollBounds);
        ComposeFooter(composer, footerY);

        composer.EndChildElements().Compose();

        // AfterCompose reads elements through SingleComposer, so it must be assigned first.
        SingleComposer = composer;

        AfterCompose();
    }

    void ComposeHeader(GuiComposer composer)
    {
        double y = TitleBarClearance + 6;

        composer.AddSmallButton(Lang.Get("rentevo:config-section-my", "My Settings"), () => OnSectionClicked(ConfigSection.My), ElementBounds.Fixed(Margin, y, 120, SubHeaderBarHeight), _activeSection == ConfigSection.My ? EnumButtonStyle.Normal : EnumButtonStyle.Small, "sectionMy");
        if (WorldAccessGranted)
            composer.AddSmallButton(Lang.Get("rentevo:config-section-world" , "World Settings") , () => OnSectionClicked(ConfigSection.World), ElementBounds.Fixed(138, y, 140, SubHeaderBarHeight), _activeSection == ConfigSection.World ? EnumButtonStyle.Normal : EnumButtonStyle.Small, "sectionWorld");

        double searchW = 220;
        composer.AddTextInput(
            ElementBounds.Fixed(_dialogWidth - Margin - searchW, y, searchW, SubHeaderBarHeight),
            OnSearchTextChanged,
            CairoFont.TextInput().WithFontSize(15f),
            "search");
    }

    void ComposeBanner(GuiComposer composer)
    {
        string text;
        if (!string.IsNullOrEmpty(_statusText)) text = _statusText;
        else if (_activeSection == ConfigSection.World && !WorldEditable) text = Lang.Get("rentevo:config-world-readonly", "World settings are read-only on multiplayer servers (edit in single-player or the server config file).");
        else if (_activeSection == ConfigSection.World) text = Lang.Get("rentevo:config-world-hint", "World rules -- changes apply live and are saved to the world config.");
        else text = Lang.Get("rentevo:config-my-hint", "Per-machine preferences -- they follow you across every world and server.");

        composer.AddStaticText(text, GrimoireTheme.Info(14f), ElementBounds.Fixed(Margin, 67, _dialogWidth - Margin * 2, 20), "banner");
    }

    void ComposeFooter(GuiComposer composer, double footerY)
    {
        int unsaved = _pendingMy.Count + _pendingWorld.Count;

        composer.AddSmallButton(Lang.Get("rentevo:config-revert", "Revert"), OnRevertClicked, ElementBounds.Fixed(Margin, footerY + 6, 100, 28), EnumButtonStyle.Small, "revert");

        composer.AddStaticText(unsaved == 0 ? Lang.Get("rentevo:config-nounsaved") : Lang.Get("rentevo:config-unsaved", unsaved), GrimoireTheme.Info(14f), ElementBounds.Fixed(Margin + 112, footerY + Margin, _dialogWidth - Margin * 2 - 112 - 116, 20), "unsavedcount");

        composer.AddSmallButton(Lang.Get("rentevo:config-save", "Save"), OnSaveClicked, ElementBounds.Fixed(_dialogWidth - Margin - 104, footerY + 6, 104, 28), EnumButtonStyle.Normal, "save");
    }

    void AfterCompose()
    {
        GuiElementScrollbar scrollbar = SingleComposer.GetScrollbar("configscroll");
        if (scrollbar != null)
        {
            _suppressScroll = true;
            // Content height never falls below the viewport height.
            scrollbar.SetHeights((float)_listClipHeight, (float)Math.Max(_listClipHeight, _lastContentHeight));
            // The thumb is placed at the top row's offset, so it matches the snapped row rather
            // than the raw drag position.
            double targetCurrentY = _rowScroll != null && _scrollTopRow >= 0 && _scrollTopRow < _rowScroll.Count ? _rowScroll[_scrollTopRow] : 0;
            scrollbar.CurrentYPosition = (float)targetCurrentY;
            // Restores the drag state captured in OnListScroll so the drag continues on the new
            // scrollbar.
            if (_dragActive)
            {
                scrollbar.mouseDownOnScrollbarHandle = true;
                scrollbar.mouseDownStartY = _dragStartY;
            }
            _suppressScroll = false;
        }

        foreach ((string key, bool on) in _switchInit)
        {
            GuiElementSwitch sw = SingleComposer.GetSwitch(key);
            if (sw != null) sw.On = on;
        }

        foreach ((string key, string text) in _textInit)
        {
            GuiElementTextInput box = SingleComposer.GetTextInput(key);
            // The text is written only when it differs from what the box already holds.
            if (box != null && box.GetText() != text) box.SetValue(text);
        }

        foreach ((string key, SliderScale scale, int notch) in _sliderInit)
        {
            GuiElementSlider slider = SingleComposer.GetSlider(key);
            if (slider != null)
            {
                slider.OnSliderTooltip = nv => ConfigValueParser.Format(scale.ToTyped(nv));
                slider.ShowTextWhenResting = true;
                // The slider runs from notch 0 to Notches in steps of 1, and its tooltip shows the
                // typed value of the notch.
                slider.SetValues(notch, 0, scale.Notches, 1, "");
            }
        }

        GuiElementTextInput search = SingleComposer.GetTextInput("search");
        if (search != null)
        {
            search.SetPlaceHolderText(Lang.Get("rentevo:config-search-placeholder", "Search settings..."));
            if (search.GetText() != _searchQuery) search.SetValue(_searchQuery);
            // Focus is set only after opening, a section switch or a search change, so typing in
            // the search box keeps focus across rebuilds.
            if (_focusSearchAfterCompose) SingleComposer.FocusElement(search.TabIndex);
        }
        _focusSearchAfterCompose = false;
    }

    // -----------------------------------------------------------------
    // Handlers
    // -----------------------------------------------------------------

    bool OnSectionClicked(ConfigSection section)
    {
        if (_activeSection == section) return true;
        if (section == ConfigSection.World && !WorldAccessGranted) return true;
        _activeSection = section;
        _statusText = "";
        _scrollTopRow = 0;
        _focusSearchAfterCompose = true;
        RequestCompose();
        return true;
    }

    void OnSearchTextChanged(string text)
    {
        // A new query jumps back to the first row and keeps focus in the search box.
        if (text == _searchQuery) return;
        _searchQuery = text;
        _statusText = "";
        _scrollTopRow = 0;
        _focusSearchAfterCompose = true;
        RequestCompose();
    }

    bool OnSaveClicked()
    {
        int applied = 0;
        List<string> parseErrors = new List<string>();

        // My edits are applied unconditionally; World edits only when WorldEditable, otherwise
        // they stay pending.
        bool myDirty = ApplyPending(_pendingMy, _myByPath, true, ref applied, parseErrors);
        bool worldDirty = ApplyPending(_pendingWorld, _worldByPath, WorldEditable, ref applied, parseErrors);

        if (myDirty)
            RenteVoModSystem.ClientPrefs.Save(capi);

        if (worldDirty)
        {
            // A failed world save is reported alongside parse errors instead of being thrown.
            try { capi.StoreModConfig(RenteVoModSystem.Config, WorldConfigFileName); }
            catch (Exception ex) { parseErrors.Add("world save: " + ex.Message); }
        }

        if (parseErrors.Count == 0)
            _statusText = applied == 0 ? Lang.Get("rentevo:config-nochange") : Lang.Get("rentevo:config-saved", applied);
        else
        {
            _statusText = Lang.Get("rentevo:config-saveerr", applied, parseErrors.Count);
            // Only the first three errors are shown in the in-game message.
            capi.TriggerIngameError(this, "ritualconfig", string.Join("  |  ", parseErrors.Take(3)));
        }

        RequestCompose();
        return true;
    }

    bool ApplyPending(Dictionary<string, string> pending, Dictionary<string, ConfigField> byPath, bool editable, ref int applied, List<string> errors)
    {
        if (!editable || pending.Count == 0) return false;
        bool anyApplied = false;

        // Iterates a copy of the keys because entries are removed during the loop.
        foreach (string path in pending.Keys.ToList())
        {
            if (!byPath.TryGetValue(path, out ConfigField field))
            {
                // Paths with no matching field are dropped without an error.
                pending.Remove(path);
                continue;
            }

            if (ConfigValueParser.TryParse(field.Type, pending[path], out object value, out string parseError))
            {
                field.Set(value);
                pending.Remove(path);
                applied++;
                anyApplied = true;
            }
            else
            {
                // A value that fails to parse stays pending, so the user can correct it.
                errors.Add(path + ": " + parseError);
            }
        }
        // True only if some value was set, which decides whether that section's config is stored.
        return anyApplied;
    }

    bool OnRevertClicked()
    {
        // With nothing pending, neither the status nor the layout changes.
        if (_pendingMy.Count == 0 && _pendingWorld.Count == 0) return true;
        _pendingMy.Clear();
        _pendingWorld.Clear();
        _statusText = Lang.Get("rentevo:config-reverted", "Discarded unsaved changes.");
        RequestCompose();
        return true;
    }

    void OnListScroll(float value)
    {
        if (_suppressScroll) return;

        GuiElementScrollbar scrollbar = SingleComposer?.GetScrollbar("configscroll");
        if (scrollbar != null)
        {
            // Drag state is captured now, because the recompose replaces this scrollbar.
            _dragActive = scrollbar.mouseDownOnScrollbarHandle;
            _dragStartY = scrollbar.mouseDownStartY;
        }

        int newTop = RowAtScroll(value);
        // Scrolling within the same row does not rebuild the dialog.
        if (newTop == _scrollTopRow) return;
        _scrollTopRow = newTop;
        RequestCompose();
    }

    /// <summary>
    /// Returns the row among 0.._maxTopRow whose start is nearest the scrollbar value; ties keep
    /// the lower row. Example: starts 0, 35, 63 with value 50 give row 2 (13 away vs 15).
    /// </summary>
    int RowAtScroll(float value)
    {
        if (_rowScroll == null || _rowScroll.Count == 0) return 0;
        int limit = Math.Min(_rowScroll.Count, _maxTopRow + 1);
        int best = 0;
        double bestDist = double.MaxValue;
        for (int i = 0; i < limit; i++)
        {
            double d = Math.Abs(_rowScroll[i] - value);
            if (d < bestDist) { bestDist = d; best = i; }
        }
        return best;
    }

    void RequestCompose()
    {
        if (_composePending) return;
        _composePending = true;
        // The rebuild runs later on the main thread and is skipped if the dialog has closed by
        // then.
        capi.Event.EnqueueMainThreadTask(() =>
        {
            _composePending = false;
            if (!IsOpened()) return;
            Compose();
        }, "ritualconfig-recompose");
    }

    public override void OnMouseUp(MouseEvent args)
    {
        base.OnMouseUp(args);

        if (!_dragActive) return;
        _dragActive = false;

        // When a drag ends, the thumb snaps to the top row's offset so it rests on a row boundary.
        GuiElementScrollbar scrollbar = SingleComposer?.GetScrollbar("configscroll");
        if (scrollbar != null && _rowScroll != null && _scrollTopRow >= 0 && _scrollTopRow < _rowScroll.Count)
        {
            scrollbar.CurrentYPosition = (float)_rowScroll[_scrollTopRow];
        }
    }

    // -----------------------------------------------------------------

    public override string ToggleKeyCombinationCode => DialogKey;
    public override double DrawOrder => 0.2;
    /// <summary>
    /// Keeps the mouse cursor free while the dialog is open.
    /// </summary>
    public override bool PrefersUngrabbedMouse => true;
}
