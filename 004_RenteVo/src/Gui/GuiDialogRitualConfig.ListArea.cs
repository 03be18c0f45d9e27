/*
 * Turns the active section's config fields into a scrollable list and lets the user edit them
 * without saving. BuildVisualModel filters fields by dev mode and the search text, interleaves
 * collapsible group and subgroup headers with field rows, and records each row's scroll offset.
 * ComposeWindow then composes only the rows that fit the viewport, starting at _scrollTopRow. Each
 * field row gets a switch, dropdown, slider, text box or read-only text, and queues its starting
 * value in _switchInit, _textInit or _sliderInit for AfterCompose to apply. Edits are stored as
 * strings in the section's pending dictionary, and an edit back to the current value removes its
 * entry.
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

// The scrollable list: visual model (fields plus group/subgroup headers),
// inline editors, and the shared row-rendering / collapse machinery.
public partial class GuiDialogRitualConfig
{
    /// <summary>
    /// One entry of the flattened list: either a header (Group, Depth 0 for a parent and 1 for a
    /// subgroup, Count, Collapsed) or a field row (Field).
    /// </summary>
    sealed class VisRow
    {
        public bool IsHeader;
        public string Group = "";
        public int Depth;
        public int Count;
        public bool Collapsed;
        public ConfigField Field;
        /// <summary>
        /// Gap is spacing above the row and is dropped when the row is the visible top; Core is the
        /// row's own height.
        /// </summary>
        public double Gap, Core;
    }

    // ------------------------------------------------------------------
    // List compose
    // ------------------------------------------------------------------

    void ComposeList(GuiComposer composer, ElementBounds listContainer, ElementBounds scrollBounds)
    {
        double clipW = listContainer.fixedWidth;
        double clipH = listContainer.fixedHeight;

        // Besides the model, this rebuilds _rowScroll and _maxTopRow and clamps _scrollTopRow, so
        // it must run before ComposeWindow reads _scrollTopRow.
        List<VisRow> model = BuildVisualModel(clipH, out double total);
        // AfterCompose passes this to the scrollbar as the content height.
        _lastContentHeight = total;

        composer.BeginChildElements(listContainer);
        if (model.Count == 0)
        {
            AddListText(composer, Lang.Get("rentevo:config-noresults", "No settings match your search."), GrimoireTheme.Info(15f), ElementBounds.Fixed(4, 10, clipW - 8, 24));
        }
        else
        {
            ComposeWindow(composer, model, clipW, clipH);
        }
        composer.EndChildElements();

        // The scrollbar is added only when more than one row can be the top or the content is
        // taller than the viewport; AfterCompose checks for its absence.
        if (_maxTopRow > 0 || total > clipH)
        {
            composer.AddVerticalScrollbar(OnListScroll, scrollBounds, "configscroll");
        }
    }

    /// <summary>
    /// Flat visual model for the active section: every visible field matching
    /// the search bar, laid out under its group and subgroup headers
    /// (collapsible per header). Also rebuilds the per-row scroll offsets and
    /// clamps <see cref="_scrollTopRow"/> to the new tail.
    /// </summary>
    List<VisRow> BuildVisualModel(double viewportH, out double total)
    {
        List<ConfigField> fields = _activeSection == ConfigSection.My ? _myFields : _worldFields;
        bool filtering = _searchQuery.Length > 0;
        // A null Config counts as dev mode off.
        bool devMode = RenteVoModSystem.Config?.DevMode ?? false;

        List<ConfigField> matching = new List<ConfigField>();
        foreach (ConfigField field in fields)
        {
            if (field.Meta?.DevOnly == true && !devMode) continue;
            // A field matches if the search text occurs, ignoring case, in its path or its
            // resolved label; with an empty query every non-hidden field is kept.
            if (filtering &&
                field.Path.IndexOf(_searchQuery, StringComparison.OrdinalIgnoreCase) < 0 &&
                ResolveLabel(field).IndexOf(_searchQuery, StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }
            matching.Add(field);
        }

        List<VisRow> model = new List<VisRow>();
        if (matching.Count == 0)
        {
            _rowScroll = new List<double>();
            _maxTopRow = 0;
            _scrollTopRow = 0;
            // Height for the empty case: inset, the 10 px offset and 24 px height of the
            // no-results text, plus the tail margin.
            total = TopInset + 10 + 24 + TailMargin;
            return model;
        }

        // Per-bucket counts for the headers' count badges.
        Dictionary<string, int> parentSize = new Dictionary<string, int>();
        Dictionary<string, int> childSize = new Dictionary<string, int>();
        // Counts come from all matching fields, including those under collapsed headers, so a
        // collapsed header still shows how many settings it hides.
        foreach (ConfigField field in matching)
        {
            string group = GroupOf(field);
            string parent = ConfigCategories.ParentOf(group);
            parentSize.TryGetValue(parent, out int pc);
            parentSize[parent] = pc + 1;
            // Only groups with a child part get a subgroup count, keyed by the full group string.
            if (ConfigCategories.ChildOf(group) != null)
            {
                childSize.TryGetValue(group, out int cc);
                childSize[group] = cc + 1;
            }
        }

        string curParent = null, curChild = null;
        bool parentCollapsed = false, childCollapsed = false;
        bool first = true;
        // A header is emitted whenever a field's parent differs from the previous field's, so each
        // parent gets one header only while the sort keeps its fields adjacent.
        foreach (ConfigField field in matching)
        {
            string group = GroupOf(field);
            string parent = ConfigCategories.ParentOf(group);
            string child = ConfigCategories.ChildOf(group);

            if (!string.Equals(parent, curParent, StringComparison.Ordinal))
            {
                curParent = parent;
                // A new parent clears the subgroup tracking so the first subgroup under it gets
                // its own header.
                curChild = null;
                childCollapsed = false;
                // Collapse state is ignored while filtering, so search hits are never hidden; the
                // key format matches OnToggleGroup.
                parentCollapsed = !filtering
                    && _collapsedGroups.Contains(_activeSection.ToString() + "|" + parent);
                model.Add(new VisRow
                {
                    IsHeader = true,
                    Group = parent, Depth = 0, Count = parentSize[parent],
                    Collapsed = parentCollapsed, Gap = first ? 0 : GroupSpacing,
                    Core = HeaderCoreHeight,
                });
                first = false;
            }
            // A collapsed parent keeps its header but skips its subgroup headers and field rows.
            if (parentCollapsed) continue;

            if (child != null)
            {
                // A subgroup header is emitted when the full group string changes.
                if (!string.Equals(group, curChild, StringComparison.Ordinal))
                {
                    curChild = group;
                    childCollapsed = !filtering
                        && _collapsedGroups.Contains(_activeSection.ToString() + "|" + group);
                    model.Add(new VisRow
                    {
                        IsHeader = true,
                        Group = group, Depth = 1, Count = childSize[group],
                        Collapsed = childCollapsed, Gap = SubGroupSpacing,
                        Core = SubHeaderCoreHeight,
                    });
                }
                if (childCollapsed) continue;
            }
            else
            {
                // A field with no subgroup resets tracking, so returning later to a subgroup emits
                // its header again.
                curChild = null;
                childCollapsed = false;
            }

            double helpH = HelpLineHeight(field);
            // Row height is RowHeight plus the help line plus 3: 28 + 18 + 3 = 49 with a help
            // line, 31 without.
            model.Add(new VisRow
            {
                IsHeader = false,
                Field = field, Gap = 0,
                Core = RowHeight + helpH + 3,
            });
        }

        // _rowScroll[i] is the content y of row i after its gap, excluding TopInset. Example:
        // parent header (gap 0, core 32) at 0, subgroup header (gap 3) at 35, its first field at
        // 63.
        _rowScroll = new List<double>(model.Count);
        double yAccum = 0;
        for (int i = 0; i < model.Count; i++)
        {
            yAccum += model[i].Gap;
            _rowScroll.Add(yAccum);
            yAccum += model[i].Core;
        }
        total = TopInset + yAccum + TailMargin;

        // Rows must fit below TopInset, hence the reduced viewport.
        _maxTopRow = ComputeMaxTop(model, viewportH - TopInset);
        // The model can shrink after a search or collapse, so the old top row may now be past the
        // tail.
        if (_scrollTopRow > _maxTopRow) _scrollTopRow = _maxTopRow;
        if (_scrollTopRow < 0) _scrollTopRow = 0;
        return model;
    }

    /// <summary>
    /// Walks back from the last row, adding each row's core and gap until the next would overflow,
    /// and returns the earliest row from which the rest still fits. Example: viewport 70, last rows
    /// 31 each: 31, 62, then 93 &gt; 70 stops, giving Count - 2. Max guards the -1 of an empty
    /// model.
    /// </summary>
    static int ComputeMaxTop(List<VisRow> model, double viewportH)
    {
        double sum = 0;
        int maxTop = model.Count - 1;
        for (int i = model.Count - 1; i >= 0; i--)
        {
            double extra = model[i].Core + (i == 0 ? 0 : model[i].Gap);
            if (sum + extra > viewportH) break;
            sum += extra;
            maxTop = i;
        }
        return Math.Max(0, maxTop);
    }

    void ComposeWindow(GuiComposer composer, List<VisRow> model, double rowW, double viewportH)
    {
        Dictionary<string, string> pending = _activeSection == ConfigSection.My ? _pendingMy : _pendingWorld;
        // World values are editable only in single player; otherwise they render read-only.
        bool editable = _activeSection == ConfigSection.My || WorldEditable;

        int top = _scrollTopRow;
        // Keeps the top index inside the model before it is used as a list index.
        if (top < 0) top = 0;
        if (top >= model.Count) top = model.Count - 1;

        double y = TopInset;
        for (int i = top; i < model.Count; i++)
        {
            VisRow v = model[i];
            // The top row is drawn flush at TopInset without its gap.
            double gap = (i == top) ? 0 : v.Gap;
            double newY = y + gap;
            // The top row is always drawn even if taller than the viewport; later rows stop at the
            // first whose bottom passes the viewport, with 0.5 px slack for rounding.
            if (i != top && (newY + v.Core) > viewportH + 0.5) break;

            ComposeItem(composer, v, newY, rowW, pending, editable);
            y = newY + v.Core;
        }
    }

    void ComposeItem(GuiComposer composer, VisRow v, double y, double rowW, Dictionary<string, string> pending, bool editable)
    {
        if (v.IsHeader)
        {
            ComposeGroupHeader(composer, v.Group, v.Count, v.Collapsed, y, rowW, v.Depth);
            return;
        }
        ComposeFieldRow(composer, v.Field, y, rowW, pending, editable);
    }  

    /// <summary>
    /// Draws a header as a rounded background bar, a text line and an invisible button covering the
    /// bar; depth 0 uses the larger, brighter bar and depth 1 is indented, and collapsed headers
    /// are drawn darker. Returns the header's core height as the model assigns it.
    /// </summary>
    double ComposeGroupHeader(GuiComposer composer, string group, int count, bool collapsed, double y, double rowW, int depth)
    {
        double indent = depth == 0 ? 0 : SubHeaderIndent;
        double barH = depth == 0 ? HeaderBarHeight : SubHeaderBarHeight;
        double coreH = depth == 0 ? HeaderCoreHeight : SubHeaderCoreHeight;
        double innerX = indent;
        double innerW = rowW - indent;

        composer.AddDynamicCustomDraw(
            ElementBounds.Fixed(innerX, y, innerW, barH),
            (ctx, surface, bnds) =>
            {
                double w = bnds.OuterWidth;
                double hgt = bnds.OuterHeight;
                if (w <= 0 || hgt <= 0) return;
                GuiElement.RoundRectangle(ctx, 0, 0, w, hgt, 3);
                if (depth == 0)
                    ctx.SetSourceRGBA(collapsed ? 0.28 : 0.36, collapsed ? 0.24 : 0.30, collapsed ? 0.19 : 0.22, 0.60);
                else
                    ctx.SetSourceRGBA(collapsed ? 0.22 : 0.28, collapsed ? 0.19 : 0.24, collapsed ? 0.15 : 0.18, 0.50);
                ctx.Fill();
            },
            NextKey()
        );

        // Example: a collapsed group shows "+   Combat     (5)"; an expanded one starts with "-".
        string header = (collapsed ? "+   " : "-   ") + HeaderText(group) + "     (" + count + ")";
        AddListText(composer, header, GrimoireTheme.Banner(depth == 0 ? 16f : 14f),
            ElementBounds.Fixed(innerX + Margin, y + (depth == 0 ? 6 : 5), innerW - 20, 22));

        // Invisible click button; the whole banner background row is the toggle
        // target.
        composer.AddButton("", () => OnToggleGroup(group), ElementBounds.Fixed(innerX, y, innerW, barH), CairoFont.WhiteSmallText(), EnumButtonStyle.None, NextKey());

        return coreH;
    }

    double ComposeFieldRow(GuiComposer composer, ConfigField field, double y, double rowW, Dictionary<string, string> pending, bool editable)
    {
        // The label takes 52% of the width and the editor starts 10 px after it. Example: rowW 500
        // gives labelW 260, valueX 270, valueW 224.
        double labelW = rowW * 0.52;
        double valueX = labelW + 10;
        double valueW = rowW - valueX - 6;

        AddListText(composer, ResolveLabel(field), GrimoireTheme.Label(15f), ElementBounds.Fixed(4, y + 5, labelW, 22));

        // A pending edit is shown instead of the stored value, so unsaved edits survive
        // recomposes.
        string shownRaw = pending.TryGetValue(field.Path, out string pend) ? pend : DisplayValue(field);
        // The key depends only on section and path, so it stays stable across recomposes and
        // AfterCompose can find the element.
        string key = "f_" + _activeSection.ToString() + "_" + field.Path.Replace('.', '_');

        // Editor choice in order: bool switch (read-only text if not editable), string with
        // allowed values as dropdown, ranged number as slider, any other editable field as text
        // box, else read-only text.
        if (field.Type == typeof(bool))
        {
            if (editable)
            {
                composer.AddSwitch((bool on) => OnBoolToggled(field, on, pending), ElementBounds.Fixed(valueX, y + 2, HeaderBarHeight, 24), key + "_sw", 24, 3);
                // The switch is on only when the shown text parses to true; null or invalid text
                // leaves it off.
                _switchInit.Add((key + "_sw", ConfigValueParser.ParseBool(shownRaw) == true));
            }
            else ComposeReadonlyValue(composer, shownRaw, valueX, y, valueW);
        }
        else if (editable && field.Type == typeof(string) && TryGetAllowedValues(field) is { Length: > 0 } dropDownValues)
        {
            ComposeDropDownRow(composer, field, shownRaw, valueX, y, valueW, key, dropDownValues, pending);
        }
        else if (editable && SliderScale.TryBuild(field) is SliderScale scale)
        {
            ComposeSliderRow(composer, field, shownRaw, valueX, y, valueW, key, scale, pending);
        }
        else if (editable)
        {
            composer.AddTextInput(ElementBounds.Fixed(valueX, y + 2, valueW, 24), text => OnFieldTextChanged(field, text, pending), CairoFont.TextInput().WithFontSize(14f), key + "_tx");
            _textInit.Add((key + "_tx", shownRaw));
        }
        else
        {
            ComposeReadonlyValue(composer, shownRaw, valueX, y, valueW);
        }

        // The help line sits directly under the RowHeight-tall editor line.
        double helpH = ComposeHelpLine(composer, field, y + RowHeight, rowW);
        return RowHeight + helpH;
    }

    void ComposeDropDownRow(GuiComposer composer, ConfigField field, string shownRaw, double x, double y, double w, string key, string[] allowed, Dictionary<string, string> pending)
    {
        string[] values = allowed;
        string[] labels = allowed;
        // The current value is matched exactly and case-sensitively against the allowed list.
        int start = Array.IndexOf(values, shownRaw);
        if (start < 0)
        {
            // Unknown value (hand-edited JSON) -- show it selected rather than
            // silently snapping to the first choice.
            values = allowed.Concat(new[] { shownRaw }).ToArray();
            labels = allowed.Concat(new[] { shownRaw + "  (current)" }).ToArray();
            start = values.Length - 1;
        }
        composer.AddDropDown(values, labels, start, (code, selected) => OnDropDownChanged(field, code, selected, pending), ElementBounds.Fixed(x, y + 1, w, 24), key + "_dd");
    }

    void ComposeSliderRow(GuiComposer composer, ConfigField field, string shownRaw, double x, double y, double w, string key, SliderScale scale, Dictionary<string, string> pending)
    {
        // Text that does not parse as an invariant-culture number falls back to the field's stored
        // value, with null read as 0.
        if (!double.TryParse(shownRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out double curNum))
            curNum = Convert.ToDouble(field.Get() ?? 0d, CultureInfo.InvariantCulture);

        composer.AddSlider((int newNotch) => OnSliderChanged(field, scale, newNotch, pending), ElementBounds.Fixed(x, y + 3, w, 20), key + "_sl");
        // ToNotch clamps the value to the slider's range; AfterCompose applies it once the slider
        // exists.
        _sliderInit.Add((key + "_sl", scale, scale.ToNotch(curNum)));
    }

    double ComposeHelpLine(GuiComposer composer, ConfigField field, double y, double rowW)
    {
        // Uses the same test as the model's row height, so the drawn row and its reserved space
        // agree.
        if (HelpLineHeight(field) == 0) return 0;

        string description = ResolveDescription(field);

        bool needsReload = field.Meta?.NeedsReload == true;
        bool advanced = field.Meta?.Advanced == true;
        bool devOnly = field.Meta?.DevOnly == true;

        // Dev-only takes precedence over Advanced, and the reload notice is appended. Example:
        // "Advanced  Needs world reload.  " followed by the description.
        string prefix = "";
        if (devOnly) prefix = Lang.Get("rentevo:config-devonly", "Dev-only");
        else if (advanced) prefix = Lang.Get("rentevo:config-advanced", "Advanced");
        if (needsReload)
            prefix += (prefix.Length > 0 ? "  " : "") + Lang.Get("rentevo:config-needsreload", "Needs world reload.");

        string text = prefix.Length > 0 ? prefix + (description != null ? "  " + description : "") : description;
        // Any marker switches the whole line to the warning font.
        CairoFont font = (devOnly || advanced || needsReload) ? GrimoireTheme.CooldownWarning(12.5f) : GrimoireTheme.Info(12.5f);

        AddListText(composer, text, font, ElementBounds.Fixed(8, y, rowW - 16, HelpLineH));
        return HelpLineH;
    }

    double HelpLineHeight(ConfigField field) => (ResolveDescription(field) != null || field.Meta?.NeedsReload == true || field.Meta?.Advanced == true || field.Meta?.DevOnly == true) ? HelpLineH : 0;

    void ComposeReadonlyValue(GuiComposer composer, string value, double x, double y, double w)
    {
        AddListText(composer, value, GrimoireTheme.Body(15f), ElementBounds.Fixed(x, y + 5, w, 22));
    }

    void AddListText(GuiComposer composer, string text, CairoFont font, ElementBounds bounds)
    {
        composer.AddStaticText(text, font, bounds, NextKey());
    }

    string NextKey()
    {
        // Keys restart from zero on each Compose, so they depend only on the order in which
        // elements are added.
        return "cfgse-" + _scrollElemCounter++;
    }

    void OnBoolToggled(ConfigField field, bool on, Dictionary<string, string> pending)
    {
        string newText = on ? "true" : "false";
        // Comparing with DisplayValue means toggling back to the stored value drops the pending
        // entry instead of keeping a no-op edit.
        if (newText == DisplayValue(field))
        {
            pending.Remove(field.Path);
            return;
        }
        pending[field.Path] = newText;
    }

    void OnFieldTextChanged(ConfigField field, string text, Dictionary<string, string> pending)
    {
        if (text == DisplayValue(field))
        {
            pending.Remove(field.Path);
            return;
        }
        pending[field.Path] = text;
    }

    void OnDropDownChanged(ConfigField field, string code, bool selected, Dictionary<string, string> pending)
    {
        // The dropdown callback also reports deselections, which carry no new value and are
        // ignored.
        if (!selected) return;
        if (code == DisplayValue(field))
        {
            pending.Remove(field.Path);
            return;
        }
        pending[field.Path] = code;
    }

    bool OnSliderChanged(ConfigField field, SliderScale scale, int notch, Dictionary<string, string> pending)
    {
        // Formatting through ToTyped produces the same text DisplayValue gives for an int, float
        // or double, so returning to the stored notch clears the edit.
        string newText = ConfigValueParser.Format(scale.ToTyped(notch));
        if (newText == DisplayValue(field))
            pending.Remove(field.Path);
        else
            pending[field.Path] = newText;
        return true;
    }

    bool OnToggleGroup(string group)
    {
        string key = _activeSection.ToString() + "|" + group;
        // Remove returns false when the key is absent, so one line toggles membership; the
        // recompose rebuilds the model with the new state.
        if (!_collapsedGroups.Remove(key)) _collapsedGroups.Add(key);
        RequestCompose();
        return true;
    }

    // ------------------------------------------------------------------
    // Naming helpers
    // ------------------------------------------------------------------

    static string ResolveLabel(ConfigField field)
    {
        // Label lookup order: language entry built from the path with dots turned into dashes,
        // then Meta.Label, then the prettified DisplayName. Example: path "Combat.Damage" looks up
        // "rentevo:config-label-Combat-Damage".
        string key = "rentevo:config-label-" + field.Path.Replace('.', '-');
        return Lang.GetIfExists(key) ?? (string.IsNullOrEmpty(field.Meta?.Label) ? ConfigText.Prettify(field.DisplayName) : field.Meta.Label);
    }

    static string ResolveDescription(ConfigField field)
    {
        string key = "rentevo:config-desc-" + field.Path.Replace('.', '-');
        // Same lookup order as labels, falling back to the XML doc summary; a null result means
        // the field has no description.
        string byAttr = Lang.GetIfExists(key) ?? (string.IsNullOrEmpty(field.Meta?.Description) ? null : field.Meta.Description);
        return byAttr ?? ConfigDocs.SummaryFor(field.XmlDocMemberKey);
    }

    // Display bucket for sorting and group headers: the [ConfigMeta] category,
    // else the field's section, else the default category for its name.
    static string GroupOf(ConfigField field) => field.Meta?.Category ?? field.Section ?? ConfigCategories.DefaultFor(field.DisplayName) ?? "";

    static string HeaderText(string groupKey)
    {
        // An empty group key shows "General"; otherwise dots and slashes become dashes in the
        // language key, and the prettified leaf name is the fallback.
        return groupKey.Length == 0
            ? Lang.Get("rentevo:config-group-general", "General")
            : Lang.GetIfExists("rentevo:config-group-" + groupKey.Replace('.', '-').Replace('/', '-'))
                ?? ConfigText.Prettify(ConfigCategories.LeafOf(groupKey));
    }

    static string DisplayValue(ConfigField field)
    {
        // This string is what every change handler compares against, and string lists are joined
        // with ", ".
        object current = field.Get();
        if (field.Type == typeof(List<string>) && current is List<string> list)
        {
            return string.Join(", ", list);
        }
        return ConfigValueParser.Format(current);
    }

    static string[] TryGetAllowedValues(ConfigField field) => field.Meta?.AllowedValues;

    // Numeric slider presentation for a field, derived from its [ConfigMeta]
    // range/step. Null for non-numeric or unbounded fields -- those stay text
    // boxes. A missing Step gets a sane default: integer fields step by 1,
    // float fields slice the range into 100 notches.
    sealed class SliderScale
    {
        /// <summary>
        /// Min and Step map notches to values, Notches is the highest notch, and Decimals is used
        /// to round values.
        /// </summary>
        public double Min, Step;
        public int Notches, Decimals;
        public Type Type = typeof(double);

        public static SliderScale TryBuild(ConfigField field)
        {
            // Only fields with a declared range and an int, float or double type get a slider.
            if (field.Meta?.HasRange != true) return null;
            Type t = field.Type;
            if (t != typeof(int) && t != typeof(float) && t != typeof(double)) return null;

            double min = field.Meta.Min;
            double max = field.Meta.Max;
            double step;
            // Example: a float field with range 0 to 2 and no valid step gets step 0.02, 100
            // notches and 2 decimals.
            if (!double.IsNaN(field.Meta.Step) && field.Meta.Step > 0) step = field.Meta.Step;
            else step = t == typeof(int) ? 1 : (max - min) / 100.0;
            if (t == typeof(int) && step < 1) step = 1;

            // Rounding means the top notch is Min + Notches * Step. Example: range 0 to 10 with
            // step 3 gives 3 notches with values 0, 3, 6 and 9.
            int notches = (int)Math.Round((max - min) / step, MidpointRounding.AwayFromZero);
            if (notches < 1) notches = 1;

            return new SliderScale
            {
                Min = min, Step = step, Notches = notches,
                Decimals = DecimalsOf(step, t), Type = t,
            };
        }

        public int ToNotch(double value)
        {
            // Example: Min 0, Step 0.02, value 0.5 gives notch 25; results are clamped to
            // 0..Notches.
            int n = (int)Math.Round((value - Min) / Step, MidpointRounding.AwayFromZero);
            return n < 0 ? 0 : n > Notches ? Notches : n;
        }

        /// <summary>
        /// Rounding to the step's decimals removes floating drift from Min + notch * Step.
        /// </summary>
        public double ToValue(int notch) => Math.Round(Min + notch * Step, Decimals);

        public object ToTyped(int notch)
        {
            double v = ToValue(notch);
            if (Type == typeof(int)) return (int)Math.Round(v, MidpointRounding.AwayFromZero);
            if (Type == typeof(float)) return (float)v;
            return v;
        }

        /// <summary>
        /// Returns the fewest decimals, up to 6, at which the step rounds to itself within 1e-9.
        /// Example: 0.25 gives 2 and one third gives 6.
        /// </summary>
        static int DecimalsOf(double step, Type t)
        {
            if (t == typeof(int)) return 0;
            for (int d = 0; d <= 6; d++)
                if (Math.Abs(Math.Round(step, d) - step) < 1e-9) return d;
            return 6;
        }
    }
}
