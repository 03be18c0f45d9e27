using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using RenteVo.Systems;

namespace RenteVo.Gui;

/// <summary>
/// HUD overlay for the oar rowing mechanic.
///
/// While the local player is at an oar, the server pushes <see cref="OarRowingHudPacket"/>s.
/// In the active phase this HUD draws a four-segment timing bar (red, early yellow, green,
/// late yellow), a playhead extrapolated locally from the last anchored packet, and a
/// hold-fill tint over the green segment. In the waiting phase it shows a "join a crew"
/// label instead of the bar. Short pop texts above the bar report each stroke's outcome
/// and crew assists.
/// </summary>
public class HudOarRowing : HudElement
{
    private readonly RitualNetwork _network;

    // Two layouts are composed: "waiting" (a single join label) and "active" (label plus
    // the four-segment bar). Each recompose replaces the previous composer wholesale.

    private const string LabelKey = "oarLabel";

    // Pop-text slots, one per kind of outcome. All slots share the line above the bar and
    // at most one of them shows text at a time.
    private const string PopGoodKey = "oarPopGood";
    private const string PopCautionKey = "oarPopCaution";
    private const string PopBadKey = "oarPopBad";
    private const string PopCrewKey = "oarPopCrew";

    // Index into PopSlots / PopSlotColours.
    private const int PopSlotGood = 0;
    private const int PopSlotCaution = 1;
    private const int PopSlotBad = 2;
    private const int PopSlotCrew = 3;
    private const int PopSlotNone = -1;

    private static readonly string[] PopSlots = new[] { PopGoodKey, PopCautionKey, PopBadKey, PopCrewKey };

    // Each slot gets its own colour: good strokes green, short/half strokes amber, the miss
    // types red, crew assists light blue. "Short" is NOT a miss, which is why it must not
    // share the red of Crab/Dragged/Missed.
    private static readonly double[][] PopSlotColours = new[]
    {
        new double[] { 0.4, 0.95, 0.4, 1.0 },
        new double[] { 0.95, 0.8, 0.3, 1.0 },
        new double[] { 0.95, 0.35, 0.3, 1.0 },
        new double[] { 0.55, 0.85, 1.0, 1.0 },
    };

    private const string SegLateYellow = "oarSegLateY";
    private const string SegGreen = "oarSegGreen";
    private const string SegEarlyYellow = "oarSegEarlyY";
    private const string SegRed = "oarSegRed";

    private const double BarWidth = 300.0;
    private const double BarHeight = 8.0;
    private const double LabelHeight = 18.0;

    // Vertical offset of the bar below the top of the label; the pop line sits the same
    // distance above it.
    private const double BarOffsetY = 22.0;

    // Height of the pop-text line above the label.
    private const double PopTextHeight = 22.0;

    private const double PlayheadWidth = 2.0;
    private const double PlayheadOverhang = 3.0;

    // Render-Z passed to RenderTexture; the bar / playhead draw on top of HUD elements.
    private const float OverlayZ = 60f;

    // How long a stroke or crew pop text stays visible after the packet that triggered it,
    // measured on the client's own clock from receipt.
    private const long PopDurationMs = 1000;

    private OarStrokeQuality _pendingPopQuality = OarStrokeQuality.None;
    private long _pendingPopExpireMs;

    // Short-lived pop for a crew assist, citing the head count that set the bonus. Kept
    // separate from the stroke-quality pop and shown in preference to it.
    private int _pendingTogetherCount;
    private long _pendingTogetherExpireMs;

    // Last received packet; drives the playhead phase + the requires-functional render
    // style on every OnRenderGUI tick.
    private OarRowingHudPacket? _lastPacket;

    // The composition the current SingleComposer was built for. A packet with an equal
    // composition does not recompose; the playhead still updates on the render tick.
    private BarComposition? _composed;

    /// <summary>
    /// Locally-anchored bar position (in seconds) and the local monotonic-ms time it was
    /// anchored at. The playhead extrapolates locally between packets using the client's
    /// <see cref="IWorldAccessor.ElapsedMilliseconds"/>.
    /// </summary>
    private double _barSeconds = -1.0;
    private long _barAtMs;

    /// <summary>
    /// A packet whose bar position lies within this distance of the local projection does
    /// not re-anchor the playhead, so small network jitter does not make the bar visibly snap.
    /// </summary>
    private const double ResyncToleranceSeconds = 0.15;

