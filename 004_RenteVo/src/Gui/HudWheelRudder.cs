/*
 * Shows a helm readout just above the hotbar, driven by WheelRudderHudPacket messages from
 * RitualNetwork. Each visible packet rebuilds the whole composer: a label with the side name and
 * the signed wheel value, and two bars, of which only the one matching the value's sign is
 * coloured and filled. A packet with Visible false closes the HUD, and Dispose detaches the
 * handler.
 */
using RenteVo.Systems;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using System;

namespace RenteVo.Gui
{
    public class HudWheelRudder : HudElement
    {
        private readonly RitualNetwork _network;
        
        // Element keys for the label and bars
        private const string LabelKey = "wheelRudderLabel";
        private const string LeftBarKey = "wheelRudderLeftBar";
        private const string RightBarKey = "wheelRudderRightBar";

        // Last received packet
        private WheelRudderHudPacket _lastPacket;

        public HudWheelRudder(ICoreClientAPI capi, RitualNetwork network) : base(capi)
        {
            _network = network ?? throw new ArgumentNullException(nameof(network));
            // Stays subscribed until Dispose.
            _network.WheelRudderHudReceived += OnPacketReceived;
        }

        public override string ToggleKeyCombinationCode => null;
        public override double DrawOrder => 0.1;

        private void OnPacketReceived(WheelRudderHudPacket packet)
        {
            if (packet == null) return;

            _lastPacket = packet;

            // A hidden packet closes the HUD without recomposing it.
            if (!packet.Visible)
            {
                if (IsOpened()) TryClose();
                return;
            }

            // The HUD is composed before it opens, so it first appears with the packet's values.
            TryRecompose(packet);
            if (!IsOpened()) TryOpen();
        }

        private void TryRecompose(WheelRudderHudPacket packet)
        {
            // Clamped so the bar fills stay inside their 0..1 range; an input of 1.7 is shown as
            // 1.00.
            float wheelValue = Math.Clamp(packet.WheelValue, -1f, 1f);
            // A ±0.05 dead zone: 0.03 reads CENTERED, 0.4 reads PORT and −0.4 reads STARBOARD.
            string sideName = wheelValue > 0.05f ? "PORT" : (wheelValue < -0.05f ? "STARBOARD" : "CENTERED");
            // The three format sections give 0.4 → "+0.40", −0.4 → "-0.40" and zero → " 0.00", so
            // the label width stays steady.
            string labelText = $"Helm — {sideName}   {wheelValue:+0.00;-0.00; 0.00}";

            // Colors: golden for the active side, gray for the inactive side
            double[] activeColor = new double[] { 0.85, 0.55, 0.10, 1.00 }; // Golden Orange

            // Use clean white small text with a thin black stroke for high readability over game worlds
            CairoFont textFont = CairoFont.WhiteSmallText()
                .WithColor(new double[] { 0.95, 0.95, 0.95, 1.0 })
                .WithStroke(ColorUtil.BlackArgbDouble, 0.5);

            // Bounds configuration: 300x18 text panel with two decorative 145x10 symmetric statbars
            ElementBounds textBounds = ElementBounds.Fixed(0, 0, 300, 18);
            ElementBounds leftBarBounds = ElementBounds.Fixed(0, 22, 145, 10);
            ElementBounds rightBarBounds = ElementBounds.Fixed(155, 22, 145, 10);
            ElementBounds bgBounds = ElementBounds.Fixed(-8, -6, 316, 42);

            // Align at bottom center of screen, offset 180 pixels up to sit just above the player's hotbar
            ElementBounds overlayBounds = ElementStdBounds.AutosizedMainDialog
                .WithAlignment(EnumDialogArea.CenterBottom)
                .WithFixedAlignmentOffset(0, 180);

            // Dim, translucent grey for the bar on the side not in use.
            double[] inactiveColorOut = new double[] { 0.30, 0.30, 0.30, 0.60 };

            // The same composer key is used on every call, and the new composer replaces
            // SingleComposer each time.
            SingleComposer = capi.Gui.CreateCompo("rentevo-wheel-rudder-hud", overlayBounds)
                .AddGameOverlay(bgBounds)
                .AddDynamicText(
                    labelText,
                    textFont,
                    textBounds,
                    LabelKey
                )
                .AddInvStatbar(
                    leftBarBounds,
                    wheelValue > 0 ? activeColor : inactiveColorOut,
                    LeftBarKey
                )
                .AddStatbar(
                    rightBarBounds,
                    wheelValue < 0 ? activeColor : inactiveColorOut,
                    RightBarKey
                )
                .Compose(true);

            // Set the bar fill levels
            GuiElementStatbar leftBar = SingleComposer.GetStatbar(LeftBarKey);
            if (leftBar != null)
            {
                // The left bar fills only for positive values: 0.6 fills it to 0.6 of its 0..1
                // range while the right bar stays at 0.
                leftBar.SetValues(
                    wheelValue > 0 ? Math.Abs(wheelValue) : 0f,
                    0f,
                    1f
                );
                leftBar.SetLineInterval(1000f); // Clean, non-tick visual style
            }

            GuiElementStatbar rightBar = SingleComposer.GetStatbar(RightBarKey);
            if (rightBar != null)
            {
                // Mirror of the left bar: −0.6 fills the right bar to 0.6.
                rightBar.SetValues(
                    wheelValue < 0 ? Math.Abs(wheelValue) : 0f,
                    0f,
                    1f
                );
                rightBar.SetLineInterval(1000f); // Clean, non-tick visual style
            }
        }

        /// <summary>
        /// Unhooks the packet handler so that later packets do not recompose a disposed HUD.
        /// </summary>
        public override void Dispose()
        {
            if (_network != null)
            {
                _network.WheelRudderHudReceived -= OnPacketReceived;
            }
            base.Dispose();
        }
    }
}
