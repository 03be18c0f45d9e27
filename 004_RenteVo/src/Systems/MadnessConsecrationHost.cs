/*
 * Runs one attempt on its own RitualState and moves it only through RitualStateMachine events.
 * Begin registers a tick listener only after the site passes. Every 500 ms that listener advances
 * the timers and broadcasts the state to clients. When Tick reports a new phase, OnTickTransition
 * handles the climax: it checks the site again and applies the outcomes. It then records a failure
 * time or a ley-line completion and fires OutcomesApplied. Whenever the state is Idle after a
 * transition, the host disposes itself.
 */
using System;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Systems
{
    /// <summary>
    /// One run of the madness consecration at an epicentre. Begin() checks the site as /ra madness
    /// check does (sealed stone chamber, lantern line, evening, ley-line cooldown and intensity) and starts
    /// charging; when the charge time has passed the climax checks chamber and lantern line again,
    /// and the ritual's outcomes for the verdict are applied. A failure enters the failure cooldown; a success puts the ley line on its cooldown.
    /// </summary>
    public sealed class MadnessConsecrationHost : ILocatableRitualHost, IRitualTickHost, IDisposable
    {
        private readonly ICoreServerAPI _sapi;
        private readonly string _playerUid;
        private readonly RitualDefinition _def;
        private long _listenerId;

        public RitualState State { get; } = new RitualState();
        public BlockPos Epicentre { get; }
        public double ChargeBudgetSeconds => RenteVoModSystem.Config.AltarChargeSeconds;
        public double CooldownBudgetSeconds => RenteVoModSystem.Config.FailureCooldownSeconds;

        public MadnessConsecrationHost(ICoreServerAPI sapi, BlockPos epicentre, string playerUid, RitualDefinition def)
        {
            _sapi = sapi;
            // The copy keeps later changes to the caller's BlockPos from moving the epicentre.
            Epicentre = epicentre.Copy();
            _playerUid = playerUid;
            _def = def;
        }

        /// <summary>Validates the site and starts charging; false (back to Idle) when a gate refuses.</summary>
        public bool Begin()
        {
            // If the machine refuses Initiate, Begin returns false before it logs, listens or
            // messages anything.
            if (!RitualStateMachine.TryHandleEvent(State, RitualEvent.Initiate)) return false;
            RitualStateMachine.TrySetActiveRitual(State, _def.Id);
            string refusal = CheckSite(requireEvening: true);
            if (refusal != null)
            {
                ModLog.RitualEvent(_sapi.Logger, "madness-refused", $"'{_def.Id}' at {Epicentre}: {refusal}");
                // No listener is registered on refusal, so _listenerId stays 0 and Dispose has
                // nothing to unregister.
                RitualStateMachine.TryHandleEvent(State, RitualEvent.ValidationFailed);
                return false;
            }
            RitualStateMachine.TryHandleEvent(State, RitualEvent.ValidationPassed);
            // Each tick passes dt against budgets read fresh from config, so a config change
            // affects a rite that is already running; true means the phase changed.
            _listenerId = _sapi.Event.RegisterGameTickListener(dt =>
            {
                if (RitualStateMachine.Tick(State, dt, ChargeBudgetSeconds, CooldownBudgetSeconds)) OnTickTransition(State.Phase);
                BroadcastState();
            }, 500);
            // This immediate broadcast shows the charge to clients before the first tick.
            BroadcastState();
            Tell(Lang.Get("rentevo:madness-charging"));
            return true;
        }

        /// <summary>The first gate that fails, or null when the site is ready.</summary>
        private string CheckSite(bool requireEvening)
        {
            var cfg = RenteVoModSystem.Config;
            // The chamber gate runs first; its failure reason is returned with a "chamber: "
            // prefix.
            var chamber = WorldRegionProbe.ProbeChamber(_sapi.World, Epicentre, 1000, 10, 3, 1);
            if (chamber.FailureReason != ChamberFailureReason.None) return "chamber: " + chamber.FailureReason;
            if (WorldRegionProbe.FindLanternLine(_sapi.World, chamber.InteriorCells, "copper") == null) return "no lantern line";
            var cal = _sapi.World.Calendar;
            // Evening is 17/24 inclusive to 22/24 exclusive of the day: with 24 hours per day,
            // hour 17.0 passes and 22.0 fails; other day lengths scale the window.
            float dayFraction = cal.HourOfDay / cal.HoursPerDay;
            if (requireEvening && (dayFraction < 17f / 24f || dayFraction >= 22f / 24f)) return $"not evening (hour {cal.HourOfDay:F1})";
            // The cooldown is checked only at Begin, and is skipped when the configured cooldown
            // days are zero or fewer.
            if (requireEvening && cfg.LeyLineCooldownDays > 0 && RenteVoModSystem.LeyLineCooldowns.IsOnCooldown(_sapi.World.Seed, Epicentre.X, Epicentre.Z,
                cal.TotalDays, cfg.LeyLineCooldownDays, cfg.LeyLineTileSize, cfg.LeyLineJitter)) return "ley line on cooldown";
            double intensity = LeyLineSystem.GetIntensityAt(_sapi.World.Seed, Epicentre.X, Epicentre.Z,
                cfg.LeyLineTileSize, cfg.LeyLineCoreRadius, cfg.LeyLineFalloffRadius, cfg.LeyLineJitter);
            // A per-ritual minimum, when set, overrides the configured one.
            float min = _def.Site.MinLeyLineIntensity ?? cfg.LeyLineMinIntensity;
            if (intensity < min) return $"ley line too weak ({intensity:F2} < {min:F2})";
            return null;
        }

        public void OnTickTransition(RitualPhase newPhase)
        {
            if (newPhase == RitualPhase.Climax)
            {
                // Only the chamber, lantern-line and intensity gates repeat here, so the evening
                // ending during the charge cannot fail the rite.
                string refusal = CheckSite(requireEvening: false);
                bool success = refusal == null;
                RitualStateMachine.TryHandleEvent(State, success ? RitualEvent.ClimaxSucceeded : RitualEvent.ClimaxFailed);
                var outcomes = RitualOutcomeDispatcher.Dispatch(_def, success ? RitualCompletion.Success : RitualCompletion.Failure);
                RitualOutcomeApplier.ApplyAll(_sapi.World, _def, outcomes, Epicentre, _sapi.World.PlayerByUid(_playerUid),
                    RenteVoModSystem.Config.RitualEffectRadius, (category, message) => ModLog.RitualEvent(_sapi.Logger, category, message));
                // The failure time is in seconds from the world's elapsed milliseconds; a success
                // records the calendar day that the Begin cooldown gate reads.
                if (!success) RitualStateMachine.RecordFailureAt(State, _sapi.World.ElapsedMilliseconds / 1000.0);
                else RenteVoModSystem.LeyLineCooldowns.RecordCompletion(_sapi.World.Seed, Epicentre.X, Epicentre.Z, _sapi.World.Calendar.TotalDays,
                    RenteVoModSystem.Config.LeyLineTileSize, RenteVoModSystem.Config.LeyLineJitter);
                RitualStateMachine.TryHandleEvent(State, RitualEvent.OutcomesApplied);
                // refusal is null on success and is passed only into the failure message.
                Tell(success ? Lang.Get("rentevo:madness-success") : Lang.Get("rentevo:madness-failure", refusal));
            }
            // This runs after every transition, not just the climax, so reaching Idle by any route
            // releases the host.
            if (State.Phase == RitualPhase.Idle) Dispose();
        }

        /// <summary>Every client's ritual HUD follows the running rite.</summary>
        private void BroadcastState() => RenteVoModSystem.RitualNet?.BroadcastState(new RitualStatePacket
        {
            HostId = $"{Epicentre.X},{Epicentre.Y},{Epicentre.Z}",
            Phase = (int)State.Phase,
            ActiveRitualId = State.ActiveRitualId ?? "",
            ChargeElapsedSeconds = State.ChargeElapsedSeconds,
            CooldownElapsedSeconds = State.CooldownElapsedSeconds,
            ChargeBudgetSeconds = ChargeBudgetSeconds,
        });

        /// <summary>
        /// If the player is offline or not a server player, the message is dropped silently.
        /// </summary>
        private void Tell(string message)
            => (_sapi.World.PlayerByUid(_playerUid) as IServerPlayer)?.SendMessage(GlobalConstants.GeneralChatGroup, message, EnumChatType.Notification);

        public void Dispose()
        {
            if (_listenerId != 0) _sapi.Event.UnregisterGameTickListener(_listenerId);
            _listenerId = 0;
            // Zeroing the id makes a second Dispose skip the unregister; removal from the host
            // list also happens each time.
            RenteVoModSystem.ActionHosts?.Remove(this);
        }
    }
}