    /// <summary>
    /// Locally-accumulated hold coverage in seconds: how much of the current hold window the
    /// client has spent holding Forward while mounted. It drives the hold-fill overlay and is
    /// reset when the bar wraps or a new stroke cycle is anchored.
    /// </summary>
    private double _localCoverageSeconds;

    private double _lastFrameSeconds;

    /// <summary>
    /// Cached white texture used by the playhead and hold-fill render calls. Loaded lazily
    /// on first use.
    /// </summary>
    private LoadedTexture? _whitePixel;

    /// <summary>
    /// Last "auto-row at the oars" preference sent to the server, resent only when it
    /// changes. Null = not yet sent.
    /// </summary>
    private bool? _sentAutoRow;

    /// <summary>
    /// The text currently shown in each pop slot, indexed like <see cref="PopSlots"/>,
    /// "" for a slot showing nothing. Tracked so <see cref="UpdatePopText"/> sets text
    /// only on change.
    /// </summary>
    private readonly string[] _popSlotText = new string[PopSlots.Length];

    /// <summary>
    /// The values the current composer's layout was built from. Recompose fires only when
    /// one of these values changes.
    /// </summary>
    private readonly record struct BarComposition(
        byte Phase,
        bool Functional,
        double Total,
        double CatchStart,
        double DriveStart,
        double DriveEnd,
        double ReleaseEnd);

    public HudOarRowing(ICoreClientAPI capi, RitualNetwork network) : base(capi)
    {
        _network = network ?? throw new ArgumentNullException(nameof(network));
        _network.OarRowingHudReceived += OnPacketReceived;
    }

    public override string? ToggleKeyCombinationCode => null;   // appears on demand from packets

    public override double DrawOrder => 0.1;

    private void OnPacketReceived(OarRowingHudPacket packet)
    {
        if (packet == null) return;
        _lastPacket = packet;

        OarStrokeQuality quality = (OarStrokeQuality)packet.LastStrokeQuality;
        // A packet reporting None leaves any pop still running untouched. Only a real outcome
        // replaces it and restarts its 1000 ms.
        if (quality != OarStrokeQuality.None)
        {
            // Remember the outcome so its pop text shows for PopDurationMs.
            _pendingPopQuality = quality;
            _pendingPopExpireMs = capi.World.ElapsedMilliseconds + PopDurationMs;
        }

        // Counts below 2 are not treated as a crew assist, so solo rowing never shows the crew
        // pop.
        if (packet.TogetherCount >= 2)
        {
            _pendingTogetherCount = packet.TogetherCount;
            _pendingTogetherExpireMs = capi.World.ElapsedMilliseconds + PopDurationMs;
        }

        OarRowingHudPhase phase = (OarRowingHudPhase)packet.Phase;
        if (phase == OarRowingHudPhase.Hidden)
        {
            // No HUD this tick. Drop any pending pop so a returning player does not see a
            // stale one; close the HUD if it was open.
            _pendingPopQuality = OarStrokeQuality.None;
            _pendingPopExpireMs = 0;
            _pendingTogetherCount = 0;
            _pendingTogetherExpireMs = 0;
            // Resetting the clock here makes the next active packet anchor directly instead of
            // being compared against a stale projection.
            _barSeconds = -1.0;
            _localCoverageSeconds = 0.0;
            // Clearing the cached composition forces a full recompose when the HUD next opens.
            _composed = null;
            if (IsOpened()) TryClose();
            return;
        }

        // Anchoring happens before recompose, so the first render after opening already has a
        // valid bar clock.
        AnchorBarFromPacket(packet, capi.World.ElapsedMilliseconds);

        // This is sent on every non-None packet but only goes out when the preference differs. A
        // missing prefs object counts as false.
        SyncAutoRowPreference();

        TryRecompose(packet, phase);
        UpdatePopText();

        if (!IsOpened()) TryOpen();
    }

    /// <summary>
    /// Re-send the client's "auto-row at the oars" preference when it changes (including
    /// the first send after load), so the server's per-player copy stays current.
    /// </summary>
    private void SyncAutoRowPreference()
    {
        bool desired = RenteVoModSystem.ClientPrefs?.AutoRowAtOars ?? false;
        if (_sentAutoRow == desired) return;
        _sentAutoRow = desired;
        _network.SendOarAutoRowPreference(desired);
    }

