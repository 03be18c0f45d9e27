using Cairo;
using RenteVo.Systems;
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

#nullable disable

namespace RenteVo.Gui
{
    /// <summary>
    /// Client-side timer bar for the totem Sanctification jump window: a countdown bar of the
    /// window remaining plus a 0-3 pips row showing completed jumps. Opens on receipt of a
    /// packet in the AwaitingJumps / AwaitingDive phase, closes on the terminal Idle packet.
    /// Fades out the current music track when the ritual starts.
    /// Subscribes the ritual network handler's SanctificationHudReceived event.
    /// </summary>
    public class HudSanctificationRitual : HudElement
    {
        private readonly RitualNetwork _network;

        private const string TimerBarKey = "sanctTimer";
        private const string LabelKey = "sanctLabel";
        private const string Jump1Key = "sanctJump1";
        private const string Jump2Key = "sanctJump2";
        private const string Jump3Key = "sanctJump3";

        private SanctificationHudPacket _lastPacket;

        private const float MusicFadeOutSeconds = 2f;

        public HudSanctificationRitual(ICoreClientAPI capi, RitualNetwork network) : base(capi)
        {
            _network = network ?? throw new ArgumentNullException(nameof(network));
            _network.SanctificationHudReceived += OnPacketReceived;
        }

        // HUD not bound to a toggle hotkey — it shows automatically while a ritual is running.
        public override string ToggleKeyCombinationCode => null;

        public override double DrawOrder => 0.1;

        private void OnPacketReceived(SanctificationHudPacket packet)
        {
            if (packet == null) return;

            // Detect the ritual-start edge: previous phase was Idle (0 or null), new phase is non-Idle.
            int previousPhase = _lastPacket == null ? 0 : _lastPacket.Phase;
            // Stored before the Idle check so an Idle packet resets the edge and the next ritual
            // fades the music again.
            _lastPacket = packet;

            var phase = (SanctificationHudPhase)packet.Phase;
            if (previousPhase == 0 && phase != SanctificationHudPhase.Hidden)
            {
                FadeMusicForRitualStart();
            }

            if (phase == SanctificationHudPhase.Hidden)
            {
                if (IsOpened()) TryClose();
                return;
            }

            TryRecompose(packet, phase);

            if (!IsOpened()) TryOpen();
        }

        private void FadeMusicForRitualStart()
        {
            try
            {
                // The music engine is only reached through the concrete ClientMain; any other
                // world type leaves engine null.
                var engine = (capi.World as ClientMain)?.MusicEngine;
                if (engine == null)
                {
                    // Music engine isn't available on this client; the ritual still starts normally.
                    return;
                }

                engine.CurrentTrack?.FadeOut(MusicFadeOutSeconds, null);
            }
            catch (Exception e)
            {
                // Any unexpected failure during the fade must not break the ritual.
                ((IWorldAccessor)capi.World).Logger.Warning($"[RenteVo] Sanctification music fade threw: {e.Message}");
            }
        }

        private void TryRecompose(SanctificationHudPacket packet, SanctificationHudPhase phase)
        {
            // Shows the time left, not the time used, e.g. 3 s elapsed of 10 gives 0.7. A zero
            // budget shows an empty bar.
            double fraction = packet.WindowBudgetSeconds > 0
                ? 1.0 - packet.WindowElapsedSeconds / packet.WindowBudgetSeconds
                : 0.0;
            if (fraction < 0) fraction = 0;
            if (fraction > 1) fraction = 1;

            // Clamped at 0 so an overrun window never shows a negative count.
            double remaining = Math.Max(0, packet.WindowBudgetSeconds - packet.WindowElapsedSeconds);
            string label = phase == SanctificationHudPhase.AwaitingJumps
                ? $"Sanctification — Jump   {remaining:F0}s"
                : $"Sanctification — Dive!   {remaining:F0}s";

            double[] barColor = phase == SanctificationHudPhase.AwaitingJumps
                ? new double[] { 0.85, 0.55, 0.1, 1.0 }   // orange
                : new double[] { 0.85, 0.2, 0.2, 1.0 };   // red

            // All filled pips turn blue once the required jump count is reached, even if it is
            // fewer than three.
            double[] colorFilled = packet.JumpsCompleted >= packet.RequiredJumps
                ? new double[] { 0.25, 0.55, 0.9, 1.0 }   // blue when ready
                : new double[] { 0.85, 0.2, 0.2, 1.0 };   // red normally
            double[] colorEmpty = new double[] { 0.3, 0.3, 0.3, 0.6 };

            CairoFont shadowFont = CairoFont.WhiteSmallText()
                .WithColor(new double[] { 0.95, 0.95, 0.95, 1.0 })
                .WithStroke(ColorUtil.BlackArgbDouble, 0.5);

            // Timer bar (top)
            ElementBounds labelBounds = ElementBounds.Fixed(0, 0, 300, 18);
            ElementBounds barBounds = ElementBounds.Fixed(0, 20, 300, 8);

            // Three jump pips below, each 95 px wide with a 7 px gap.
            ElementBounds jump1Bounds = ElementBounds.Fixed(0, 32, 95, 8);
            ElementBounds jump2Bounds = ElementBounds.Fixed(102, 32, 95, 8);
            ElementBounds jump3Bounds = ElementBounds.Fixed(204, 32, 95, 8);

            // Height adds 14 px to the altar layout to cover the pip row that starts at y 32.
            ElementBounds gameBounds = ElementBounds.Fixed(-8, -6, 300 + 16, 18 + 20 + 14);

            ElementBounds dialogBounds = ElementStdBounds.AutosizedMainDialog
                .WithAlignment(EnumDialogArea.CenterTop)
                .WithFixedAlignmentOffset(0, 150);

            SingleComposer = capi.Gui.CreateCompo("rentevo-sanctification-hud", dialogBounds)
                .AddGameOverlay(gameBounds)
                .AddDynamicText(label, shadowFont, labelBounds, LabelKey)
                .AddStatbar(barBounds, barColor, TimerBarKey)
                .AddStatbar(jump1Bounds, packet.JumpsCompleted >= 1 ? colorFilled : colorEmpty, Jump1Key)
                .AddStatbar(jump2Bounds, packet.JumpsCompleted >= 2 ? colorFilled : colorEmpty, Jump2Key)
                .AddStatbar(jump3Bounds, packet.JumpsCompleted >= 3 ? colorFilled : colorEmpty, Jump3Key)
                .Compose();

            // Timer bar
            GuiElementStatbar timer = SingleComposer.GetStatbar(TimerBarKey);
            if (timer != null)
            {
                timer.SetValues((float)fraction, 0f, 1f);
                timer.SetLineInterval(1000f);
            }

            // Pip 1
            SetSegmentValue(Jump1Key, packet.JumpsCompleted >= 1);
            // Pip 2
            SetSegmentValue(Jump2Key, packet.JumpsCompleted >= 2);
            // Pip 3
            SetSegmentValue(Jump3Key, packet.JumpsCompleted >= 3);
        }

        /// <summary>
        /// Does nothing if the composer or the keyed bar is absent.
        /// </summary>
        private void SetSegmentValue(string key, bool filled)
        {
            GuiElementStatbar bar = SingleComposer?.GetStatbar(key);
            if (bar == null) return;
            bar.SetValues(filled ? 1f : 0f, 0f, 1f);
            bar.SetLineInterval(1000f);
        }

        public override void Dispose()
        {
            if (_network != null)
                _network.SanctificationHudReceived -= OnPacketReceived;
            base.Dispose();
        }
    }
}
