/*
 * Shows a ritual progress HUD on the client: each state packet from the ritual network either
 * closes the HUD (Idle) or rebuilds a small top-centre dialog with a label and a coloured progress
 * bar. OnStateUpdated drops packets for any host other than the network's last updated host and
 * stores the packet before recomposing, because the bar colour reads it back.
 * ComputeProgressFraction and FormatLabel turn elapsed and budget seconds into a 0–1 fill and a
 * text line. The charge length can come from the packet or from the mod config.
 */
using RenteVo.Systems;
using System;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

#nullable disable

namespace RenteVo.Gui
{
    /// <summary>
    /// Client-side HUD element that renders a progress bar + countdown / climax label
    /// for the ritual host the network handler last updated.
    ///
    /// Lifecycle: open on receipt of a non-Idle RitualStatePacket; close on transition to Idle.
    /// Subscribes to the ritual network handler's StateUpdated event.
    /// </summary>
    public class HudRitualAltar : HudElement
    {
        /// <summary>
        /// Held so the StateUpdated subscription made in the constructor can be removed again in
        /// Dispose.
        /// </summary>
        private readonly RitualNetwork _network;

        private const string StatbarKey = "ritualStatbar";
        private const string LabelKey = "ritualLabel";

        /// <summary>
        /// Latest non-Idle packet; GetPhaseColor reads it to choose the consecration colour.
        /// </summary>
        private RitualStatePacket _lastPacket;

        public HudRitualAltar(ICoreClientAPI capi, RitualNetwork network) : base(capi)
        {
            _network = network ?? throw new ArgumentNullException(nameof(network));
            // Subscribing here means updates arrive even while the HUD is closed, which is how it
            // reopens on its own.
            _network.StateUpdated += OnStateUpdated;
        }

        // HUD not bound to a toggle hotkey — it shows automatically while a ritual is running.
        public override string ToggleKeyCombinationCode => null;

        public override double DrawOrder => 0.1;

        private void OnStateUpdated(RitualStatePacket packet)
        {
            if (packet == null) return;
            // Only packets whose HostId equals the network's LastUpdatedHostId are shown; the rest
            // are ignored.
            if (packet.HostId != _network.LastUpdatedHostId) return;

            RitualPhase phase = (RitualPhase)packet.Phase;
            if (phase == RitualPhase.Idle)
            {
                // An Idle packet only closes the HUD; _lastPacket and the composer stay as they
                // were.
                if (IsOpened()) TryClose();
                return;
            }

            // Must be assigned before TryRecompose, since GetPhaseColor checks _lastPacket for a
            // totem host; swapped, the colour would follow the previous packet.
            _lastPacket = packet;
            TryRecompose(packet, phase);

            if (!IsOpened()) TryOpen();
        }

        private void TryRecompose(RitualStatePacket packet, RitualPhase phase)
        {
            double fraction = ComputeProgressFraction(packet, phase);
            // The clamp also covers overruns, e.g. 40 s elapsed in Climax gives 40/35 ≈ 1.14,
            // shown as a full bar.
            if (fraction < 0) fraction = 0;
            if (fraction > 1) fraction = 1;

            string label = FormatLabel(packet, phase, fraction);
            double[] barColor = GetPhaseColor(phase);

            CairoFont shadowFont = CairoFont.WhiteSmallText()
                .WithColor(new double[] { 0.95, 0.95, 0.95, 1.0 })
                .WithStroke(ColorUtil.BlackArgbDouble, 0.5);

            ElementBounds labelBounds = ElementBounds.Fixed(0, 0, 300, 18);
            ElementBounds barBounds = ElementBounds.Fixed(0, 20, 300, 8);
            // Backdrop reaches 8 px past each side of the 300 px content and 6 px above it, 38 px
            // tall.
            ElementBounds gameBounds = ElementBounds.Fixed(-8, -6, 300 + 16, 18 + 20);

            ElementBounds dialogBounds = ElementStdBounds.AutosizedMainDialog
                .WithAlignment(EnumDialogArea.CenterTop)
                .WithFixedAlignmentOffset(0, 150);

            // The whole dialog is rebuilt and replaces SingleComposer on every packet, instead of
            // updating the existing elements.
            SingleComposer = capi.Gui.CreateCompo("rentevo-altar-hud", dialogBounds)
                .AddGameOverlay(gameBounds)
                .AddDynamicText(label, shadowFont, labelBounds, LabelKey)
                .AddStatbar(barBounds, barColor, StatbarKey)
                .Compose();

            GuiElementStatbar bar = SingleComposer.GetStatbar(StatbarKey);
            if (bar != null)
            {
                bar.SetValues((float)fraction, 0f, 1f);
                // Sets the bar's line interval.
                bar.SetLineInterval(1000f);
            }
        }