    private void TryRecompose(OarRowingHudPacket packet, OarRowingHudPhase phase)
    {
        // The total is floored at 0.001 exactly as in RecomposeActive. Otherwise a zero total
        // would compare unequal to the floored layout and could trigger a recompose.
        BarComposition nextComposition = new BarComposition(
            packet.Phase,
            packet.IsFunctional,
            Math.Max(packet.BarTotalSeconds, 0.001),
            packet.YellowEarlyStartSeconds,
            packet.GreenStartSeconds,
            packet.GreenEndSeconds,
            packet.YellowLateEndSeconds);

        // Requiring SingleComposer as well forces a rebuild if the composer is gone even though
        // the cached composition matches.
        if (_composed.HasValue && _composed.Value == nextComposition && SingleComposer != null)
        {
            // Composition unchanged; the playhead updates on the render tick instead of
            // forcing a recompose (which would destroy and rebuild the bar).
            return;
        }

        ElementBounds bgBounds = ElementStdBounds.AutosizedMainDialog
            .WithAlignment(EnumDialogArea.CenterTop)
            .WithFixedAlignmentOffset(0.0, 150.0);

        if (phase == OarRowingHudPhase.Waiting)
        {
            RecomposeWaiting(bgBounds);
        }
        else
        {
            RecomposeActive(packet, bgBounds);
        }

        _composed = nextComposition;

        // A recompose destroys and rebuilds every text element, so any pop already on
        // screen is gone; reset the per-slot cache so UpdatePopText repaints it.
        for (int i = 0; i < _popSlotText.Length; i++) _popSlotText[i] = "";
    }

    /// <summary>
    /// Add one dynamic text per pop slot, each in its slot's colour, all at the same place
    /// above the bar.
    /// </summary>
    private static GuiComposer AddPopSlots(GuiComposer composer, ElementBounds popBounds)
    {
        for (int i = 0; i < PopSlots.Length; i++)
        {
            CairoFont popFont = CairoFont.WhiteSmallishText()
                .WithColor(PopSlotColours[i])
                .WithStroke(ColorUtil.BlackArgbDouble, 0.75);
            GuiElementDynamicTextHelper.AddDynamicText(
                composer, "", popFont, popBounds.FlatCopy(), PopSlots[i]);
        }
        return composer;
    }

    private void RecomposeWaiting(ElementBounds dialogBounds)
    {
        CairoFont joinFont = CairoFont.WhiteSmallText()
            .WithColor(new double[] { 0.95, 0.30, 0.30, 1.0 })
            .WithStroke(ColorUtil.BlackArgbDouble, 0.5);

        // In the waiting layout, the pop slots sit in the row above the join label, the same place
        // they occupy in the active layout.
        ElementBounds labelBounds = ElementBounds.Fixed(0.0, -BarOffsetY, BarWidth, BarOffsetY);
        ElementBounds segmentBounds = ElementBounds.Fixed(0.0, 0.0, BarWidth, LabelHeight);
        // The background also covers the pop line above the join label.
        ElementBounds bgBg = ElementBounds.Fixed(-8.0, -(PopTextHeight + 6.0), BarWidth + 16, LabelHeight + PopTextHeight + 12.0);

        GuiComposer composer = GuiElementGameOverlyHelper.AddGameOverlay(
            capi.Gui.CreateCompo("rentevo-oar-hud", dialogBounds), bgBg);

        AddPopSlots(composer, labelBounds);

        SingleComposer = GuiElementDynamicTextHelper.AddDynamicText(
            composer, Lang.Get("rentevo:oar-hud-join"), joinFont, segmentBounds, LabelKey).Compose();
    }

