using System;
using System.Collections.Generic;
using System.Text;
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Commands
{
    /// <summary>
    /// Admin subcommands for iterating on the visual effects - fog,
    /// storm load-bearing, aurora - that live on top of the leyline
    /// pair topology. Display-side diagnostic only; nothing here
    /// persists or affects gameplay calculations.
    ///
    ///   /ra leystrike          Force one storm-load-bearing flash
    ///                          at a random position on a currently-
    ///                          visible leyline pair.
    ///   /ra leypairs           List the leyline pairs visible at
    ///                          the caller's current position with
    ///                          lengths and distances. Confirms
    ///                          which systems would be eligible.
    ///   /ra leylightning on|off Toggle the storm load-bearing
    ///                          push at runtime.
    ///   /ra leyfog     on|off  Toggle the pair-aligned partial
    ///                          fog at runtime.
    ///   /ra leyaurora  on|off  Toggle the pair-aligned aurora
    ///                          at runtime.
    ///   /ra leybypass on|off   Toggle the celestial-schedule
    ///                          bypass (always-on for iteration).
    ///   /ra leyschedule        Print each visible pair's phase
    ///                          schedule state at the caller's
    ///                          current game time, for verifying
    ///                          the rolling pattern is working.
    ///
    /// All also dump their reply to the server log alongside the
    /// chat reply.
    /// </summary>
    public static class LeylineVfxTestCommands
    {
        /// <summary>
        /// /ra leypairs - admin diagnostic for the spatial-uniform
        /// pair-generation step. Lists every visible leyline pair
        /// at the caller's position so they can confirm the
        /// generator produces sensible pair geometry without
        /// needing to spawn anything in the world.
        ///
        /// For each pair shows A and B positions, length, and the
        /// world distance from caller to nearest pair vertex. Caps
        /// the displayed output at 15 pairs so a busy area doesn't
        /// spam chat.
        /// </summary>
        public static TextCommandResult HandleLeyPairs(TextCommandCallingArgs args)
        {
            // The first api is taken from the caller's entity only so the "no entity" error can
            // still be logged; it may be null here, and it is resolved again from the player's
            // world once an entity is known to exist.
            var api = args.Caller.Entity?.Api as ICoreServerAPI;
            var player = args.Caller.Player;
            if (player?.Entity == null)
            {
                const string err = "leypairs: caller has no entity.";
                CommandLogHelper.DumpToServerLog(api, "leypairs", err);
                return TestOutput.Error(err);
            }

            // Re-resolved from the player's own world, because args.Caller.Entity may be null even
            // when a player is attached; every later step reads the seed from this value.
            api = player.Entity.World.Api as ICoreServerAPI;
            var cfg = RenteVoModSystem.Config;
            double cx = player.Entity.Pos.X;
            double cz = player.Entity.Pos.Z;

            // Same arguments as leystrike and leyschedule, so all three commands see the same set
            // of pairs for a given position and config.
            var pairs = LeylinePairing.FindVisiblePairs(
                api.World.Seed,
                cx, cz,
                cfg.LeylineVfxPlayerRadius,
                cfg.LeylineVfxMaxPairDistance,
                cfg.LeyLineTileSize,
                cfg.LeyLineJitter);

            // An empty result is reported as success rather than an error, because an empty area
            // is a valid diagnostic answer; the radius values are echoed so the admin can tell
            // whether the config is too tight.
            if (pairs.Count == 0)
            {
                string msg = "leypairs: no visible pairs at current position. " +
                             $"(PlayerRadius={cfg.LeylineVfxPlayerRadius:F0}, " +
                             $"MaxPairDistance={cfg.LeylineVfxMaxPairDistance:F0})";
                CommandLogHelper.DumpToServerLog(api, "leypairs", msg);
                return TestOutput.Success(msg);
            }

            // The cap applies only to the detail lines; the header still reports the full count,
            // and the trailer below accounts for the rest.
            int displayN = Math.Min(pairs.Count, 15);
            var sb = new StringBuilder();
            sb.Append("leypairs: ").Append(pairs.Count).Append(" visible pair")
              .Append(pairs.Count == 1 ? "" : "s")
              .Append(" at caller position ")
              .Append('(').Append((int)cx).Append(", ")
              .Append((int)cz).Append(").");

            for (int i = 0; i < displayN; i++)
            {
                var p = pairs[i];
                // DistanceSq is treated as the squared A-to-B length, so its square root gives the
                // pair length in blocks.
                double length = Math.Sqrt(p.DistanceSq);
                // Distance from caller to nearest pair vertex.
                double dA2 = (p.Ax - cx) * (p.Ax - cx) +
                             (p.Az - cz) * (p.Az - cz);
                double dB2 = (p.Bx - cx) * (p.Bx - cx) +
                             (p.Bz - cz) * (p.Bz - cz);
                // The square root is taken only once, after the smaller squared distance is
                // picked; comparing squared values picks the same vertex. For example, dA2=900 and
                // dB2=1600 gives nearest=30.
                double nearest = Math.Sqrt(Math.Min(dA2, dB2));

                sb.Append('\n');
                sb.Append("  A=(").Append((int)p.Ax).Append(", ")
                  .Append((int)p.Az).Append(")");
                sb.Append(" \u2194 ");
                sb.Append("B=(").Append((int)p.Bx).Append(", ")
                  .Append((int)p.Bz).Append(")");
                sb.Append(" pair=").Append(length.ToString("F0")).Append("b");
                sb.Append(" nearest=").Append(nearest.ToString("F0")).Append("b");
            }
            if (pairs.Count > displayN)
            {
                sb.Append('\n').Append("  ... and ")
                  .Append(pairs.Count - displayN)
                  .Append(" more not shown.");
            }
            string final = sb.ToString();
            CommandLogHelper.DumpToServerLog(api, "leypairs", final);
            return TestOutput.Success(final);
        }

        /// <summary>
        /// /ra leystrike - fire one forced flash anywhere along the
        /// nearest visible leyline pair so admins can iterate on the
        /// load-bearing visual without needing a real thunderstorm.
        /// Picks the pair with a vertex closest to the caller,
        /// then chooses a random position anywhere along THAT
        /// pair's segment.
        ///
        /// Why a full random point along the pair instead of just
        /// the midpoint: a midpoint-only strike clusters every
        /// /ra leystrike at the same XZ, making it impossible to
        /// see the bowed-A and dark-B silhouettes - they'd stay
        /// stacked on top of each other. Sampling the full segment
        /// lets admins variety-test the bowing geometry by spamming
        /// the command and observing that successive flashes at
        /// distinct positions show distinct bow shapes.
        ///
        /// The strike anchor is at sea level plus
        /// LeylineArcLightningStrikeSkyOffset so it lands far above
        /// any plausible player altitude (matching real storm
        /// strikes, which always originate from the cloud layer).
        /// </summary>
        public static TextCommandResult HandleLeyStrike(TextCommandCallingArgs args)
        {
            // Same two-step API lookup as leypairs: this value may be null and is used only to log
            // the early errors.
            var api = args.Caller.Entity?.Api as ICoreServerAPI;
            var player = args.Caller.Player;
            if (player?.Entity == null)
            {
                const string err = "leystrike: caller has no entity.";
                CommandLogHelper.DumpToServerLog(api, "leystrike", err);
                return TestOutput.Error(err);
            }

            // Checked before the pair search, because there is no point scanning pairs if nothing
            // can fire the flash.
            var sys = RenteVoModSystem.LeylineArcLightningSys;
            if (sys == null)
            {
                const string err = "leystrike: LeylineArcLightningSystem is not " +
                                   "initialized (server-side only).";
                CommandLogHelper.DumpToServerLog(api, "leystrike", err);
                return TestOutput.Error(err);
            }

            api = player.Entity.World.Api as ICoreServerAPI;
            var cfg = RenteVoModSystem.Config;
            double cx = player.Entity.Pos.X;
            double cz = player.Entity.Pos.Z;

            var pairs = LeylinePairing.FindVisiblePairs(
                api.World.Seed,
                cx, cz,
                cfg.LeylineVfxPlayerRadius,
                cfg.LeylineVfxMaxPairDistance,
                cfg.LeyLineTileSize,
                cfg.LeyLineJitter);

            if (pairs.Count == 0)
            {
                const string err = "leystrike: no visible pair at caller " +
                                   "position. Try /ra leypairs to debug.";
                CommandLogHelper.DumpToServerLog(api, "leystrike", err);
                return TestOutput.Error(err);
            }

            // Pick the pair with a vertex closest to the caller -
            // chat-visible "the nearest one" is the natural anchor
            // for the strike, since the player gets to watch it.
            LeylinePair target = pairs[0];
            // Starts at MaxValue so the first pair always wins the first comparison; target is
            // pre-set to pairs[0] so it is never unassigned, even if every distance were NaN.
            double bestDist = double.MaxValue;
            foreach (var p in pairs)
            {
                double dA2 = (p.Ax - cx) * (p.Ax - cx) +
                             (p.Az - cz) * (p.Az - cz);
                double dB2 = (p.Bx - cx) * (p.Bx - cx) +
                             (p.Bz - cz) * (p.Bz - cz);
                // Squared distances are compared directly; the square root is not needed to rank
                // pairs.
                double d2 = Math.Min(dA2, dB2);
                if (d2 < bestDist)
                {
                    bestDist = d2;
                    target = p;
                }
            }

            // Random position anywhere along THIS pair's segment, not
            // just the midpoint. This is the key to actually being
            // able to see the bowed-A and dark-B silhouettes in
            // isolation - spamming /ra leystrike at the same midpoint
            // would cluster every flash visually, masking the
            // feature we're trying to test.
            //
            // This is an admin tool meant for repeated invocation to
            // iterate on the rendering. Use it for testing, not for
            // gameplay.
            double t = new Random().NextDouble();
            // Linear interpolation along the segment. For example, A=(0,0), B=(100,40), t=0.25
            // gives (25,10).
            double strikeX = target.Ax + t * (target.Bx - target.Ax);
            double strikeZ = target.Az + t * (target.Bz - target.Az);
            // Y is relative to sea level rather than terrain or player height, so the anchor
            // height is the same everywhere along the pair.
            var anchor = new Vintagestory.API.MathTools.Vec3d(
                strikeX,
                api.World.SeaLevel + cfg.LeylineArcLightningStrikeSkyOffset,
                strikeZ);

            // The failure message assumes the only cause is a missing weather system;
            // TryForceStrike's return value is the only signal available here.
            if (!sys.TryForceStrike(anchor))
            {
                const string err = "leystrike: failed to spawn flash " +
                                   "(WeatherSystemServer missing).";
                CommandLogHelper.DumpToServerLog(api, "leystrike", err);
                return TestOutput.Error(err);
            }

            string msg =
                $"leystrike: fired flash at ({(int)strikeX}, {(int)strikeZ}) " +
                $"along pair A=({(int)target.Ax},{(int)target.Az}) " +
                $"\u2194 B=({(int)target.Bx},{(int)target.Bz}).";
            CommandLogHelper.DumpToServerLog(api, "leystrike", msg);
            return TestOutput.Success(msg);
        }

        public static TextCommandResult HandleLeyLightningToggle(
            TextCommandCallingArgs args)
        {
            // Only used for logging; ToggleBool itself does not need the API, so a null api still
            // lets the toggle apply.
            var api = args.Caller.Entity?.Api as ICoreServerAPI;
            var result = ToggleBool(args, "leylightning",
                getter: () => RenteVoModSystem.Config.EnableLeylineArcLightning,
                setter: v => RenteVoModSystem.Config.EnableLeylineArcLightning = v);
            CommandLogHelper.DumpToServerLog(api, "leylightning", result.StatusMessage);
            return result;
        }

        public static TextCommandResult HandleLeyFogToggle(
            TextCommandCallingArgs args)
        {
            var api = args.Caller.Entity?.Api as ICoreServerAPI;
            var result = ToggleBool(args, "leyfog",
                getter: () => RenteVoModSystem.Config.EnableLeylineFog,
                setter: v => RenteVoModSystem.Config.EnableLeylineFog = v);
            CommandLogHelper.DumpToServerLog(api, "leyfog", result.StatusMessage);
            return result;
        }

        public static TextCommandResult HandleLeyAuroraToggle(
            TextCommandCallingArgs args)
        {
            var api = args.Caller.Entity?.Api as ICoreServerAPI;
            var result = ToggleBool(args, "leyaurora",
                getter: () => RenteVoModSystem.Config.EnableLeylineAurora,
                setter: v => RenteVoModSystem.Config.EnableLeylineAurora = v);
            CommandLogHelper.DumpToServerLog(api, "leyaurora", result.StatusMessage);
            return result;
        }

        public static TextCommandResult HandleLeyBypassToggle(
            TextCommandCallingArgs args)
        {
            var api = args.Caller.Entity?.Api as ICoreServerAPI;
            var result = ToggleBool(args, "leybypass",
                getter: () => RenteVoModSystem.Config.LeylineVfxBypassSchedule,
                setter: v => RenteVoModSystem.Config.LeylineVfxBypassSchedule = v);
            CommandLogHelper.DumpToServerLog(api, "leybypass", result.StatusMessage);
            return result;
        }

        /// <summary>
        /// /ra leyschedule - dump the schedule state of every visible
        /// pair at the caller's position. For each pair, prints:
        ///   - Whether fog is currently active, with its intensity,
        ///     or the hours until it next activates.
        ///   - Whether aurora is currently active, with its intensity.
        /// Useful for verifying that pairs take turns and that fog
        /// and aurora really are uncorrelated for any given pair.
        /// </summary>
        public static TextCommandResult HandleLeySchedule(
            TextCommandCallingArgs args)
        {
            // Same two-step API lookup as the other pair commands: this value may be null and is
            // used only for the early error log.
            var api = args.Caller.Entity?.Api as ICoreServerAPI;
            var player = args.Caller.Player;
            if (player?.Entity == null)
            {
                const string err = "leyschedule: caller has no entity.";
                CommandLogHelper.DumpToServerLog(api, "leyschedule", err);
                return TestOutput.Error(err);
            }

            api = player.Entity.World.Api as ICoreServerAPI;
            var cfg = RenteVoModSystem.Config;
            var calendar = api.World.Calendar;
            double cx = player.Entity.Pos.X;
            double cz = player.Entity.Pos.Z;

            var pairs = LeylinePairing.FindVisiblePairs(
                api.World.Seed,
                cx, cz,
                cfg.LeylineVfxPlayerRadius,
                cfg.LeylineVfxMaxPairDistance,
                cfg.LeyLineTileSize,
                cfg.LeyLineJitter);

            if (pairs.Count == 0)
            {
                const string msg = "leyschedule: no visible pairs at current position.";
                CommandLogHelper.DumpToServerLog(api, "leyschedule", msg);
                return TestOutput.Success(msg);
            }

            // The schedule works in absolute time (world hours).
            double absHour = calendar.TotalDays * (double)calendar.HoursPerDay;
            // The period is configured in days but the schedule compares in hours, so it is
            // converted with the calendar's own HoursPerDay rather than a fixed 24.
            double fogPeriodHours = cfg.LeylineFogPeriodDays * calendar.HoursPerDay;
            double fogWindowHours = cfg.LeylineFogWindowHours;

            // Tighter cap than leypairs (8 instead of 15), because each pair prints three lines
            // here instead of one.
            int displayN = Math.Min(pairs.Count, 8); // cap to keep chat readable
            var sb = new StringBuilder();
            sb.Append("leyschedule: ").Append(pairs.Count).Append(" visible pair")
              .Append(pairs.Count == 1 ? "" : "s");
            // The bypass flag is shown in the header because, while it is on, the per-pair rows
            // below do not match what is rendered.
            if (cfg.LeylineVfxBypassSchedule)
            {
                sb.Append(" [schedule BYPASSED - all pairs render fully]");
            }
            sb.Append(". Time: day ").Append((int)Math.Floor(calendar.TotalDays))
              .Append(", hour ")
              .Append(calendar.HourOfDay.ToString("F1"))
              .Append('.');

            for (int i = 0; i < displayN; i++)
            {
                var p = pairs[i];
                sb.Append('\n');
                sb.Append("  A=(").Append((int)p.Ax).Append(',').Append((int)p.Az).Append(") ")
                  .Append("\u2194 B=(").Append((int)p.Bx).Append(',').Append((int)p.Bz).Append(")");

                // FOG ROW. GetPhaseOffsetIntensity returns the ramped
                // intensity, so a non-zero result IS the active window.
                sb.Append("\n    fog    : ");
                // The salt feeds the phase calculation. It must match the value the fog renderer
                // uses, or this report will show a different schedule than the one players see.
                const long FOG_SALT_INSPECT = 2237253201276288751L;
                double fogNow = LeylineSchedule.GetPhaseOffsetIntensity(
                    pair: p,
                    worldSeed: api.World.Seed,
                    fogInstanceSalt: FOG_SALT_INSPECT,
                    tileSize: cfg.LeyLineTileSize,
                    absHourNow: absHour,
                    phasePeriodHours: fogPeriodHours,
                    activeWindowHours: fogWindowHours,
                    0.2);

                // A 0.001 threshold rather than an exact zero test, so ramp values that are tiny
                // but nonzero still count as dormant.
                if (fogNow > 0.001)
                {
                    sb.Append("ACTIVE intensity=")
                      .Append(fogNow.ToString("F2"));
                }
                else
                {
                    // Inactive: report the time-to-next-activation so
                    // admins can verify each pair gets a turn within
                    // the cycle.
                    double hoursUntil = LeylineSchedule.HoursUntilNextPhaseActivation(
                        pair: p,
                        worldSeed: api.World.Seed,
                        fogInstanceSalt: FOG_SALT_INSPECT,
                        tileSize: cfg.LeyLineTileSize,
                        absHourNow: absHour,
                        phasePeriodHours: fogPeriodHours,
                        activeWindowHours: fogWindowHours);
                    sb.Append("dormant, next in ")
                      .Append(hoursUntil.ToString("F1"))
                      .Append('h');
                }

                // AURORA ROW. Time-of-day gated: the night window
                // [NightStart, NightEnd) bounds visibility, and
                // per-pair visibility cycles over AuroraPeriodDays.
                const long AURORA_SALT_INSPECT2 = 2373557144885574334L;
                // Unlike fog, this takes the day count and hour of day separately, because it is
                // gated by a night window within each day.
                double auroraNow = LeylineSchedule.GetNightAlignedIntensity(
                    pair: p,
                    worldSeed: api.World.Seed,
                    fogInstanceSalt: AURORA_SALT_INSPECT2,
                    tileSize: cfg.LeyLineTileSize,
                    absDayNow: calendar.TotalDays,
                    hourOfDayNow: calendar.HourOfDay,
                    hoursPerDay: calendar.HoursPerDay,
                    cycleDays: cfg.LeylineAuroraPeriodDays,
                    nightStartHour: cfg.LeylineAuroraNightStartHour,
                    nightEndHour: cfg.LeylineAuroraNightEndHour,
                    fadeHours: cfg.LeylineAuroraFadeHours);

                sb.Append("\n    aurora : ");
                if (auroraNow > 0.001)
                {
                    sb.Append("ACTIVE intensity=")
                      .Append(auroraNow.ToString("F2"));
                }
                else
                {
                    // No time-to-next is printed for aurora; only the configured period is shown.
                    sb.Append("dormant (period ")
                      .Append(cfg.LeylineAuroraPeriodDays)
                      .Append("d, night-only)");
                }
            }
            if (pairs.Count > displayN)
            {
                sb.Append('\n').Append("  ... and ")
                  .Append(pairs.Count - displayN)
                  .Append(" more not shown.");
            }
            string final = sb.ToString();
            CommandLogHelper.DumpToServerLog(api, "leyschedule", final);
            return TestOutput.Success(final);
        }

        /// <summary>
        /// Shared on/off handler for the simple VFX feature toggles.
        /// With no argument: prints the current state.
        /// With "on"/"true"/"1": turns the config value on; any other
        /// argument turns it off. These toggles only change the
        /// in-memory config, so they are session only.
        /// </summary>
        private static TextCommandResult ToggleBool(
            TextCommandCallingArgs args,
            string commandName,
            Func<bool> getter,
            Action<bool> setter)
        {
            // With the argument missing, the cast yields null and IsNullOrWhiteSpace treats it
            // like an empty input, so the current state is shown.
            string arg = (string)args[0];
            if (string.IsNullOrWhiteSpace(arg))
            {
                return TestOutput.Success(
                    commandName + ": currently " +
                    (getter() ? "ON" : "OFF") +
                    " (use 'on' / 'off' to flip).");
            }

            // Any value not recognised here, including typos such as "onn", sets the flag to OFF
            // rather than being rejected. "1" is matched exactly, with no trimming.
            bool newValue =
                arg.Equals("on", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                arg == "1";
            // Writes straight to the shared Config object, so the change takes effect for every
            // reader of that config at once.
            setter(newValue);
            return TestOutput.Success(
                commandName + ": set to " +
                (newValue ? "ON" : "OFF") + ".");
        }
    }
}
