using System;
using System.Collections.Generic;
using Cairo;
using RenteVo.Idol;
using RenteVo.Systems;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace RenteVo.Gui
{
    /// <summary>
    /// Idol Legend dialog. Resolves the held idol's template at compose time, builds a
    /// row per material with a colored swatch + name + hide toggle, and recomposes
    /// whenever its <see cref="ChiselGuideViewState"/> changes.
    ///
    /// The dialog does NOT grab the mouse: the player must be able to scroll the
    /// hotbar / select other items while this dialog is open.
    /// </summary>
    public class GuiDialogIdolLegend : GuiDialogGeneric
    {
        public const string DialogKey = "rentevo-idollegend";

        // Template may be null when the held stack has no idol block attached.
        // The fallback-hint layout activates in that case; the swatch list stays empty.
        private readonly IdolTemplate _template;
        private readonly List<IdolChiselGuideRenderer.LegendEntry> _entries;
        private readonly ChiselGuideViewState _viewState;
        private readonly Action _onViewChanged;
        private readonly bool _isFallbackMode;

        // Snapshot of the ghost target captured at construction so UI elements
        // (picker, carve button) can read the BlockEntity. ViewState can null it
        // during deactivation transitions before the close path runs.
        private readonly BlockPos _dialogTargetPos;

        // True when OnGuiClosed was triggered by the in-dialog Auto-Carve button.
        // Suppresses the "mark dismissed" side-effect of the close path — the
        // ghost is about to come down as the block carves.
        private bool _isAutoClosing;

        // Layout constants. ROW_GAP adds breathing room between material rows.
        private const float ROW_FONT_SIZE = 17f;
        private const float INFO_FONT_SIZE = 15f;
        private const int MIN_LABEL_WIDTH = 120;
        private const int MAX_LABEL_WIDTH = 340;
        private const int ROW_GAP = 2;
        private double _swatchSize;
        private double _rowHeight;
        private double _labelWidth;
        private double _rowButtonWidth;
        private double _controlButtonWidth;
        private const int CONTROL_BUTTON_GAP = 1;

        private const double PICKER_CELL = 28;
        private const double PICKER_GAP = 3;
        private const double PICKER_TAB_W = 78;

        // Explicit deck tab chosen in the segment picker; null follows the targeted segment.
        private int? _pickerSliceOverride;

        private void TryComposeAutoCarveButton(
            Vintagestory.API.Client.GuiComposer composer,
            ref double y,
            double buttonH)
        {
            string? target = GetEligibleAutoCarveTarget();
            if (target == null) return;

            BlockPos? snapshotPos = _dialogTargetPos;
            // Without a captured target there is nowhere to send the carve request, so no button
            // is shown.
            if (snapshotPos == null) return;

            ElementBounds b = Vintagestory.API.Client.ElementBounds.Fixed(0, y, _controlButtonWidth, buttonH);
            // Capitalises only the first character for display; the request still sends the tier
            // string unchanged. An empty tier string would throw here.
            string displayLabel = char.ToUpperInvariant(target[0]) + target.Substring(1);
            string btnLabel = LangFormat(
                "rentevo:idollegend-autocarve",
                "Auto-carve to {0}",
                displayLabel);

            GuiComposerHelpers.AddSmallButton(composer, btnLabel, () =>
            {
                // Captures the tier and position as they were at compose time; the click does not
                // re-check eligibility.
                return OnAutoCarveButtonClicked(target, snapshotPos);
            }, b, Vintagestory.API.Client.EnumButtonStyle.MainMenu);
            y += buttonH + CONTROL_BUTTON_GAP;
        }

        private bool OnAutoCarveButtonClicked(string targetTier, BlockPos pos)
        {
            var net = RenteVoModSystem.RitualNet;
            // With no network channel the request is skipped, but the dialog still closes as an
            // auto-close.
            if (net != null && pos != null)
            {
                IdolAutoChiselService.SendRequest(net, pos, targetTier);
            }
            // Closing as an auto-close means the dismissal is not recorded, so the guide may
            // reopen after the carve.
            CloseAsAutoClose();
            return true;
        }

        /// <summary>
        /// Gates:
        ///  0. Multiblock-subcomponent ghost — if the target BE is bound to a
        ///     subcomponent, return its next target tier.
        ///  1. Idol pattern known.
        ///  2. Next-step mastery match.
        ///  3. Target tier is STRICT ADVANCE over the LastPopOff source tier.
        /// </summary>
        private string? GetEligibleAutoCarveTarget()
        {
            // A committed multiblock segment takes precedence: when it yields a tier, the template
            // mastery and LastPopOff gates below are skipped entirely.
            string? mb = GetEligibleMultiblockAutoCarveTarget();
            if (mb != null) return mb;

            string? templateId = TemplateId;
            if (string.IsNullOrEmpty(templateId)) return null;

            var cache = RenteVoModSystem.IdolCache;
            if (cache == null) return null;
            // The pattern must be known before either the corner-totem rule or the mastery rule
            // applies.
            if (!cache.KnowsPattern(templateId)) return null;

            string? nextStep;
            if (ShipyardCornerTotemPolicy.IsCornerTotem(templateId))
            {
                // For the corner totem the target is the next rung up from the
                // source when that rung is unlocked for this character.
                var src = new ClientPatternKnowledgeSource(
                    RenteVoModSystem.IdolCache,
                    RenteVoModSystem.ClueCache,
                    RenteVoModSystem.JourneyCache);
                // GetNextTierUp receives an empty string when the block has no tier record; a null
                // result leaves no auto-carve button.
                string? up = IdolValidator.GetNextTierUp(ReadLastPopOffTierAtGhostTarget());
                nextStep = up != null && ShipyardCornerTotemPolicy.TierIsUnlocked(src, up)
                    ? up : null;
            }
            else
            {
                string mastery = cache.GetMasteryTier(templateId);
                nextStep = IdolAutoChiselPolicy.GetAutoChiselTargetTier(mastery);
            }
            if (nextStep == null) return null;

            // Read the source tier from the block entity at click-eligibility time; an empty
            // string is passed when there is no block entity or tier behavior, and TargetIsAdvance
            // decides how that compares.
            string lastTier = ReadLastPopOffTierAtGhostTarget();
            if (!IdolAutoChiselPolicy.TargetIsAdvance(lastTier, nextStep))
            {
                return null;
            }

            return nextStep;
        }

        /// <summary>
        /// Returns the next target tier after HighestWireframeStepReached if the ghost
        /// target BE carries a committed multiblock subcomponent binding whose segment
        /// is unlocked. Null otherwise.
        /// </summary>
        private string? GetEligibleMultiblockAutoCarveTarget()
        {
            BlockPos? pos = _dialogTargetPos;
            if (pos == null) return null;

            var be = capi.World.BlockAccessor.GetBlockEntity(pos) as Vintagestory.GameContent.BlockEntityMicroBlock;
            if (be == null) return null;

            var sub = be.GetBehavior<BEBehaviorMultiblockSubcomponent>();
            // Uncommitted bindings, or bindings without a segment id, fall through to the
            // single-idol rules.
            if (sub == null || !sub.IsCommitted || string.IsNullOrEmpty(sub.MultiblockSubcomponentId))
            {
                return null;
            }

            var manifests = RenteVoModSystem.MultiblockManifests;
            // A missing manifest registry, template or segment spec disables the multiblock path.
            var manifest = manifests?.Get(sub.MultiblockTemplateId);
            var spec = manifest?.GetSubcomponent(sub.MultiblockSubcomponentId);
            if (manifest == null || spec == null) return null;

            var knowledge = new ClientPatternKnowledgeSource(
                RenteVoModSystem.IdolCache,
                RenteVoModSystem.ClueCache,
                RenteVoModSystem.JourneyCache);

            // The pattern row must be visible to the player before any segment
            // can be auto-carved.
            if (!GrimoireVisibilityPredicates.ShouldShowPatternRow(
                manifest.MultiblockId,
                knowledge)) return null;

            // Package-order progression: the player may only carve segments in the
            // manifest's fixed order. A segment at or past UnlockedSegmentCount is
            // not yet available.
            int unlocked = GrimoireVisibilityPredicates.UnlockedSegmentCount(
                knowledge, manifest.MultiblockId, manifest.Subcomponents.Count);
            int thisIndex = -1;
            for (int i = 0; i < manifest.Subcomponents.Count; i++)
            {
                // Identity comparison: spec is the instance returned by GetSubcomponent on this
                // same manifest, so matching by reference finds its position in package order.
                if (ReferenceEquals(manifest.Subcomponents[i], spec)) { thisIndex = i; break; }
            }
            // A segment missing from the manifest list (index -1) or at or beyond the unlocked
            // count yields no target, so the button is not offered.
            if (thisIndex < 0 || thisIndex >= unlocked) return null;

            // Tier progression for segments comes from the highest wireframe step reached, not
            // from the LastPopOff tier.
            return MultiblockSubcomponentMatcher.NextTargetTierForStep(sub.HighestWireframeStepReached);
        }

        /// <summary>
        /// Convenience accessor — read the source-of-truth tier from the
        /// ghost target BE if present. Falls back to empty-string when
        /// there is no BE or no tier behavior.
        /// </summary>
        private string ReadLastPopOffTierAtGhostTarget()
        {
            BlockPos? pos = _dialogTargetPos;
            if (pos == null) return "";
            var be = capi.World.BlockAccessor.GetBlockEntity(pos) as Vintagestory.GameContent.BlockEntityMicroBlock;
            // A missing block entity counts the same as one without a tier record.
            if (be == null) return "";
            var behavior = be.GetBehavior<BEBehaviorIdolTier>();
            return behavior?.LastPopOffTier ?? "";
        }

        /// <summary>
        /// Template the dialog was opened against (may be null on fallback mode).
        /// </summary>
        public string? TemplateId => _template?.TemplateId;

        public GuiDialogIdolLegend(ICoreClientAPI capi, IdolTemplate? template, ChiselGuideViewState viewState)
            : base("", capi)
        {
            _template = template;
            _viewState = viewState;

            // Empty palette routes through the fallback-hint layout — a single info
            // panel rather than an empty material list.
            _entries = IdolChiselGuideRenderer.GetLegendEntries(template);
            // An empty palette, which includes a null template, selects the hint layout; the
            // picker and controls are still composed.
            _isFallbackMode = _entries.Count == 0;
            // Copied so later changes to the view state's position, including it being cleared
            // during deactivation, do not move or null the dialog's target.
            _dialogTargetPos = viewState.GhostTargetPos?.Copy();

            _onViewChanged = RequestRecompose;
            // The subscription is removed in OnGuiClosed; every close path must reach it or the
            // view state keeps this dialog alive and keeps queueing recomposes.
            _viewState.Changed += _onViewChanged;

            MeasureLayout();
            Compose();
        }

        /// <summary>
        /// One-time layout measurement. Sample the longest material name in the active
        /// font to size the label column, then size the dialog so the longest name fits
        /// comfortably without wrapping. Measurements happen once at construction so
        /// recompose paths (toggle state) stay cheap.
        /// </summary>
        private void MeasureLayout()
        {
            CairoFont rowFont = CairoFont.WhiteSmallText().WithFontSize(ROW_FONT_SIZE);
            double fontHeight = rowFont.GetFontExtents().Height;
            // Row height is the font height rounded up plus 4px of padding; the swatch is 8px
            // shorter but never under 12px. Example: a 19.3px font gives a 24px row and a 16px
            // swatch.
            _rowHeight = Math.Ceiling(fontHeight) + 4;
            _swatchSize = Math.Max(12, _rowHeight - 8);

            double maxNameWidth = MIN_LABEL_WIDTH;
            foreach (var entry in _entries)
            {
                // Measure the hidden form too — ~ short ~ is slightly wider than the
                // regular name, and the column must accommodate both states.
                TextExtents ext = rowFont.GetTextExtents("~ " + entry.ShortName + " ~");
                if (ext.Width > maxNameWidth) maxNameWidth = ext.Width;
            }
            // The label column is at least MIN_LABEL_WIDTH, gets 8px of slack, and is capped at
            // MAX_LABEL_WIDTH; longer names get clipped rather than widening the dialog.
            _labelWidth = Math.Min(Math.Ceiling(maxNameWidth) + 8, MAX_LABEL_WIDTH);

            _rowButtonWidth = 56;
            // Row width is swatch + 6 + label + 6 + button, with a floor of 200. Example: 16 + 6 +
            // 128 + 6 + 56 = 212.
            _controlButtonWidth = Math.Max(200, _swatchSize + 6 + _labelWidth + 6 + _rowButtonWidth);

            // Header is rendered bold at 19pt. If its measured width exceeds the
            // rows-driven _controlButtonWidth, expand the dialog so the title isn't
            // truncated. Capped so a pathological name doesn't dominate the layout.
            string headerMeasure = ResolveHeaderText();
            double headerWidth = CairoFont.WhiteSmallText().WithWeight(Cairo.FontWeight.Bold).WithFontSize(19).GetTextExtents(headerMeasure).Width;
            // Header growth is capped at MAX_LABEL_WIDTH + 20 (360), so a long segment name can
            // widen the dialog only that far.
            _controlButtonWidth = Math.Max(_controlButtonWidth, Math.Min(Math.Ceiling(headerWidth) + 8, MAX_LABEL_WIDTH + 20));
        }

        private void RequestRecompose()
        {
            // Changes while the dialog is closed are dropped; the check is repeated inside the
            // queued task because the dialog can close between enqueue and run.
            if (!IsOpened()) return;
            // Recompose is deferred to the main thread since Changed may be raised from elsewhere,
            // and rebuilding GUI elements must happen there.
            capi.Event.EnqueueMainThreadTask(() =>
            {
                if (!IsOpened()) return;
                Compose();
            }, "idollegend-dialog-recompose");
        }

        private void Compose()
        {
            // The first 30px leaves room for the dialog title bar above the header.
            double y = 30;

            ElementBounds titleBounds = Vintagestory.API.Client.ElementBounds.Fixed(0, y, _controlButtonWidth, 26);
            y = titleBounds.fixedY + titleBounds.fixedHeight + 8;

            ElementBounds firstSwatch = Vintagestory.API.Client.ElementBounds.Fixed(0, y, _swatchSize, _swatchSize);
            // Labels and row buttons sit 2px above the swatch row so text aligns visually with the
            // swatch.
            ElementBounds firstLabel = Vintagestory.API.Client.ElementBounds.Fixed(_swatchSize + 6, y - 2, _labelWidth, _rowHeight);
            ElementBounds firstRowButton = Vintagestory.API.Client.ElementBounds.Fixed(_swatchSize + 6 + _labelWidth + 6, y - 2, _rowButtonWidth, _rowHeight);

            ElementBounds contentBounds = Vintagestory.API.Client.ElementBounds.Fill
                .WithFixedPadding(GuiStyle.ElementToDialogPadding);
            contentBounds.BothSizing = ElementSizing.FitToChildren;

            // Anchor the Legend on the right edge of the screen so it doesn't cover the
            // idol that the player is actively chiseling.
            ElementBounds dialogBounds = ElementStdBounds.AutosizedMainDialog
                .WithAlignment(EnumDialogArea.RightTop)
                .WithFixedAlignmentOffset(-20, 40);

            string title = Vintagestory.API.Config.Lang.GetIfExists("rentevo:idollegend-title") ?? "Idol Guide";
            var composer = capi.Gui
                .CreateCompo(DialogKey, dialogBounds)
                .AddShadedDialogBG(contentBounds)
                .AddDialogTitleBar(title, () => TryClose())
                .BeginChildElements(contentBounds);

            // Header — the segment name while a multiblock segment is targeted, else the
            // template's display name (or its id, or empty when no template is bound).
            CairoFont templateNameFont = CairoFont.WhiteSmallText().WithWeight(Cairo.FontWeight.Bold).WithFontSize(19);
            GuiComposerHelpers.AddStaticText(composer, ResolveHeaderText(),
                templateNameFont, titleBounds);

            y = titleBounds.fixedY + titleBounds.fixedHeight + 8;

            // Body: either a fallback hint (palette empty) or the material rows
            // followed by the excess row.
            if (_isFallbackMode)
            {
                y = ComposeFallbackHint(composer, titleBounds);
            }
            else
            {
                y = ComposeMaterialRows(composer, firstSwatch, firstLabel, firstRowButton);
                y = ComposeExcessRow(composer, y);
            }

            // Multiblock segment picker: shown only when the ghost target is a
            // committed multiblock segment.
            y = ComposeSegmentPicker(composer, y);

            // Control panel sits at the dialog footer — wireframe + half-side toggles,
            // scroll + slice control, plus context-sensitive hints.
            ComposeControlPanel(composer, y);

            composer.EndChildElements().Compose();
            // Replacing SingleComposer swaps in the rebuilt layout; the dialog bounds stay keyed
            // by DialogKey.
            SingleComposer = composer;
        }

        private double ComposeFallbackHint(GuiComposer composer, ElementBounds titleBounds)
        {
            // Wider hint band relative to controlButton width — multi-line text wrap
            // depends on horizontal bounds being decent. The parent dialog grows to fit.
            ElementBounds hintBounds = Vintagestory.API.Client.ElementBounds.Fixed(0, titleBounds.fixedY + titleBounds.fixedHeight + 8, _controlButtonWidth, 100);
            CairoFont hintFont = CairoFont.WhiteSmallText().WithFontSize(INFO_FONT_SIZE).WithColor(new double[] { 0.85, 0.85, 0.85, 1 });
            string hint = Vintagestory.API.Config.Lang.GetIfExists("rentevo:idollegend-fallback-hint")
                ?? "This template has no material palette yet.\nMissing voxels show as green.\nRe-capture the template to enable\nper-material coloring.";
            GuiComposerHelpers.AddStaticText(composer, hint, hintFont, hintBounds);

            return hintBounds.fixedY + hintBounds.fixedHeight + 8;
        }

        private double ComposeMaterialRows(GuiComposer composer, ElementBounds firstSwatch, ElementBounds firstLabel, ElementBounds firstRowButton)
        {
            double rowY = firstLabel.fixedY;
            double swatchX = firstSwatch.fixedX;
            double labelX = firstLabel.fixedX;
            double rowButtonX = firstRowButton.fixedX;
            // Centres the swatch vertically in the row. Example: a 24px row with a 16px swatch
            // gives a 4px offset.
            double swatchOffsetY = (_rowHeight - _swatchSize) / 2.0;

            for (int i = 0; i < _entries.Count; i++)
            {
                var entry = _entries[i];
                // Hidden state is read once per compose; toggling raises Changed, and the
                // resulting recompose redraws the row.
                bool hidden = _viewState.IsMaterialHidden(entry.AssetCode);

                ElementBounds swatchBounds = Vintagestory.API.Client.ElementBounds.Fixed(swatchX, rowY + swatchOffsetY, _swatchSize, _swatchSize);
                ElementBounds labelBounds = Vintagestory.API.Client.ElementBounds.Fixed(labelX, rowY, _labelWidth, _rowHeight);
                ElementBounds rowButtonBounds = Vintagestory.API.Client.ElementBounds.Fixed(rowButtonX, rowY, _rowButtonWidth, _rowHeight);

                // Hidden entries render dimmed swatch + grey name — visually distinct
                // from active rows so the toggle state is obvious at a glance.
                double swatchAlpha = hidden ? 0.30 : 1.0;
                GuiComposerHelpers.AddDynamicCustomDraw(composer, swatchBounds,
                    (ctx, surface, bounds) => DrawSwatch(ctx, bounds, entry.Rgba, swatchAlpha));

                CairoFont labelFont = CairoFont.WhiteSmallText().WithFontSize(ROW_FONT_SIZE);
                if (hidden) labelFont = labelFont.WithColor(new double[] { 0.6, 0.6, 0.6, 1 });
                // The tilde form must match the string measured in MeasureLayout, or hidden names
                // may no longer fit the column.
                string labelText = hidden ? "~ " + entry.ShortName + " ~" : entry.ShortName;
                GuiComposerHelpers.AddStaticText(composer, labelText, labelFont, labelBounds);

                string toggleLabel = hidden
                    ? (Vintagestory.API.Config.Lang.GetIfExists("rentevo:idollegend-show") ?? "Show")
                    : (Vintagestory.API.Config.Lang.GetIfExists("rentevo:idollegend-hide") ?? "Hide");
                GuiComposerHelpers.AddSmallButton(composer, toggleLabel, () =>
                    {
                        _viewState.ToggleMaterial(entry.AssetCode);
                        return true;
                    }, rowButtonBounds,
                    EnumButtonStyle.Small);

                rowY += _rowHeight + ROW_GAP;
            }

            return rowY;
        }

        private double ComposeExcessRow(GuiComposer composer, double y)
        {
            ElementBounds swatchBounds = Vintagestory.API.Client.ElementBounds.Fixed(0, y, _swatchSize, _swatchSize);
            ElementBounds labelBounds = Vintagestory.API.Client.ElementBounds.Fixed(_swatchSize + 6, y - 2, _labelWidth + 6 + _rowButtonWidth, _rowHeight);

            int excessRgba = IdolChiselGuideRenderer.COLOR_EXCESS_RED;
            GuiComposerHelpers.AddDynamicCustomDraw(composer, swatchBounds,
                (ctx, surface, bounds) => DrawSwatch(ctx, bounds, excessRgba, 1.0));

            string excessLabel = Vintagestory.API.Config.Lang.GetIfExists("rentevo:idollegend-excess-label")
                ?? "red = remove (excess)";
            CairoFont font = CairoFont.WhiteSmallText().WithFontSize(INFO_FONT_SIZE);
            GuiComposerHelpers.AddStaticText(composer, excessLabel, font, labelBounds);

            // Advances past the swatch rather than the label, since the label is only 2px taller
            // and starts 2px higher.
            return swatchBounds.fixedY + swatchBounds.fixedHeight + 6;
        }

        private void ComposeControlPanel(GuiComposer composer, double startY)
        {
            double y = startY;
            // Buttons are one row gap taller than a material row.
            double buttonH = _rowHeight + ROW_GAP;
            double scrollH = _rowHeight;

            // Auto-Carve — only when an eligible target tier exists.
            TryComposeAutoCarveButton(composer, ref y, buttonH);

            // Wireframe toggle
            ElementBounds wireToggleBounds = Vintagestory.API.Client.ElementBounds.Fixed(0, y, _controlButtonWidth, buttonH);
            string wireButtonLabel = _viewState.WireframeEnabled
                ? (Vintagestory.API.Config.Lang.GetIfExists("rentevo:idollegend-wire-on") ?? "Guide: ON")
                : (Vintagestory.API.Config.Lang.GetIfExists("rentevo:idollegend-wire-off") ?? "Guide: OFF");
            GuiComposerHelpers.AddSmallButton(composer, wireButtonLabel, () =>
                {
                    _viewState.SetWireframeEnabled(!_viewState.WireframeEnabled);
                    return true;
                }, wireToggleBounds, EnumButtonStyle.Normal);
            y += buttonH + CONTROL_BUTTON_GAP;

            // Half-side toggle — shows only roughly one side of the idol at a time,
            // with the center column included.
            ElementBounds halfToggleBounds = Vintagestory.API.Client.ElementBounds.Fixed(0, y, _controlButtonWidth, buttonH);
            string halfButtonLabel = _viewState.HalfSideMode
                ? (Vintagestory.API.Config.Lang.GetIfExists("rentevo:idollegend-half-on") ?? "Half-side: ON")
                : (Vintagestory.API.Config.Lang.GetIfExists("rentevo:idollegend-half-off") ?? "Half-side: OFF");
            GuiComposerHelpers.AddSmallButton(composer, halfButtonLabel, () =>
                {
                    _viewState.SetHalfSideMode(!_viewState.HalfSideMode);
                    return true;
                }, halfToggleBounds, EnumButtonStyle.Normal);
            y += buttonH + CONTROL_BUTTON_GAP;

            // Slice-vs-Free renderer mode toggle. Slice + PgUp/PgDn lets the player focus on
            // one Y-layer at a time (good for fiddly compositions); Free renders all unmatched
            // voxels at once (good for arranging similar shapes side-by-side).
            ElementBounds sliceToggleBounds = Vintagestory.API.Client.ElementBounds.Fixed(0, y, _controlButtonWidth, buttonH);
            string sliceButtonLabel = _viewState.SliceMode
                ? (Vintagestory.API.Config.Lang.GetIfExists("rentevo:idollegend-slice-on") ?? "Slice: ON")
                : (Vintagestory.API.Config.Lang.GetIfExists("rentevo:idollegend-slice-off") ?? "Slice: OFF");
            GuiComposerHelpers.AddSmallButton(composer, sliceButtonLabel, () =>
                {
                    _viewState.SetSliceMode(!_viewState.SliceMode);
                    return true;
                }, sliceToggleBounds, EnumButtonStyle.Normal);
            y += buttonH + CONTROL_BUTTON_GAP;

            // Scroll hint
            ElementBounds scrollHintBounds = Vintagestory.API.Client.ElementBounds.Fixed(0, y, _controlButtonWidth, scrollH);
            string scrollHintText = Vintagestory.API.Config.Lang.GetIfExists("rentevo:idollegend-rotation")
                ?? "Scroll to rotate the idol";
            GuiComposerHelpers.AddStaticText(composer, scrollHintText,
                CairoFont.WhiteSmallText().WithFontSize(INFO_FONT_SIZE).WithColor(new double[] { 0.8, 0.8, 0.8, 1 }),
                scrollHintBounds);
            y += scrollH + 3;

            // Ghost toggle — virtual placement.
            ElementBounds ghostToggleBounds = Vintagestory.API.Client.ElementBounds.Fixed(0, y, _controlButtonWidth, buttonH);
            string ghostButtonLabel = _viewState.GhostMode
                ? (Vintagestory.API.Config.Lang.GetIfExists("rentevo:idollegend-ghost-on") ?? "Ghost: ON")
                : (Vintagestory.API.Config.Lang.GetIfExists("rentevo:idollegend-ghost-off") ?? "Ghost: OFF");
            GuiComposerHelpers.AddSmallButton(composer, ghostButtonLabel, () =>
                {
                    _viewState.SetGhostMode(!_viewState.GhostMode);
                    return true;
                }, ghostToggleBounds, EnumButtonStyle.Normal);
            y += buttonH + CONTROL_BUTTON_GAP;

            // Onion-skin toggle.
            ElementBounds onionToggleBounds = Vintagestory.API.Client.ElementBounds.Fixed(0, y, _controlButtonWidth, buttonH);
            string onionButtonLabel = _viewState.OnionMode
                ? (Vintagestory.API.Config.Lang.GetIfExists("rentevo:idollegend-onion-on") ?? "Onion: ON")
                : (Vintagestory.API.Config.Lang.GetIfExists("rentevo:idollegend-onion-off") ?? "Onion: OFF");
            GuiComposerHelpers.AddSmallButton(composer, onionButtonLabel, () =>
                {
                    _viewState.SetOnionMode(!_viewState.OnionMode);
                    return true;
                }, onionToggleBounds, EnumButtonStyle.Normal);
            y += buttonH + CONTROL_BUTTON_GAP;

            // Footprints toggle.
            ElementBounds footprintToggleBounds = Vintagestory.API.Client.ElementBounds.Fixed(0, y, _controlButtonWidth, buttonH);
            string footprintButtonLabel = _viewState.FootprintsEnabled
                ? (Vintagestory.API.Config.Lang.GetIfExists("rentevo:idollegend-footprint-on") ?? "Footprints: ON")
                : (Vintagestory.API.Config.Lang.GetIfExists("rentevo:idollegend-footprint-off") ?? "Footprints: OFF");
            GuiComposerHelpers.AddSmallButton(composer, footprintButtonLabel, () =>
                {
                    _viewState.SetFootprintsEnabled(!_viewState.FootprintsEnabled);
                    return true;
                }, footprintToggleBounds, EnumButtonStyle.Normal);
            y += buttonH + CONTROL_BUTTON_GAP;

            if (_viewState.SliceMode)
            {
                // Slice mode: showing the current focused layer + a hint that scroll adjusts it.
                ElementBounds sliceLabelBounds = Vintagestory.API.Client.ElementBounds.Fixed(0, y + 2, _controlButtonWidth, scrollH);
                int layer = _viewState.SliceCenterY;
                // Layer count is fixed here and independent of the template size.
                int layerMax = 15;
                string sliceLabelText = _viewState.FollowCursor
                    ? LangFormat("rentevo:idollegend-slice-layer-follow",
                        "Layer {0}/{1} follow (PgUp/Dn pins)", layer, layerMax)
                    : LangFormat("rentevo:idollegend-slice-layer-pinned",
                        "Layer {0}/{1} pinned (PgUp/Dn)", layer, layerMax);
                GuiComposerHelpers.AddStaticText(composer, sliceLabelText,
                    CairoFont.WhiteSmallText().WithFontSize(INFO_FONT_SIZE), sliceLabelBounds);

                if (!_viewState.FollowCursor)
                {
                    // Restore-follow button when the cursor is pinned.
                    ElementBounds followBounds = Vintagestory.API.Client.ElementBounds.Fixed(0, y + 2 + scrollH + 2, _controlButtonWidth, buttonH);
                    string followLabel = Vintagestory.API.Config.Lang.GetIfExists("rentevo:idollegend-slice-follow-button") ?? "Follow cursor again";
                    GuiComposerHelpers.AddSmallButton(composer, followLabel, () =>
                        {
                            _viewState.SetFollowCursor(true);
                            return true;
                        }, followBounds, EnumButtonStyle.Small);
                }
            }
            else
            {
                ElementBounds freeHintBounds = Vintagestory.API.Client.ElementBounds.Fixed(0, y + 2, _controlButtonWidth, scrollH);
                string sliceModeHint = Vintagestory.API.Config.Lang.GetIfExists("rentevo:idollegend-slice-hint")
                    ?? "Slice to focus on a layer.";
                GuiComposerHelpers.AddStaticText(composer, sliceModeHint,
                    CairoFont.WhiteSmallText().WithFontSize(INFO_FONT_SIZE).WithColor(new double[] { 0.7, 0.7, 0.7, 1 }),
                    freeHintBounds);
            }
        }

        private static void DrawSwatch(Context ctx, ElementBounds bounds, int rgba, double alpha)
        {
            // Colour is read as 0xRRGGBB in the low 24 bits; the top byte is ignored, and
            // transparency comes only from the alpha parameter.
            double r = ((rgba >> 16) & 0xFF) / 255.0;
            double g = ((rgba >> 8) & 0xFF) / 255.0;
            double b = (rgba & 0xFF) / 255.0;
            // Drawing starts at 0,0 because the custom-draw surface is local to the element
            // bounds.
            RoundRectangle(ctx, 0, 0, bounds.InnerWidth, bounds.InnerHeight, 3);
            ctx.SetSourceRGBA(r, g, b, alpha);
            // FillPreserve keeps the path so the border stroke follows the same rounded rectangle.
            ctx.FillPreserve();
            ctx.SetSourceRGBA(0.1, 0.1, 0.1, 0.8);
            ctx.LineWidth = 1;
            ctx.Stroke();
        }

        private static void RoundRectangle(Context ctx, double x, double y, double w, double h, double radius)
        {
            double d = Math.PI / 180.0;
            ctx.NewSubPath();
            // The four corner arcs are drawn clockwise in Cairo's y-down space, starting at the
            // top-right corner; with the radius at 3, a swatch smaller than 6px would distort.
            ctx.Arc(x + w - radius, y + radius, radius, -90 * d, 0 * d);
            ctx.Arc(x + w - radius, y + h - radius, radius, 0 * d, 90 * d);
            ctx.Arc(x + radius, y + h - radius, radius, 90 * d, 180 * d);
            ctx.Arc(x + radius, y + radius, radius, 180 * d, 270 * d);
            ctx.ClosePath();
        }

        public override string ToggleKeyCombinationCode => "";

        public override double DrawOrder => 0.5;

        /// <summary>
        /// As a HUD dialog with ungrabbed mouse and no mouse grab, the legend leaves scrolling and
        /// tool selection to the game while it stays open.
        /// </summary>
        public override EnumDialogType DialogType => EnumDialogType.HUD;

        public override bool PrefersUngrabbedMouse => false;

        /// <summary>
        /// Allow game input while the Legend is open so rotate / chisel /
        /// tool-select still reach the game loop.
        /// </summary>
        public override bool DisableMouseGrab => false;

        public override void OnGuiOpened()
        {
            base.OnGuiOpened();
            // Only a default position is set; a position already stored under DialogKey, for
            // example from the player dragging the dialog, is kept.
            if (capi.Gui.GetDialogPosition(DialogKey) == null)
            {
                double scale = RuntimeEnv.GUIScale;
                // Guards the division below; a zero or negative scale would give a nonsense screen
                // width.
                if (scale <= 0) scale = 1.0;
                int screenW = (int)(capi.Render.FrameWidth / scale);
                int dialogW = (int)_controlButtonWidth + 40;
                // Right-aligned with a 20px margin, but never closer than 20px to the left edge on
                // narrow screens. Example: 1920 wide at scale 1 with a 300px-wide column gives
                // 1920 - 340 - 20 = 1560.
                int x = Math.Max(20, screenW - dialogW - 20);
                capi.Gui.SetDialogPosition(DialogKey, new Vec2i(x, 40));
            }
        }

        /// <summary>
        /// Mark a programmatic close as an auto-close.
        /// Suppresses the "mark dismissed" side-effect of the close path because the
        /// player did not deliberately Escape — the ghost is about to come down as
        /// the block carves. Used by the in-dialog Auto-Carve button.
        /// </summary>
        public void CloseAsAutoClose()
        {
            // Set before TryClose because OnGuiClosed runs inside it and reads this flag; it is
            // reset at the end of OnGuiClosed.
            _isAutoClosing = true;
            TryClose();
        }

        public override void OnGuiClosed()
        {
            _viewState.Changed -= _onViewChanged;
            // Any non-null ActiveTemplateId at close translates to a user-visible close
            // — record the dismissal so the auto-open timer doesn't immediately reopen
            // against the same template.
            // Exception: auto-close from the Auto-Carve button — the ghost is
            // about to come down as the chisel server-side carves one rung.
            if (_viewState.ActiveTemplateId != null && !_isAutoClosing)
            {
                _viewState.MarkAutoOpenDismissed();
            }
            // Cleared so a later ordinary close of a reused instance records the dismissal again.
            _isAutoClosing = false;
            base.OnGuiClosed();
        }

        // ========== Multiblock segment picker ==========

        /// <summary>
        /// The targeted multiblock-segment context: the committed
        /// BEBehaviorMultiblockSubcomponent on the ghost target BE plus its
        /// manifest. False for single-part builds and when the dialog target
        /// is missing.
        /// </summary>
        private bool TryGetSegmentPickerContext(
            out BlockPos? pos,
            out BEBehaviorMultiblockSubcomponent? beh,
            out MultiblockManifest? manifest)
        {
            pos = null;
            beh = null;
            manifest = null;

            BlockPos? snapshotPos = _dialogTargetPos;
            if (snapshotPos == null) return false;

            var be = capi.World.BlockAccessor.GetBlockEntity(snapshotPos) as Vintagestory.GameContent.BlockEntityMicroBlock;
            if (be == null) return false;

            var sub = be.GetBehavior<BEBehaviorMultiblockSubcomponent>();
            if (sub == null || !sub.IsCommitted) return false;

            var manifests = RenteVoModSystem.MultiblockManifests;
            var m = manifests?.Get(sub.MultiblockTemplateId);
            if (m == null) return false;

            pos = snapshotPos;
            beh = sub;
            manifest = m;
            return true;
        }

        /// <summary>
        /// Dialog header: segment-aware while a manifest segment is targeted
        /// (so the player knows which part is on the build pad), template-name
        /// otherwise.
        /// </summary>
        private string ResolveHeaderText()
        {
            // Manifest and sub are non-null whenever this returns true.
            if (TryGetSegmentPickerContext(out _, out var sub, out var manifest))
            {
                string templateName = Vintagestory.API.Config.Lang.GetIfExists(manifest.DisplayNameLangKey)
                    ?? manifest.MultiblockId;
                var spec = manifest.GetSubcomponent(sub.MultiblockSubcomponentId);
                if (spec != null)
                {
                    return templateName + " — " + MultiblockSegmentNames.SegmentWord(manifest, spec);
                }
                return templateName;
            }
            // With no template, GetIfExists receives an empty key, and the fallback chain ends in
            // an empty header.
            return Vintagestory.API.Config.Lang.GetIfExists(_template?.DisplayNameLangKey ?? "")
                ?? _template?.TemplateId ?? "";
        }

        /// <summary>
        /// The segment picker: a matrix of the targeted multiblock's segments
        /// (one grid per distinct deck, with a tab row above when there's more
        /// than one). Click a free cell to re-target that gap to the segment;
        /// hover any cell for info.
        /// </summary>
        private double ComposeSegmentPicker(GuiComposer composer, double startY)
        {
            if (!TryGetSegmentPickerContext(out var pos, out var beh, out var manifest))
            {
                return startY;
            }

            var model = SegmentPickerModel.Build(manifest);
            // A manifest that produces no slices adds nothing, and the layout continues from where
            // it was.
            if (model.Slices.Count == 0) return startY;

            double y = startY + 6;

            CairoFont mutedFont = CairoFont.WhiteSmallText()
                .WithFontSize(INFO_FONT_SIZE)
                .WithColor(new double[] { 0.8, 0.8, 0.8, 1 });
            ElementBounds captionBounds = Vintagestory.API.Client.ElementBounds.Fixed(0, y, _controlButtonWidth, _rowHeight);
            string captionText = Vintagestory.API.Config.Lang.GetIfExists("rentevo:idollegend-picker-caption")
                ?? "Segment — click a cell to re-target";
            GuiComposerHelpers.AddStaticText(composer, captionText, mutedFont, captionBounds);
            y += _rowHeight + 3;

            // Resolve the displayed slice: the explicit tab pick wins while it
            // is in range; otherwise the targeted segment's own slice.
            int sliceIndex = _pickerSliceOverride ?? model.SliceIndexOfSegment(beh.MultiblockSubcomponentId);
            // A tab override left over from a manifest with more slices, or a slice lookup
            // returning past the end, falls back to the first slice so Slices[sliceIndex] below
            // cannot go out of range.
            if (sliceIndex >= model.Slices.Count) sliceIndex = 0;

            // Tab row — one tab per distinct slice (deck).
            if (model.Slices.Count > 1)
            {
                double tabX = 0;
                for (int i = 0; i < model.Slices.Count; i++)
                {
                    int capturedIdx = i;
                    ElementBounds tabBounds = Vintagestory.API.Client.ElementBounds.Fixed(tabX, y, PICKER_TAB_W, _rowHeight + 2);
                    string tabLabel = (i == sliceIndex ? "[" : "") + model.Slices[i].TabLabel + (i == sliceIndex ? "]" : "");
                    GuiComposerHelpers.AddSmallButton(composer, tabLabel, () =>
                        {
                            // The override persists across recomposes until the dialog is rebuilt,
                            // so the chosen tab stays shown even after the targeted segment
                            // changes.
                            _pickerSliceOverride = capturedIdx;
                            RequestRecompose();
                            return true;
                        }, tabBounds, EnumButtonStyle.Small);
                    tabX += PICKER_TAB_W + PICKER_GAP;
                }
                y += _rowHeight + 2 + 3;
            }

            var slice = model.Slices[sliceIndex];
            var knowledgeSource = new ClientPatternKnowledgeSource(
                RenteVoModSystem.IdolCache,
                RenteVoModSystem.ClueCache,
                RenteVoModSystem.JourneyCache);
            int unlocked = GrimoireVisibilityPredicates.UnlockedSegmentCount(
                knowledgeSource, manifest.MultiblockId, manifest.Subcomponents.Count);

            // The grid — fixed pixel cells.
            double cellsY = y;
            for (int row = 0; row < model.GridHeight; row++)
            {
                for (int col = 0; col < model.GridWidth; col++)
                {
                    SegmentPickerCell? cell = slice.CellAt(col, row);
                    if (cell == null) continue;
                    // Cells are placed from the content's left edge on a fixed 31px pitch (28 +
                    // 3). Empty grid positions leave gaps so the layout keeps the build's shape.
                    var cellBounds = Vintagestory.API.Client.ElementBounds.Fixed(
                        col * (PICKER_CELL + PICKER_GAP),
                        cellsY + row * (PICKER_CELL + PICKER_GAP),
                        PICKER_CELL,
                        PICKER_CELL);
                    ComposeSegmentPickerCell(composer, cellBounds, cell, pos, beh, manifest, unlocked);
                }
            }
            // The height covers the full grid, including a trailing gap, whether or not the last
            // row has any cells.
            y = cellsY + model.GridHeight * (PICKER_CELL + PICKER_GAP);

            // Orientation footer, shown only for nautical builds.
            if (model.Nautical)
            {
                ElementBounds footerLabelBounds = Vintagestory.API.Client.ElementBounds.Fixed(0, y + 2, _controlButtonWidth, _rowHeight);
                string footerText = Vintagestory.API.Config.Lang.GetIfExists("rentevo:idollegend-picker-footer")
                    ?? "Viewed from the helm — port is left.";
                GuiComposerHelpers.AddStaticText(composer, footerText,
                    CairoFont.WhiteSmallText().WithFontSize(INFO_FONT_SIZE).WithColor(new double[] { 0.7, 0.7, 0.7, 1 }),
                    footerLabelBounds);
                y += _rowHeight + 4;
            }

            return y + 4;
        }

        /// <summary>
        /// One picker cell, created by <see cref="ComposeSegmentPicker"/>.
        /// State is fixed at compose time: the current segment is gold and
        /// inert, locked cells dimmed and inert, cells claimed by another gap
        /// rust-colored and show an error when clicked, free cells clickable.
        /// </summary>
        private void ComposeSegmentPickerCell(GuiComposer composer, ElementBounds cellBounds,
            SegmentPickerCell cell, BlockPos pos,
            BEBehaviorMultiblockSubcomponent beh, MultiblockManifest manifest, int unlocked)
        {
            bool isCurrent = string.Equals(cell.SubcomponentId, beh.MultiblockSubcomponentId,
                StringComparison.OrdinalIgnoreCase);
            // ManifestIndex is the segment's position in package order, the same ordering used by
            // UnlockedSegmentCount.
            bool isLocked = cell.ManifestIndex >= unlocked;
            bool isClaimed = false;
            if (!isCurrent && !isLocked && beh.Rotation >= 0)
            {
                // Claim checks run only for unlocked cells other than the current one, and only
                // when the binding has a rotation (Rotation >= 0); otherwise a cell is never
                // marked claimed and stays clickable.
                var segSpec = manifest.GetSubcomponent(cell.SubcomponentId);
                isClaimed = segSpec != null && MultiblockSegmentPickService.FindClaimConflict(
                    capi.World, manifest, pos, beh.Rotation, segSpec) != null;
            }

            // Current: warm gold. Locked: dim grey. Claimed: rust. Free: steel grey.
            double[] fill, border;
            if (isCurrent)
            {
                fill = new double[] { 0.83, 0.64, 0.22, 0.95 };
                border = new double[] { 1.0, 0.87, 0.45, 1.0 };
            }
            else if (isLocked)
            {
                fill = new double[] { 0.2, 0.2, 0.2, 0.55 };
                border = new double[] { 0.38, 0.38, 0.38, 0.8 };
            }
            else if (isClaimed)
            {
                fill = new double[] { 0.52, 0.27, 0.14, 0.9 };
                border = new double[] { 0.82, 0.46, 0.24, 1.0 };
            }
            else
            {
                fill = new double[] { 0.4, 0.4, 0.42, 0.85 };
                border = new double[] { 0.8, 0.8, 0.8, 1.0 };
            }

            GuiComposerHelpers.AddDynamicCustomDraw(composer, cellBounds,
                (ctx, surface, bounds) => DrawPickerCell(ctx, bounds, fill, border));

            // Assumes ManifestIndex lies inside Subcomponents; the picker model is built from this
            // same manifest.
            var spec = manifest.Subcomponents[cell.ManifestIndex];
            string segWord = MultiblockSegmentNames.SegmentWordWithPosition(manifest, spec);
            string tooltip;
            if (isCurrent)
            {
                tooltip = LangFormat("rentevo:idollegend-picker-tip-current",
                    "{0} — this block", segWord);
            }
            else if (isLocked)
            {
                tooltip = LangFormat("rentevo:idollegend-picker-tip-locked",
                    "{0} — not yet revealed. Decode more of the pattern.", segWord);
            }
            else if (isClaimed)
            {
                tooltip = LangFormat("rentevo:idollegend-picker-tip-claimed",
                    "{0} — already carved by another block of this build", segWord);
            }
            else
            {
                tooltip = LangFormat("rentevo:idollegend-picker-tip-available",
                    "{0} — click to carve this segment instead", segWord);
            }
            GuiComposerHelpers.AddHoverText(composer, tooltip,
                CairoFont.WhiteSmallText().WithFontSize(INFO_FONT_SIZE), 260, cellBounds.FlatCopy());

            // Tooltips are added for every cell, but only free and claimed cells get a click
            // target.
            if (isCurrent || isLocked)
            {
                return; // inert cells
            }

            string segId = cell.SubcomponentId;
            string segWordCaptured = segWord;
            bool isClaimedCaptured = isClaimed;
            var ghostPos = pos;
            // An invisible button covering the cell; FlatCopy gives it bounds separate from those
            // of the draw and hover elements.
            GuiComposerHelpers.AddSmallButton(composer, "", () =>
                {
                    // The claimed flag is fixed at compose time, so a gap claimed after the last
                    // recompose still sends a request from this click.
                    if (isClaimedCaptured)
                    {
                        // Already-claimed gap — surface an error toast rather
                        // than sending a doomed request.
                        capi.TriggerIngameError(this, "segmentclaimed",
                            LangFormat("rentevo:idollegend-picker-claimed-error",
                                "Another block of this build already carves the {0}.", segWordCaptured));
                        return true;
                    }
                    MultiblockSegmentPickService.SendRequest(RenteVoModSystem.RitualNet, ghostPos, segId);
                    return true;
                   }, cellBounds.FlatCopy(), EnumButtonStyle.None);
        }

        /// <summary>
        /// Lang format helper that prefers a translation when present, else
        /// falls back to a hand-composed English format string.
        /// </summary>
        private static string LangFormat(string key, string fallbackFormat, params object[] args)
        {
            // Lang.Get is used only when the key exists; otherwise the English fallback is
            // formatted with the same arguments, so both must use matching {n} placeholders.
            return Vintagestory.API.Config.Lang.HasTranslation(key)
                ? Vintagestory.API.Config.Lang.Get(key, args)
                : string.Format(fallbackFormat, args);
        }

        /// <summary>Rounded cell rectangle, filled and stroked.</summary>
        private static void DrawPickerCell(Context ctx, ElementBounds bounds, double[] fill, double[] border)
        {
            RoundRectangle(ctx, 0, 0, bounds.InnerWidth, bounds.InnerHeight, 3);
            ctx.SetSourceRGBA(fill[0], fill[1], fill[2], fill[3]);
            ctx.FillPreserve();
            ctx.SetSourceRGBA(border[0], border[1], border[2], border[3]);
            ctx.LineWidth = 1.5;
            ctx.Stroke();
        }
    }
}