    private void RecomposeActive(OarRowingHudPacket packet, ElementBounds dialogBounds)
    {
        double total = Math.Max(packet.BarTotalSeconds, 0.001);

        // Segment boundaries as fractions of the bar: red up to the early-yellow start,
        // early yellow up to the green start, green up to the green end, late yellow up to
        // the late-yellow end.
        double redStart = 0.0;
        // Adjacent segments share boundaries, so the bands tile without gaps. For example, with a
        // 2.5 s total and green from 1.7 to 2.3, green spans x = 204 to 276 of the 300 px bar.
        double redEnd = packet.YellowEarlyStartSeconds / total;
        double earlyYellowStart = packet.YellowEarlyStartSeconds / total;
        double earlyYellowEnd = packet.GreenStartSeconds / total;
        double greenStart = packet.GreenStartSeconds / total;
        double greenEnd = packet.GreenEndSeconds / total;
        double lateYellowStart = packet.GreenEndSeconds / total;
        double lateYellowEnd = packet.YellowLateEndSeconds / total;

        double[] yellowColour;
        double[] greenColour;
        double[] redColour;
        if (packet.IsFunctional)
        {
            yellowColour = new double[] { 0.95, 0.80, 0.20, 1.0 };
            greenColour = new double[] { 0.30, 0.85, 0.30, 1.0 };
            redColour = new double[] { 0.85, 0.25, 0.25, 1.0 };
        }
        else
        {
            // Requires-functional: muted alpha on every band; no opaque success ribbon.
            yellowColour = new double[] { 0.62, 0.58, 0.45, 0.55 };
            greenColour = new double[] { 0.45, 0.62, 0.45, 0.55 };
            redColour = new double[] { 0.60, 0.40, 0.40, 0.55 };
        }

        string labelText = packet.IsFunctional
            ? Lang.Get("rentevo:oar-hud-rowing")
            : Lang.Get("rentevo:oar-hud-rowing-dry");

        CairoFont labelFont = CairoFont.WhiteSmallText()
            .WithColor(new double[] { 0.95, 0.95, 0.95, 1.0 })
            .WithStroke(ColorUtil.BlackArgbDouble, 0.5);

        ElementBounds labelBounds = ElementBounds.Fixed(0.0, 0.0, BarWidth, LabelHeight);
        ElementBounds lateYellowBounds = SegmentBounds(lateYellowStart, lateYellowEnd);
        ElementBounds greenBounds = SegmentBounds(greenStart, greenEnd);
        ElementBounds earlyYellowBounds = SegmentBounds(earlyYellowStart, earlyYellowEnd);
        ElementBounds redBounds = SegmentBounds(redStart, redEnd);
        ElementBounds popBounds = ElementBounds.Fixed(0.0, -BarOffsetY, BarWidth, BarOffsetY);
        ElementBounds bgBg = ElementBounds.Fixed(-8.0, -(PopTextHeight + 6.0), BarWidth + 16, BarOffsetY + BarHeight + PopTextHeight + 8.0);

        GuiComposer composer = GuiElementGameOverlyHelper.AddGameOverlay(
            capi.Gui.CreateCompo("rentevo-oar-hud", dialogBounds), bgBg);

        AddPopSlots(composer, popBounds);

        // The late-yellow segment is added first and red last. OnRenderGUI reads the bar's left
        // edge from red and its right edge from late yellow.
        SingleComposer = composer
            .AddDynamicText(labelText, labelFont, labelBounds, LabelKey)
            .AddStatbar(lateYellowBounds, yellowColour, SegLateYellow)
            .AddStatbar(greenBounds, greenColour, SegGreen)
            .AddStatbar(earlyYellowBounds, yellowColour, SegEarlyYellow)
            .AddStatbar(redBounds, redColour, SegRed)
            .Compose();

        // Statbars start empty. Filling each one to its maximum turns it into a solid colour band.
        FillSegment(SegRed);
        FillSegment(SegEarlyYellow);
        FillSegment(SegGreen);
        FillSegment(SegLateYellow);
    }

    /// <summary>
    /// Show a segment statbar completely filled, without interval lines.
    /// </summary>
    private void FillSegment(string key)
    {
        GuiElementStatbar? segment = SingleComposer?.GetStatbar(key);
        if (segment == null) return;
        segment.SetValues(1f, 0f, 1f);
        // A line interval far above the bar's value of 1 means no divider lines are drawn.
        segment.SetLineInterval(1000f);
    }

    /// <summary>
    /// Bounds of one bar segment spanning the given fractions of the bar width, placed on the
    /// bar's row below the label.
    /// </summary>
    private static ElementBounds SegmentBounds(double xLeftFraction, double xRightFraction)
    {
        double left = xLeftFraction * BarWidth;
        // A reversed or equal pair of boundaries gives a zero-width segment instead of a negative
        // width.
        double width = Math.Max(0.0, (xRightFraction - xLeftFraction) * BarWidth);
        return ElementBounds.Fixed(left, BarOffsetY, width, BarHeight);
    }