        private static string FormatLabel(RitualStatePacket packet, RitualPhase phase, double fraction)
        {
            // Rounds to the nearest whole percent, e.g. 0.456 → 45.6 + 0.5 = 46.1 → 46.
            int pct = (int)(fraction * 100.0 + 0.5);
            if (phase == RitualPhase.Climax)
            {
                // Counts down the same fixed 35 s used in ComputeProgressFraction, e.g. 14 s
                // elapsed → "Blackout   21s", never below 0.
                double blackoutRemaining = Math.Max(0, 35.0 - packet.ChargeElapsedSeconds);
                return $"Blackout   {blackoutRemaining:F0}s";
            }

            // Totem consecration: distinguish "Consecration" from generic Attunement
            // and show the remaining budget.
            if (phase == RitualPhase.Charging && IsTotemConsecrationHost(packet) && packet.ChargeBudgetSeconds > 0)
            {
                double consRemaining = Math.Max(0, packet.ChargeBudgetSeconds - packet.ChargeElapsedSeconds);
                return $"Consecration   {consRemaining:F0}s";
            }

            // The label uses the enum member name, e.g. "Phase: Charging   46%".
            string phaseName = phase.ToString();
            return $"Phase: {phaseName}   {pct}%";
        }

        private static bool IsTotemConsecrationHost(RitualStatePacket packet)
        {
            // Ordinal prefix test on the host id; a null id is never a totem host.
            return packet.HostId != null && packet.HostId.StartsWith("effect:totem:", StringComparison.Ordinal);
        }

        private static double ComputeProgressFraction(RitualStatePacket packet, RitualPhase phase)
        {
            var cfg = RenteVoModSystem.Config;
            switch (phase)
            {
                case RitualPhase.Charging:
                {
                    // A positive budget in the packet wins; otherwise the configured
                    // AltarChargeSeconds is used.
                    double budget = packet.ChargeBudgetSeconds > 0
                        ? packet.ChargeBudgetSeconds
                        : cfg.AltarChargeSeconds;
                    // If neither source gives a positive budget the bar shows full, which avoids
                    // dividing by zero.
                    if (budget <= 0) return 1.0;
                    return packet.ChargeElapsedSeconds / budget;
                }
                case RitualPhase.Climax:
                {
                    // Climax reuses ChargeElapsedSeconds against a fixed 35 s, e.g. 7 s → 0.2.
                    const double climaxBudget = 35.0;
                    return packet.ChargeElapsedSeconds / climaxBudget;
                }
                case RitualPhase.Cooldown:
                {
                    // Cooldown is measured with CooldownElapsedSeconds against the configured
                    // FailureCooldownSeconds, not with a packet value.
                    double cooldown = cfg.FailureCooldownSeconds;
                    if (cooldown <= 0) return 1.0;
                    return packet.CooldownElapsedSeconds / cooldown;
                }
                case RitualPhase.Validating:
                case RitualPhase.Success:
                case RitualPhase.Failure:
                    return 1.0; // terminal-ish phases shown full
                default:
                    return 0.0;
            }
        }

        /// <summary>
        /// Instance method rather than static because the consecration check reads _lastPacket.
        /// </summary>
        private double[] GetPhaseColor(RitualPhase phase)
        {
            // Totem consecration: distinguish from Attunement with a different color (orange)
            if (phase == RitualPhase.Charging && _lastPacket != null && IsTotemConsecrationHost(_lastPacket))
            {
                return new double[] { 0.85, 0.55, 0.1, 1.0 }; // orange for consecration
            }

            switch (phase)
            {
                case RitualPhase.Charging:  return new double[] { 1.0, 0.85, 0.2, 1.0 };  // gold
                case RitualPhase.Climax:    return new double[] { 0.7, 0.15, 0.8, 1.0 };  // violet
                case RitualPhase.Success:   return new double[] { 0.3, 0.95, 0.3, 1.0 };  // green
                case RitualPhase.Failure:   return new double[] { 0.95, 0.25, 0.25, 1.0 }; // red
                case RitualPhase.Cooldown:  return new double[] { 0.4, 0.65, 1.0, 1.0 };  // blue
                case RitualPhase.Validating: return new double[] { 0.85, 0.85, 0.85, 1.0 }; // grey
                default:                     return new double[] { 0.7, 0.7, 0.7, 1.0 };
            }
        }

        public override void Dispose()
        {
            // Detaches from the network event so the network no longer calls into this HUD after
            // disposal.
            _network.StateUpdated -= OnStateUpdated;
            base.Dispose();
        }
    }
}