    /// <summary>
    /// Find the pop slot whose text should be showing now and its text: a fresh crew assist
    /// first, then any active stroke-quality pop, otherwise nothing. Expired pops are cleared.
    /// </summary>
    private (int slot, string text) ResolvePop()
    {
        long nowMs = capi.World.ElapsedMilliseconds;

        // The crew pop takes priority while it lasts. Once it expires the count is zeroed, and the
        // stroke pop, if still live, shows in the same call.
        if (_pendingTogetherCount >= 2)
        {
            if (nowMs < _pendingTogetherExpireMs)
            {
                return (PopSlotCrew, Lang.Get("rentevo:oar-hud-pop-together", _pendingTogetherCount));
            }
            _pendingTogetherCount = 0;
        }

        if (_pendingPopQuality == OarStrokeQuality.None)
        {
            return (PopSlotNone, "");
        }
        // Expiry is checked on the client's own clock. UpdatePopText runs only when a packet
        // arrives, so the text clears on the first packet after expiry rather than exactly at 1000
        // ms.
        if (nowMs >= _pendingPopExpireMs)
        {
            _pendingPopQuality = OarStrokeQuality.None;
            return (PopSlotNone, "");
        }

        switch (_pendingPopQuality)
        {
            case OarStrokeQuality.Clean:   return (PopSlotGood,    Lang.Get("rentevo:oar-hud-pop-clean"));
            case OarStrokeQuality.Good:    return (PopSlotGood,    Lang.Get("rentevo:oar-hud-pop-good"));
            case OarStrokeQuality.Short:   return (PopSlotCaution, Lang.Get("rentevo:oar-hud-pop-short"));
            case OarStrokeQuality.Crab:    return (PopSlotBad,     Lang.Get("rentevo:oar-hud-pop-crab"));
            case OarStrokeQuality.Dragged: return (PopSlotBad,     Lang.Get("rentevo:oar-hud-pop-dragged"));
            case OarStrokeQuality.Missed:  return (PopSlotBad,     Lang.Get("rentevo:oar-hud-pop-missed"));
            case OarStrokeQuality.Full:    return (PopSlotGood,    Lang.Get("rentevo:oar-hud-pop-full"));
            case OarStrokeQuality.Half:    return (PopSlotCaution, Lang.Get("rentevo:oar-hud-pop-half"));
            case OarStrokeQuality.Miss:    return (PopSlotBad,     Lang.Get("rentevo:oar-hud-pop-miss"));
            // Unknown quality values show nothing, so every slot is cleared.
            default:                       return (PopSlotNone, "");
        }
    }

    private void UpdatePopText()
    {
        if (SingleComposer == null) return;

        (int slot, string text) = ResolvePop();

        // The resolved slot shows its text; every other slot clears, so two pops never
        // show at once.
        for (int i = 0; i < PopSlots.Length; i++)
        {
            string next = i == slot ? text : "";
            // Text is set only on change. Calling SetNewText every packet would re-render text
            // that has not changed.
            if (_popSlotText[i] == next) continue;
            GuiElementDynamicText? element = GuiElementDynamicTextHelper.GetDynamicText(
                SingleComposer, PopSlots[i]);
            // A slot missing from the composer is skipped and its cache is left as is, so it is
            // looked up again next time.
            if (element == null) continue;
            element.SetNewText(next);
            _popSlotText[i] = next;
        }
    }

    /// <summary>
    /// Render layer. Advances the bar's playhead by extrapolating from the anchored packet,
    /// overlays the hold-fill tint on the green segment, and paints the playhead line.
    /// </summary>
    public override void OnRenderGUI(float deltaTime)
    {
        base.OnRenderGUI(deltaTime);
        if (!IsOpened() || SingleComposer == null) return;

        OarRowingHudPacket? packet = _lastPacket;
        if (packet == null) return;

        // Only the active phase has a bar to draw on.
        if (packet.Phase != (byte)OarRowingHudPhase.Active) return;

        // BarSecondsNow also advances hold coverage, so coverage grows only while the active bar
        // is rendering.
        double barSeconds = BarSecondsNow();
        if (barSeconds < 0) return;        // no anchored packet yet this session

        double total = Math.Max(packet.BarTotalSeconds, 0.001);
        // The phase is clamped to [0, 1], so the playhead never leaves the bar even if the bar
        // total is shorter than the 2.5 s wrap.
        double phase = Math.Clamp(barSeconds / total, 0.0, 1.0);

        GuiElementStatbar? red = SingleComposer?.GetStatbar(SegRed);
        GuiElementStatbar? green = SingleComposer?.GetStatbar(SegGreen);
        GuiElementStatbar? lateY = SingleComposer?.GetStatbar(SegLateYellow);
        if (red == null || green == null || lateY == null) return;

        double barLeft = red.Bounds.renderX;
        double barRight = lateY.Bounds.renderX + lateY.Bounds.OuterWidth;
        double barTop = red.Bounds.renderY;
        double barHeight = red.Bounds.OuterHeight;
        double barSpan = barRight - barLeft;
        // A collapsed bar (all segments at zero width) draws nothing.
        if (barSpan <= 0.0) return;

        int tex = WhitePixelTextureId();

        // Drawn above the segment statbars that SingleComposer paints.
        capi.Render.GlPushMatrix();
        // The translate is undone by the matching pop, so later HUD rendering is unaffected.
        capi.Render.GlTranslate(0f, 0f, -150f);

        DrawHoldFill(tex, green, packet);
        DrawPlayhead(tex, phase, barLeft, barSpan, barTop, barHeight, RuntimeEnv.GUIScale,
            packet.IsFunctional);

        capi.Render.GlPopMatrix();
    }

    /// <summary>
    /// Anchor the local bar clock against the most recent server push. The first packet sets
    /// the anchor; later packets re-anchor only when the local projection has drifted by more
    /// than <see cref="ResyncToleranceSeconds"/>.
    /// </summary>
    private void AnchorBarFromPacket(OarRowingHudPacket packet, long nowMs)
    {
        // A negative elapsed value from the packet is clamped to 0, so the anchor never lies
        // before the bar start.
        double received = Math.Max(0.0, packet.ElapsedSinceStrokeSeconds);
        // A negative _barSeconds means "not anchored". The None phase sets it back to -1, so the
        // next active packet anchors fresh and resets coverage.
        if (_barSeconds < 0.0)
        {
            _barSeconds = received;
            _barAtMs = nowMs;
            _lastFrameSeconds = received;
            _localCoverageSeconds = 0.0;
            return;
        }

        // Keep the local extrapolation unless it has drifted from the server's position.
        double extrapolated = _barSeconds + (nowMs - _barAtMs) / 1000.0;
        // Same 2.5 s wrap as BarSecondsNow, so the drift test compares positions inside one cycle.
        // For example, an anchor at 2.4 s projected 0.3 s later gives 2.7, which wraps to 0.2, and
        // a packet reporting 0.25 is then within tolerance.
        if (extrapolated >= 2.5) extrapolated %= 2.5;
        // Drift of 0.15 s or less keeps the local clock. Re-anchoring on every packet would make
        // the playhead jump back and forth by network jitter.
        if (Math.Abs(extrapolated - received) <= ResyncToleranceSeconds) return;

        // A backward move marks a new stroke cycle starting; forward moves keep the local
        // hold-coverage accumulation.
        bool newCycle = received < extrapolated;
        _barSeconds = received;
        _barAtMs = nowMs;
        _lastFrameSeconds = received;
        if (newCycle) _localCoverageSeconds = 0.0;
    }

    /// <summary>
    /// Project the anchored bar clock forward against the client's own monotonic world-time
    /// stopwatch, wrapping at the end of the bar, and accumulate hold coverage while Forward
    /// is held inside the hold window.
    /// </summary>
    private double BarSecondsNow()
    {
        if (_barSeconds < 0.0 || capi.World == null) return -1.0;
        long nowMs = capi.World.ElapsedMilliseconds;
        double sinceAnchor = _barSeconds + (nowMs - _barAtMs) / 1000.0;

        // At 2.5 s the local clock wraps and re-anchors to the remainder, and coverage resets for
        // the new cycle. For example, 2.6 s wraps to 0.1 s. That frame returns before
        // accumulating, so no hold is counted across the wrap.
        if (sinceAnchor >= 2.5)
        {
            // The bar wraps; re-anchor within the new cycle (the next packet reconciles
            // with the server).
            sinceAnchor %= 2.5;
            _barSeconds = sinceAnchor;
            _barAtMs = nowMs;
            _lastFrameSeconds = sinceAnchor;
            _localCoverageSeconds = 0.0;
            return sinceAnchor;
        }

        // Accumulate hold coverage locally only while Forward is held, limited to the
        // hold window of the bar.
        IMountableSeat? seat = capi.World.Player?.Entity?.MountedOn;
        if (seat?.Controls?.Forward == true)
        {
            // Coverage counts only the overlap of [last frame, this frame] with the fixed 1.7–2.3
            // s hold window. For example, frames at 1.6 and 1.9 add 0.2 s. Frames entirely outside
            // the window add nothing.
            double fromFrame = Math.Max(_lastFrameSeconds, 1.7);
            double toFrame = Math.Min(sinceAnchor, 2.3);
            if (toFrame > fromFrame) _localCoverageSeconds += toFrame - fromFrame;
        }
        // This updates on every frame, held or not, so releasing and re-pressing Forward never
        // counts the gap in between.
        _lastFrameSeconds = sinceAnchor;
        return sinceAnchor;
    }

    private void DrawHoldFill(int tex, GuiElementStatbar green, OarRowingHudPacket packet)
    {
        // Fill is coverage divided by the packet's green span, floored at 0.0001 to avoid dividing
        // by zero. For example, 0.3 s held over a 0.6 s green span fills half the green segment.
        // The result is clamped to 1, so a wider hold window cannot overflow the band.
        double greenSpan = Math.Max(0.0001, packet.GreenEndSeconds - packet.GreenStartSeconds);
        double fillFrac = Math.Clamp(_localCoverageSeconds / greenSpan, 0.0, 1.0);
        // Nothing is drawn until some coverage exists.
        if (fillFrac <= 0.0) return;
        double filledW = green.Bounds.OuterWidth * fillFrac;
        double originX = green.Bounds.renderX;

        Vec4f fillColour = packet.IsFunctional
            ? new Vec4f(0.85f, 1.00f, 0.85f, 0.55f)   // light white-green tint over the green band
            : new Vec4f(0.80f, 0.85f, 0.80f, 0.30f);   // muted fill for the requires-functional path
        capi.Render.RenderTexture(tex,
            originX, green.Bounds.renderY, filledW, green.Bounds.OuterHeight,
            OverlayZ, fillColour);
    }

    private void DrawPlayhead(int tex, double phase, double barLeft, double barSpan,
        double barTop, double barHeight, double scale, bool functional)
    {
        double pixelWidth = PlayheadWidth * scale;
        double pixelOverhang = PlayheadOverhang * scale;
        // The playhead is centred on the phase point. Its width and overhang are scaled by the GUI
        // scale to match the scaled bounds. For example, at scale 2 it is 4 px wide and extends 6
        // px above and below the bar.
        double x = barLeft + phase * barSpan - pixelWidth / 2.0;

        Vec4f playheadColour = functional
            ? new Vec4f(1.0f, 1.0f, 1.0f, 0.95f)
            : new Vec4f(0.85f, 0.85f, 0.85f, 0.55f);

        capi.Render.RenderTexture(tex,
            x, barTop - pixelOverhang, pixelWidth, barHeight + 2.0 * pixelOverhang,
            OverlayZ, playheadColour);
    }

    private int WhitePixelTextureId()
    {
        // The texture is reused while its id is valid. A texture id of 0 or less, for example
        // after a graphics reload, rebuilds it into the same LoadedTexture.
        if (_whitePixel != null && _whitePixel.TextureId > 0) return _whitePixel.TextureId;

        _whitePixel ??= new LoadedTexture(capi);
        using var surface = new Cairo.ImageSurface(Cairo.Format.Argb32, 2, 2);
        using var context = new Cairo.Context(surface);
        context.SetSourceRGBA(1, 1, 1, 1);
        context.Paint();
        capi.Gui.LoadOrUpdateCairoTexture(surface, false, ref _whitePixel);
        return _whitePixel.TextureId;
    }

    public override void Dispose()
    {
        // This unsubscribes so that a disposed HUD no longer receives packets or reopens itself.
        if (_network != null)
        {
            _network.OarRowingHudReceived -= OnPacketReceived;
        }

        _whitePixel?.Dispose();
        _whitePixel = null;

        base.Dispose();
    }
}
