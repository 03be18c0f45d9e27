/*
 * Registers a developer-only "/ra sky" chat command tree and implements its handlers, which
 * inspect and preview the constellation sky at the caller's position. Register stores the server
 * API and the RitualNetwork in static fields, then wires each subcommand to a handler. Each
 * handler reads its arguments by parser index and queries ConstellationRegistry,
 * ConstellationPools, CelestialPicker, SkyClock, SkyAlmanac or MoonClock. It then either returns a
 * formatted text report or sends ConstellationRevealPacket or CloudMeltPacket messages through the
 * network. Handlers that send packets refuse to run while the stored network is null, and the
 * stored API lets the moon and cloud commands work without a caller entity.
 */
using System;
using System.Linq;
using System.Text;
using RenteVo.Celestial;
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Commands;

/// <summary>
/// Celestial / Astral Communion PoC diagnostic commands.
/// Registered only when RitualConfig.DevMode is on. Everything targets the
/// calling player as the viewer.
///
///   /ra sky list              loaded constellations + current sky position
///   /ra sky visible           per-constellation visibility oracle at YOUR spot
///   /ra sky show &lt;code|*&gt; [notrace|style]  reveal to caller, or every loaded shape
///                             (trace cascades) -- autotrace is the default
///   /ra sky trace &lt;code&gt; [style]    re-animate a loaded shape
///   /ra sky hide &lt;code|*&gt;          hide an overlay (or all)
///   /ra sky pick &lt;pool&gt; [dry|roll] run the picker, reveal the winner (like the
///                             probe); 'roll' previews tonight's weighted trigger draw
///   /ra sky mark               alignment check: 24 brightest vanilla stars in magenta
///   /ra sky phase              location-true sky clock readout (what the phase IS)
///   /ra sky year               live year almanac at your latitude
///   /ra sky probe [on|off|reset|status]  PoC gear-pickup trigger
///   /ra sky clearclouds [s]    banish weather fast -- this server's clouds, rain and
///                              thunderstorms -- back to clear skies (weather then
///                              resumes changing naturally)
/// </summary>
public static class SkyTestCommands
{
    /// <summary>
    /// Assigned only by Register. Every handler that sends a packet checks it first and answers
    /// "Network not wired." while it is null.
    /// </summary>
    private static RitualNetwork _network;
    /// <summary>
    /// Fallback API for handlers that may run without an in-game caller. HandleMoon uses it when
    /// the caller has no entity, and HandleClearClouds reads the API only from here.
    /// </summary>
    private static ICoreServerAPI _sapi;

    /// <summary>Spacing between consecutive constellations in the whole-sky cascade.</summary>
    private const int CascadeStepMs = 900;

    /// <summary>
    /// Attaches "sky" under the shared "ra" root through GetOrCreate, so other /ra subcommands can
    /// live beside it. The whole branch sits behind the gamemode privilege.
    /// </summary>
    public static void Register(ICoreServerAPI sapi, RitualNetwork network)
    {
        // With DevMode off the method returns before touching either static field, so no sky
        // subcommand exists and the handlers can never be reached.
        if (!RenteVoModSystem.Config.DevMode)
        {
            sapi.Logger.Notification("[RA Astral] DevMode off -- /ra sky commands not registered.");
            return;
        }

        // Both fields are stored before the tree is built, so any handler that fires already sees
        // them set.
        _network = network;
        _sapi = sapi;

        var parsers = sapi.ChatCommands.Parsers;
        // Argument parsers are positional. Each handler reads args.Parsers[0], [1] and [2] in the
        // order WithArgs declares them here, so reordering an argument list shifts the meaning of
        // those indexes.
        sapi.ChatCommands.GetOrCreate("ra")
            .RequiresPrivilege(Privilege.gamemode)
            .BeginSubCommand("sky")
                .WithDescription("Astral Communion constellation test commands.")
                .BeginSubCommand("list")
                    .WithDescription("List loaded constellations and their current sky position.")
                    .HandleWith(HandleList)
                .EndSubCommand()
                .BeginSubCommand("visible")
                    .WithDescription("Visibility oracle: current altitude, rise/set verdict, and remaining watchable window for every constellation at YOUR position, plus the alternates pools. Eligibility rules mirror the picker exactly. Usage: /ra sky visible")
                    .HandleWith(HandleVisible)
                .EndSubCommand()
                .BeginSubCommand("phase")
                    .WithDescription("Location-true sky clock readout at YOUR position: current phase (sun-altitude classification), trend, daylight, the legacy clock bucket, and countdowns to each phase with the polar clock-fallback marked. The calibration surface for RitualConfig.SkyClock thresholds. Usage: /ra sky phase")
                    .HandleWith(HandlePhase)
                .EndSubCommand()
                .BeginSubCommand("year")
                    .WithDescription("Live sky almanac at YOUR latitude: when Dawn, Day, Dusk and Night begin, plus first-touch sunset, for today and the year's anchor days (darkest day, equinox, brightest day -- found empirically from the sun itself). This is the data the Grimoire's step-2 table will render. Usage: /ra sky year")
                    .HandleWith(HandleYear)
                .EndSubCommand()
                .BeginSubCommand("moon")
                    .WithDescription("Moon tracker readout: current phase + exact value + brightness, nights until every phase, and when each phase's accepted BAND opens at the configured halo (RitualConfig.SkyClock.MoonPhaseHalo; the same band spirit-journey and ritual moon gates use). Works from the server console. Usage: /ra sky moon")
                    .HandleWith(HandleMoon)
                .EndSubCommand()
                .BeginSubCommand("show")
                    .WithDescription("Reveal a constellation for you: burst + streamers, then the trace animation. Use '*' as the code to reveal the WHOLE catalogue, traces cascading shape by shape (calibration excluded; no ground FX). Options (any order): 'notrace' = instant steady overlay; star style 'lines' (no halos -- real stars are the vertices), 'dim' (30% halos), 'full' (100% halos). Default style comes from the def's starGlowBrightness. Usage: /ra sky show gear|* [notrace] [lines|dim|full]")
                    .WithArgs(parsers.Word("code"), parsers.OptionalWord("opt1"), parsers.OptionalWord("opt2"))
                    .HandleWith(HandleShow)
                .EndSubCommand()
                .BeginSubCommand("trace")
                    .WithDescription("Re-run the trace animation only (no ground FX). Optional star style: lines | dim | full. Usage: /ra sky trace gear [lines]")
                    .WithArgs(parsers.Word("code"), parsers.OptionalWord("style"))
                    .HandleWith(HandleTrace)
                .EndSubCommand()
                .BeginSubCommand("hide")
                    .WithDescription("Hide a constellation overlay, or '*' for all.")
                    .WithArgs(parsers.Word("code"))
                    .HandleWith(HandleHide)
                .EndSubCommand()
                .BeginSubCommand("mark")
                    .WithDescription("Alignment check: instantly mark the 24 brightest vanilla stars in magenta. Each marker must sit exactly on a bright star; offset or mirrored markers mean the transform is wrong. Clear with /ra sky hide calibration")
                    .HandleWith(HandleMark)
                .EndSubCommand()
                .BeginSubCommand("probe")
                    .WithDescription("PoC gear-pickup trigger: /ra sky probe [on|off|reset|status]. reset clears the once-per-player latch.")
                    .WithArgs(parsers.OptionalWord("action"))
                    .HandleWith(HandleProbe)
                .EndSubCommand()
                .BeginSubCommand("pick")
                    .WithDescription("Run the alternates picker on a pool and reveal the winner -- exactly what the PoC probe does on a gear pickup. 'dry' = report only, no reveal. 'roll' = preview tonight's WEIGHTED trigger draw (AT-B) with tonight's real seed, no reveal. Usage: /ra sky pick temporal [dry|roll]")
                    .WithArgs(parsers.Word("pool"), parsers.OptionalWord("mode"))
                    .HandleWith(HandlePick)
                .EndSubCommand()
                .BeginSubCommand("clearclouds")
                    .WithDescription("Banish clouds, rain and thunderstorms fast. Instantly flips every loaded weather region to clearsky + noevent, skips the precipitation simulation ahead to its next calm window (rain, storm clouds and lightning all key off it, NOT off the weather pattern), then accelerates the client-side cloud melt over [seconds] (default 4; vanilla blend takes ~41 s). Weather resumes changing naturally afterward. Usage: /ra sky clearclouds [seconds]")
                    .WithArgs(parsers.OptionalInt("seconds", 4))
                    .HandleWith(HandleClearClouds)
                .EndSubCommand()
            .EndSubCommand();

        // Together with the DevMode notice above, this log line shows in the server log which of
        // the two paths Register took.
        sapi.Logger.Notification("[RA Astral] /ra sky commands registered.");
    }

    // ---- handlers -------------------------------------------------------

    private static IServerPlayer CallerPlayer(TextCommandCallingArgs args) => args.Caller.Player as IServerPlayer;

    /// <summary>Human one-liner for a def's live status at a viewer.</summary>
    private static string SkyStatusLine(ICoreServerAPI sapi, ConstellationDef def, double viewerZ)
    {
        // Rotates the def's centre direction to where it stands right now for a viewer at the
        // given Z; only Z enters as the viewer position.
        var dir = SkyMath.CurrentWorldDir(sapi.World.Calendar, viewerZ, def.CenterDir);
        // Reads the direction's Y component as the sine of altitude. The clamp keeps Asin from
        // getting a value past ±1, which would give NaN. Example: Y 0.25 gives asin(0.25) ≈ 14.48,
        // printed "14.5 deg".
        double altDeg = Math.Asin(GameMathClamp(dir.Y)) * (180d / Math.PI);
        // Three verdicts: Y of 0.25 or more is "risen", 0 up to 0.25 is "low", and anything
        // negative is "below". The 0.25 cut is the same figure HandleVisible prints in its legend.
        string visible = dir.Y >= 0.25f ? "risen (reveal ok)"
            : dir.Y >= 0f ? "low on the horizon" : "below the horizon";
        return $"altitude {altDeg:0.#} deg -- {visible}";
    }

    /// <summary>
    /// Float-to-double clamp into [-1, 1], used only to feed Math.Asin above.
    /// </summary>
    private static double GameMathClamp(float v) => v < -1f ? -1d : v > 1f ? 1d : v;

    /// <summary>
    /// Only NeverRises and Circumpolar get their own words; every other state value, present or
    /// added later, prints as "rises/sets".
    /// </summary>
    private static string StateWord(SkyVisibilityState state) => state switch
    {
        SkyVisibilityState.NeverRises => "never-rises",
        SkyVisibilityState.Circumpolar => "circumpolar",
        _ => "rises/sets",
    };

    /// <summary>Window text in game hours plus an approximate real-minute figure.</summary>
    private static string FormatGameHours(ICoreServerAPI sapi, float gameHours)
    {
        // Catches both positive and negative infinity, so a window with no end prints "never"
        // instead of a number.
        if (float.IsInfinity(gameHours)) return "never";
        // Math.Max keeps a zero or negative SpeedOfTime out of the division below; such a value is
        // treated as 0.01.
        float speed = Math.Max(0.01f, sapi.World.Calendar.SpeedOfTime);
        // Game hours to real minutes, taking 3600 game seconds per game hour divided by the speed
        // of time. Example: 2 gh at speed 60 gives 2 × 3600 / 60 / 60 = 2.0 real minutes.
        float realMin = gameHours * 3600f / speed / 60f;
        return $"{gameHours:0.0} gh (~{realMin:0.0} min)";
    }

    private static TextCommandResult HandleList(TextCommandCallingArgs args)
    {
        // The API comes from the caller's entity, so a caller with no entity, such as the console,
        // gets an error here.
        if (args.Caller.Entity?.Api is not ICoreServerAPI sapi) return TestOutput.Error("Server API unavailable.");
        // An empty registry is reported as an error instead of printing a header with zero rows.
        if (ConstellationRegistry.All.Count == 0) return TestOutput.Error("No constellation defs loaded.");

        // The viewer's Z is the only position input SkyStatusLine uses for each row.
        double viewerZ = args.Caller.Entity?.Pos.Z ?? 0d;
        var sb = new StringBuilder();
        sb.AppendLine($"Loaded constellations ({ConstellationRegistry.All.Count}):");
        // Walks the registry in its own enumeration order and, unlike the visible and show
        // handlers, does not filter out the calibration def.
        foreach (var def in ConstellationRegistry.All.Values)
        {
            sb.AppendLine($"  {def.Code}: {def.Stars.Count} stars, {def.Edges.Count} edges, " +
                          SkyStatusLine(sapi, def, viewerZ));
        }
        // TrimEnd drops the newline left by the last AppendLine so the chat reply has no trailing
        // blank line.
        return TestOutput.Success(sb.ToString().TrimEnd());
    }

    private static TextCommandResult HandleVisible(TextCommandCallingArgs args)
    {
        // Needs both a server API and an IServerPlayer, because the report is built from the
        // player's entity position.
        if (args.Caller.Entity?.Api is not ICoreServerAPI sapi || CallerPlayer(args) is not { } player)
            return TestOutput.Error("Must be run by an in-game player.");
        if (ConstellationRegistry.All.Count == 0) return TestOutput.Error("No constellation defs loaded.");

        var pos = player.Entity.Pos;
        // Every shape: tonight's actual pool is undecreed, and evaluating all keeps
        // /ra sky visible a faithful oracle for any pool you care about.
        var candidateCodes = ConstellationRegistry.All.Keys
            .Where(c => c != "calibration")
            .OrderBy(c => c, StringComparer.Ordinal)
            .ToList();
        // A single Evaluate call over all shape codes yields the sky-wide figures (latitude,
        // daylight, sidereal angle) plus a per-candidate verdict. Calibration is left out, and the
        // ordinal sort gives a stable input order.
        PickReport report = CelestialPicker.Evaluate(sapi, pos.XYZ, candidateCodes);

        var sb = new StringBuilder();
        // The header echoes the report's global figures; HoursUntilSunUp goes through
        // FormatGameHours, so an infinite value prints "never".
        sb.AppendLine($"Sky at Z={pos.Z:0} (latitude {report.Latitude:0.00}, 1=N pole): " +
                      $"daylight {report.Daylight:0.00} " +
                      $"({(report.DaylightOk ? "dark enough" : "too bright")}), " +
                      $"stars fade in {FormatGameHours(sapi, report.HoursUntilSunUp)}, " +
                      $"sidereal angle {report.SiderealDeg:0} deg.");
        // These legend figures are literals in this string, not values read from CelestialPicker.
        // For reference, y 0.25 corresponds to about 14.5 degrees of altitude.
        sb.AppendLine($"Eligible (+) = alt y >= {0.25f} (~14.5 deg), " +
                      $"window >= {2f} gh, daylight <= {0.45f}.");
        // Rows are re-sorted by AltitudeY descending, so the highest shapes come first regardless
        // of evaluation order.
        foreach (var candidate in report.Candidates.OrderByDescending(c => c.AltitudeY))
        {
            // The "+" or "-" column is the picker's Eligible flag, and Reason is the picker's own
            // text for that verdict; the fixed-width fields keep the columns aligned in chat.
            sb.AppendLine($"  {(candidate.Eligible ? "+" : "-")} {candidate.Code,-10} " +
                          $"alt {candidate.AltitudeDeg,6:0.0} deg  " +
                          $"{StateWord(candidate.State),-12} " +
                          $"window {FormatGameHours(sapi, candidate.WindowHours),-16} " +
                          $"{candidate.Reason}");
        }

        // The pool summary is appended only when at least one pool is loaded, in the form "name
        // [code, code]; name [...]".
        if (ConstellationPools.All.Count > 0)
        {
            sb.AppendLine("Pools: " + string.Join("; ", ConstellationPools.All.Select(
                kv => kv.Key + " [" + string.Join(", ", kv.Value) + "]")));
        }
        return TestOutput.Success(sb.ToString().TrimEnd());
    }

    private static TextCommandResult HandlePhase(TextCommandCallingArgs args)
    {
        if (args.Caller.Entity?.Api is not ICoreServerAPI sapi || CallerPlayer(args) is not { } player)
            return TestOutput.Error("Must be run by an in-game player.");

        // Snapshots the calendar, viewer position and SkyClock config once, so every figure in the
        // readout refers to the same instant and place.
        var calendar = sapi.World.Calendar;
        var viewerPos = player.Entity.Pos.XYZ;
        var clock = RenteVoModSystem.Config.SkyClock;
        // Freezing TotalDays makes every sunYAt sample an offset from one moment instead of
        // drifting while the loop runs.
        double totalDaysNow = calendar.TotalDays;
        // The floor of 1 keeps gh / hoursPerDay finite if the calendar reports zero hours per day.
        float hoursPerDay = Math.Max(1f, calendar.HoursPerDay);

        // Sun height at a point gh game hours from now. Example: with 24 hours per day, gh 0.1
        // asks for TotalDays + 0.1 / 24 ≈ +0.00417 days.
        Func<float, float> sunYAt = gh => calendar.GetSunPosition(viewerPos, totalDaysNow + (gh / hoursPerDay)).Y;
        float sunY = sunYAt(0f);
        // A second sample 0.1 gh ahead gives the trend. ClassifyPhase receives both samples, and
        // the header compares them for "climbing" versus "sinking"; equal samples count as
        // climbing.
        float sunY1 = sunYAt(0.1f);
        // The live phase comes from sun height against the two config thresholds, while the bucket
        // below uses only the hour of day, so the two can disagree.
        DayPhase current = SkyClock.ClassifyPhase(sunY, sunY1, clock.NightSunY, clock.DaySunY);
        float daylight = calendar.GetDayLightStrength(viewerPos.X, viewerPos.Z);
        DayPhase bucket = SkyClock.ClockBucketPhase(calendar.HourOfDay, hoursPerDay);

        var sb = new StringBuilder();
        sb.AppendLine($"Sky clock at Z={viewerPos.Z:0}, hour {calendar.HourOfDay:0.00}/{hoursPerDay:0}: " +
                      $"phase {current.ToString().ToUpperInvariant()} " +
                      $"(sun y {sunY:0.000}, {(sunY1 >= sunY ? "climbing" : "sinking")}; " +
                      $"daylight {daylight:0.00}). Legacy clock bucket: {bucket}.");
        sb.AppendLine($"Bands: Night < {clock.NightSunY:0.###} <= Dawn/Dusk < {clock.DaySunY:0.###} <= Day " +
                      $"(RitualConfig.SkyClock -- tune if the words disagree with your eyes).");
        // Every DayPhase value gets a countdown from the same sampler and thresholds. The out flag
        // reports when HoursUntilPhaseCore had to fall back to the clock, which the row then
        // marks.
        foreach (DayPhase phase in Enum.GetValues<DayPhase>())
        {
            float hours = SkyClock.HoursUntilPhaseCore(
                sunYAt, hoursPerDay, calendar.HourOfDay, phase, clock.NightSunY, clock.DaySunY, out bool fallback);
            sb.AppendLine($"  {phase,-5} in {FormatGameHours(sapi, hours)}" +
                          (fallback ? "  [CLOCK FALLBACK -- true phase unreachable today]" : ""));
        }

        // The disc edge, because that's what "sunrise" means to a player.
        sb.AppendLine($"Sun disc (radius y {clock.SunDiscRadiusY:0.###}): " +
                      $"first light in {FormatGameHours(sapi, SkyClock.HoursUntilSunrise(calendar, viewerPos))}, " +
                      $"sunset (first horizon touch) in {FormatGameHours(sapi, SkyClock.HoursUntilSunset(calendar, viewerPos))}.");
        return TestOutput.Success(sb.ToString().TrimEnd());
    }

    private static TextCommandResult HandleYear(TextCommandCallingArgs args)
    {
        if (args.Caller.Entity?.Api is not ICoreServerAPI sapi || CallerPlayer(args) is not { } player)
            return TestOutput.Error("Must be run by an in-game player.");

        var calendar = sapi.World.Calendar;
        var viewerPos = player.Entity.Pos.XYZ;
        var clock = RenteVoModSystem.Config.SkyClock;
        // BuildYear yields one row per anchor day, each carrying night, day and sunset-touch bands
        // with a regime and morning and evening hours.
        var rows = SkyAlmanac.BuildYear(calendar, viewerPos);

        var sb = new StringBuilder();
        sb.AppendLine($"Sky almanac at Z={viewerPos.Z:0} " +
                      $"(bands: Night < {clock.NightSunY:0.###} <= twilight < {clock.DaySunY:0.###} <= Day; " +
                      $"disc r {clock.SunDiscRadiusY:0.###}):");

        // Hour to "HH:MM" on a fixed 24-hour face. The double modulo wraps negatives, so -1
        // becomes 23:00. The minute modulo turns a value that rounds up to 24:00, such as 23.999,
        // into 00:00.
        static string Hm(float hour)
        {
            float wrapped = ((hour % 24f) + 24f) % 24f;
            int minutes = (int)Math.Round(wrapped * 60f) % (24 * 60);
            return $"{minutes / 60:00}:{minutes % 60:00}";
        }

        // Any anchor value other than the three named ones prints as "Brightest day".
        static string AnchorName(AlmanacAnchor a) => a switch
        {
            AlmanacAnchor.Today => "Today",
            AlmanacAnchor.DarkestDay => "Darkest day",
            AlmanacAnchor.Equinox => "Equinox",
            _ => "Brightest day",
        };

        foreach (var row in rows)
        {
            string anchor = $"{AnchorName(row.Anchor)} (day {row.DayOfYear})";
            // Polar night is tested before midnight sun, so a row matching both prints as polar
            // night. Either case prints one summary line and skips the band formatting. The watch
            // hours in the text are literals.
            if (row.NightBand.Regime == ThresholdRegime.AlwaysBelow)
            {
                sb.AppendLine($"  {anchor,-22} POLAR NIGHT -- dark throughout; " +
                              "gates keep the watches (Dawn 3-9, Day 9-15, Dusk 15-21, Night 21-3).");
                continue;
            }
            if (row.DayBand.Regime == ThresholdRegime.AlwaysAbove)
            {
                sb.AppendLine($"  {anchor,-22} MIDNIGHT SUN -- full day throughout; gates keep the watches.");
                continue;
            }

            // Whether the night threshold is crossed decides if Dawn has a real start and Dusk a
            // real end; ".." marks a missing bound.
            bool nightCrosses = row.NightBand.Regime == ThresholdRegime.Crosses;
            // Four cases for Dawn. When the day threshold is never crossed, 12:00 caps Dawn
            // instead. Example: NightBand.MorningHour 5.5 and DayBand.MorningHour 7.25 print "Dawn
            // 05:30-07:15".
            string dawn = row.DayBand.Regime == ThresholdRegime.Crosses
                ? (nightCrosses ? $"Dawn {Hm(row.NightBand.MorningHour)}-{Hm(row.DayBand.MorningHour)}" : $"Dawn ..-{Hm(row.DayBand.MorningHour)}")
                : (nightCrosses ? $"Dawn {Hm(row.NightBand.MorningHour)}-12:00" : "Dawn ..-12:00");
            // Day exists only when the day threshold is crossed; otherwise the text falls back to
            // the fixed 9-15 watch.
            string day = row.DayBand.Regime == ThresholdRegime.Crosses
                ? $"Day {Hm(row.DayBand.MorningHour)}-{Hm(row.DayBand.EveningHour)}"
                : "no true Day (watch 9-15)";
            // Dusk mirrors Dawn with evening hours: from the day band's evening crossing to the
            // night band's, or starting at 12:00 when there is no true Day.
            string dusk = row.DayBand.Regime == ThresholdRegime.Crosses
                ? (nightCrosses ? $"Dusk {Hm(row.DayBand.EveningHour)}-{Hm(row.NightBand.EveningHour)}" : $"Dusk {Hm(row.DayBand.EveningHour)}-..")
                : (nightCrosses ? "Dusk 12:00-" + Hm(row.NightBand.EveningHour) : "Dusk 12:00-..");
            // Night runs from the evening crossing to the morning one and so wraps past midnight,
            // e.g. "Night 21:00-04:30".
            string night = row.NightBand.Regime == ThresholdRegime.Crosses
                ? $"Night {Hm(row.NightBand.EveningHour)}-{Hm(row.NightBand.MorningHour)}"
                : "no true Night (watch 21-3)";
            // The discard arm covers AlwaysAbove and any other regime value, printing "sun never
            // dips".
            string sunset = row.SunsetTouch.Regime switch
            {
                ThresholdRegime.Crosses => $"sunset(touch) {Hm(row.SunsetTouch.EveningHour)}",
                ThresholdRegime.AlwaysBelow => "sunset: sun keeps low",
                _ => "sunset: sun never dips",
            };

            sb.AppendLine($"  {anchor,-22} {dawn}  {day}  {dusk}  {night}  {sunset}");
        }

        sb.AppendLine("Anchor days found empirically (noon-altitude scan); the Grimoire table renders this same data. Compare against the almanac chart.");
        return TestOutput.Success(sb.ToString().TrimEnd());
    }

    private static TextCommandResult HandleMoon(TextCommandCallingArgs args)
    {
        // Works from the console: with no caller entity it falls back to the API stored by
        // Register.
        var sapi = (args.Caller.Entity?.Api as ICoreServerAPI) ?? _sapi;
        if (sapi == null) return TestOutput.Error("Server API unavailable.");

        var calendar = sapi.World.Calendar;
        double exact = calendar.MoonPhaseExact; // [0,8), advances +1 per night
        var phase = calendar.MoonPhase;
        // Halo is the band half-width in nights; a value of 0 means the gates accept only the
        // exact phase.
        int halo = RenteVoModSystem.Config.SkyClock.MoonPhaseHalo;

        var sb = new StringBuilder();
        sb.AppendLine($"Moon: {SpiritJourneyTestCommands.MoonPhaseName(phase)} " +
                      $"(exact {exact:0.00}/8, brightness {calendar.MoonPhaseBrightness:0.00}). " +
                      $"Band halo: +/-{halo} night(s) " +
                      $"(RitualConfig.SkyClock.MoonPhaseHalo; 0 = exact-match gates).");
        sb.AppendLine("Nights until each phase (0 = tonight):");
        // One row per EnumMoonPhase value, giving the count to the exact phase and, with a
        // positive halo, the count until its accepted band opens.
        foreach (var target in Enum.GetValues<EnumMoonPhase>())
        {
            int exactNights = MoonClock.NightsUntil(exact, target);
            int bandNights = MoonClock.NightsUntilHalo(exact, target, halo);
            // The band column is dropped when halo is 0 or less, since the band then adds nothing
            // over the exact count; a count of 0 prints as "tonight".
            sb.AppendLine($"  {SpiritJourneyTestCommands.MoonPhaseName(target),-16} " +
                          $"{(exactNights == 0 ? "tonight" : $"in {exactNights}"),-10}" +
                          (halo > 0 ? $" band opens: {(bandNights == 0 ? "tonight" : $"in {bandNights}")}" : ""));
        }
        return TestOutput.Success(sb.ToString().TrimEnd());
    }

    private static TextCommandResult HandlePick(TextCommandCallingArgs args)
    {
        if (args.Caller.Entity?.Api is not ICoreServerAPI sapi || CallerPlayer(args) is not { } player)
            return TestOutput.Error("Must be run by an in-game player.");
        // The network check comes before argument parsing, so even dry and roll runs, which send
        // nothing, fail without it.
        if (_network == null) return TestOutput.Error("Network not wired.");

        // Parser 0 is the pool code and parser 1 the optional mode; the mode is compared
        // case-sensitively.
        string poolCode = (string)args.Parsers[0].GetValue();
        string modeRaw = (string)args.Parsers[1].GetValue();
        bool dryRun = modeRaw == "dry";
        bool rollMode = modeRaw == "roll";
        // An absent mode is a live reveal; any other word besides "dry" or "roll" is rejected.
        if (!string.IsNullOrEmpty(modeRaw) && !dryRun && !rollMode)
            return TestOutput.Error($"Unknown option '{modeRaw}'. Usage: /ra sky pick <pool> [dry|roll]");

        // An unknown pool code returns an error that lists the loaded pool names, or notes that
        // none are loaded.
        var pool = ConstellationPools.Get(poolCode);
        if (pool == null)
        {
            string loaded = ConstellationPools.All.Count == 0 ? "none loaded (constellation-pools.json missing?)"
                : string.Join(", ", ConstellationPools.All.Keys);
            return TestOutput.Error($"Unknown pool '{poolCode}'. Pools: {loaded}");
        }

        var pos = player.Entity.Pos;
        // Same evaluation as HandleVisible but limited to the pool's codes; rows stay in the
        // report's order instead of being re-sorted by altitude.
        PickReport report = CelestialPicker.Evaluate(sapi, pos.XYZ, pool);
        var sb = new StringBuilder();
        sb.AppendLine($"Pool '{poolCode}' at your sky (daylight {report.Daylight:0.00}, " +
                      $"stars fade in {FormatGameHours(sapi, report.HoursUntilSunUp)}):");
        foreach (var candidate in report.Candidates)
        {
            sb.AppendLine($"  {(candidate.Eligible ? "+" : "-")} {candidate.Code,-10} " +
                          $"alt {candidate.AltitudeDeg,6:0.0} deg  " +
                          $"window {FormatGameHours(sapi, candidate.WindowHours),-16} " +
                          $"{candidate.Reason}");
        }

        // All three modes stop here when there is no deterministic winner, so a roll preview is
        // shown only when Winner is set.
        if (report.Winner == null)
        {
            sb.AppendLine("No eligible candidate right now -- nothing revealed.");
            return TestOutput.Success(sb.ToString().TrimEnd());
        }
        // Roll is checked before dry; they cannot both be set, because they come from one word.
        if (rollMode)
        {
            AppendRollPreview(sb, sapi, poolCode, report);
            return TestOutput.Success(sb.ToString().TrimEnd());
        }
        if (dryRun)
        {
            sb.AppendLine($"DRY RUN -- would reveal '{report.Winner.Code}'.");
            return TestOutput.Success(sb.ToString().TrimEnd());
        }

        // Full reveal sequence: animated, with guide FX, delayed 7000 ms and anchored at the
        // player's current position.
        _network.SendConstellationReveal(player, new ConstellationRevealPacket
        {
            Code = report.Winner.Code,
            Animate = true,
            WithGuideFx = true,
            DelayMs = 7000,
            OriginX = pos.X,
            OriginY = pos.Y,
            OriginZ = pos.Z,
        });
        sb.AppendLine($"Revealing '{report.Winner.Code}' (full sequence, like the probe).");
        return TestOutput.Success(sb.ToString().TrimEnd());
    }

    /// <summary>
    /// Shared body of every "ROLL (dry)" surface (the /ra sky pick roll mode and the
    /// PoC probe's ?roll): the weighted draw for tonight, side by side with the
    /// deterministic best.
    /// </summary>
    private static void AppendRollPreview(StringBuilder sb, ICoreServerAPI sapi, string pool, PickReport report)
    {
        // The night id comes from TotalDays, and the seed mixes the world seed, night id and pool
        // code, so the same inputs reproduce the same draw.
        int nightId = AstralNights.NightIdOf(sapi.World.Calendar.TotalDays);
        int drawSeed = AstralAnswerDeliverer.ComputeDrawSeed(sapi.World.Seed, nightId, pool);
        var draw = AstralAnswerDeliverer.WeightedPick(report.Candidates, drawSeed);
        // WeightedPick can return null, which is reported here instead of showing a table.
        if (draw == null)
        {
            sb.AppendLine("ROLL -- no eligible candidate to draw from.");
            return;
        }

        // Uses the same filter as the loop below (eligible with altitude above 0), so the printed
        // percentages add up to 100. Example: altitudes 0.5 and 0.3 give 62.5% and 37.5%.
        double weightTotal = report.Candidates
            .Where(c => c.Eligible && c.AltitudeY > 0f).Sum(c => (double)c.AltitudeY);
        sb.AppendLine($"ROLL (dry) -- tonight's weighted draw (night id {nightId}):");
        foreach (var c in report.Candidates.Where(c => c.Eligible && c.AltitudeY > 0f))
            sb.AppendLine($"  {(ReferenceEquals(c, draw) ? ">" : " ")} {c.Code,-10} " +
                          $"weight {(c.AltitudeY / weightTotal) * 100d:0.#}% (altitude-proportional)");
        // HandlePick returns before calling this when Winner is null, so on that path Winner is
        // set here.
        sb.AppendLine($"Would reveal '{draw.Code}' (deterministic best: '{report.Winner.Code}'). " +
                      "Same night = same draw; the roll changes when the night id does.");
        // The preview runs whatever the config says; the flag only adds this note.
        if (!RenteVoModSystem.Config.AstralTriggers.WeightedPickEnabled)
            sb.AppendLine("NOTE: WeightedPickEnabled is FALSE -- live trigger deliveries currently use " +
                          "the deterministic best; this roll is a preview only.");
    }

    private static TextCommandResult HandleShow(TextCommandCallingArgs args)
    {
        if (args.Caller.Entity?.Api is not ICoreServerAPI sapi || CallerPlayer(args) is not { } player)
            return TestOutput.Error("Must be run by an in-game player.");
        if (_network == null) return TestOutput.Error("Network not wired.");

        // Parser 0 is the code. "*" is let through with a null def and takes the whole-catalogue
        // branch below.
        string codeArg = (string)args.Parsers[0].GetValue();
        ConstellationDef def = ConstellationRegistry.Get(codeArg);
        if (def == null && codeArg != "*") return TestOutput.Error(
            $"Unknown constellation '{codeArg}'. Try /ra sky list");

        // Defaults: animated trace, and star style 0, which leaves the def's own glow setting in
        // charge.
        bool instant = false;
        int starStyle = 0;          // 0 = let the client use the def's starGlowBrightness

        // Options are order-independent so '/ra sky show * notrace lines' just works.
        string styleWord = "def";
        // Parsers 1 and 2 are scanned in turn. "notrace" sets instant mode, a style word sets the
        // style, and anything else aborts. A later style overrides an earlier one, so "dim full"
        // ends as full.
        for (int i = 1; i <= 2; i++)
        {
            string tok = (string)args.Parsers[i].GetValue();
            if (string.IsNullOrEmpty(tok)) continue;
            if (tok == "notrace") { instant = true; continue; }
            // Empty tokens are skipped above, so only a recognised word or -1 reaches this check.
            int styleValue = ParseStarStyle(tok);
            if (styleValue < 0)
                return TestOutput.Error($"Unknown option '{tok}'. Options: notrace, lines, dim, full.");
            starStyle = styleValue;
            styleWord = tok;
        }

        // Whole-catalogue reveal: every code except calibration, sorted ordinally, one packet per
        // shape.
        if (codeArg == "*")
        {
            var codes = ConstellationRegistry.All.Keys
                .Where(c => c != "calibration")
                .OrderBy(c => c, StringComparer.Ordinal)
                .ToList();
            if (codes.Count == 0) return TestOutput.Error("No constellation defs loaded.");

            // Animated shapes are staggered by CascadeStepMs (the third shape, i = 2, starts at
            // 1800 ms); instant mode sends them all with zero delay.
            for (int i = 0; i < codes.Count; i++)
            {
                // These packets carry no origin coordinates, unlike the single-shape reveal.
                _network.SendConstellationReveal(player, new ConstellationRevealPacket
                {
                    Code = codes[i],
                    Animate = !instant,
                    // No ground fx -- a whole-sky reveal is not the ritual moment.
                    WithGuideFx = false,
                    DelayMs = instant ? 0 : i * CascadeStepMs,
                    StarStyle = starStyle,
                });
            }
            return TestOutput.Success(
                $"Revealing all {codes.Count} constellations " +
                $"({(instant ? "instant" : "cascading traces")}, stars: {styleWord}): " +
                string.Join(", ", codes) + ". Clear with /ra sky hide *");
        }

        // Single shape: the origin is the player's position. Guide FX and the 7000 ms delay apply
        // only when animating; notrace sends a plain overlay at once.
        var pos = player.Entity.Pos;
        _network.SendConstellationReveal(player, new ConstellationRevealPacket
        {
            Code = codeArg,
            Animate = !instant,
            WithGuideFx = !instant,   // play the seated ground fx as the ritual moment
            DelayMs = instant ? 0 : 7000,
            OriginX = pos.X,
            OriginY = pos.Y,
            OriginZ = pos.Z,
            StarStyle = starStyle,
        });
        // Def is non-null on this path, because an unknown code returned earlier and "*" took the
        // branch above.
        return TestOutput.Success(
            $"Revealing '{codeArg}' ({(instant ? "instant" : "full sequence")}, " +
            $"stars: {styleWord}). " + SkyStatusLine(sapi, def, pos.Z));
    }

    private static TextCommandResult HandleTrace(TextCommandCallingArgs args)
    {
        // Needs only a player, not a server API, because nothing here reads the sky.
        if (CallerPlayer(args) is not { } player) return TestOutput.Error("Must be run by an in-game player.");
        if (_network == null) return TestOutput.Error("Network not wired.");

        string code = (string)args.Parsers[0].GetValue();
        if (ConstellationRegistry.Get(code) == null) return TestOutput.Error(
            $"Unknown constellation '{code}'. Try /ra sky list");

        // The style argument is optional; ParseStarStyle maps null or empty to FromDef, and an
        // unknown word gives -1.
        string styleWord = (string)args.Parsers[1].GetValue();
        int starStyle = ParseStarStyle(styleWord);   // null/"" -> 0 (def), words from the chat list
        if (starStyle < 0) return TestOutput.Error(
            $"Unknown style '{styleWord}'. Styles: lines, dim, full.");

        // Replay of the animation only: no delay, no guide FX and no origin.
        _network.SendConstellationReveal(player, new ConstellationRevealPacket
        {
            Code = code,
            Animate = true,
            WithGuideFx = false,
            DelayMs = 0,
            StarStyle = starStyle,
        });
        return TestOutput.Success($"Tracing '{code}' (stars: {(string.IsNullOrEmpty(styleWord) ? "def" : styleWord)}).");
    }

    /// <summary>Word -> StarStyle wire value; -1 = unknown word.</summary>
    private static int ParseStarStyle(string word) => word switch
    {
        null or "" => (int)StarStyle.FromDef,
        "lines" => (int)StarStyle.Lines,
        "dim" => (int)StarStyle.Dim,
        "full" => (int)StarStyle.Full,
        _ => -1,
    };

    private static TextCommandResult HandleHide(TextCommandCallingArgs args)
    {
        if (CallerPlayer(args) is not { } player) return TestOutput.Error("Must be run by an in-game player.");
        if (_network == null) return TestOutput.Error("Network not wired.");

        string code = (string)args.Parsers[0].GetValue();
        // "*" skips the registry check and goes out as the Code with Hide set.
        if (code != "*" && ConstellationRegistry.Get(code) == null) return TestOutput.Error(
            $"Unknown constellation '{code}'. Try /ra sky list");

        _network.SendConstellationReveal(player, new ConstellationRevealPacket { Code = code, Hide = true });
        return TestOutput.Success(code == "*" ? "Hiding all overlays." : $"Hiding '{code}'.");
    }

    private static TextCommandResult HandleMark(TextCommandCallingArgs args)
    {
        if (CallerPlayer(args) is not { } player) return TestOutput.Error("Must be run by an in-game player.");
        if (_network == null) return TestOutput.Error("Network not wired.");
        // Markers need the "calibration" def in the registry; without it nothing is sent.
        if (ConstellationRegistry.Get("calibration") == null)
            return TestOutput.Error("calibration.json not loaded.");

        // No trace animation: instant, indefinite, magenta -- unmistakably apart
        // from any real constellation.
        _network.SendConstellationReveal(player, new ConstellationRevealPacket
        {
            Code = "calibration",
            Animate = false,
            WithGuideFx = false,
            DelayMs = 0,
        });
        // The reply tells the caller how to judge the markers and how to clear them.
        return TestOutput.Success("Calibration markers on. Every magenta glow must sit exactly on a bright vanilla star " +
                                  "(check several times of night / latitudes). Clear with /ra sky hide calibration");
    }

    private static TextCommandResult HandleClearClouds(TextCommandCallingArgs args)
    {
        // Live weather, not the visual overlay: every loaded region is flipped to
        // clearsky + noevent, then the shared precipitation-removal routine runs and
        // the clients get an accelerated cloud melt.
        if (_sapi is not { } sapi)
            return TestOutput.Error("Server API unavailable.");
        // The network is needed for the cloud-melt broadcast at the end.
        if (_network == null)
            return TestOutput.Error("Network not wired.");

        // Falls back to 4 when the parser value is not an int, matching the declared default.
        int seconds = args.Parsers[0].GetValue() is int parsedSeconds ? parsedSeconds : 4;
        // Clamps to 1..30 seconds, e.g. 0 becomes 1 and 45 becomes 30.
        seconds = Math.Clamp(seconds, 1, 30);

        // Fetches the game's server weather system; a null result ends the command before any
        // region is touched.
        var weather = sapi.ModLoader.GetModSystem<Vintagestory.GameContent.WeatherSystemServer>(true);
        if (weather == null)
            return TestOutput.Error("WeatherSystemServer not available.");

        int regions = 0;
        bool patchOk = true;
        // Visits every entry in weatherSimByMapRegion, counting each one for the reply.
        foreach (var kvp in weather.weatherSimByMapRegion)
        {
            var sim = kvp.Value;
            // The &= collects failures, so a single region without a "clearsky" pattern makes
            // patchOk false while the loop still runs on through the remaining regions.
            patchOk &= sim.SetWeatherPattern("clearsky", true);
            sim.SetWeatherEvent("noevent", true);
            // Starts the newly set event if one exists.
            sim.CurWeatherEvent?.OnBeginUse();

            // Runs one 25 ms simulation tick at once so the new pattern and event take effect
            // without waiting for the next scheduled tick.
            sim.TickEvery25ms(0.025f);
            regions++;
        }
        if (!patchOk)
            return TestOutput.Error("clearsky pattern not found in weather configs (modded weather?).");

        // The anchor is the caller's block position, or the world's default spawn when run without
        // an entity, e.g. from the console.
        var anchor = args.Caller.Entity?.Pos.AsBlockPos ?? sapi.World.DefaultSpawnPosition.AsBlockPos;
        // Same precipitation-removal routine the sky-parting climax uses, so the manual
        // command and the in-ritual effect behave identically.
        SkyParting.BanishPrecipitation(sapi, weather, anchor, out string precipReport);

        // Broadcast to every player, not only the caller; duration is seconds × 1000, so the
        // default 4 gives 4000 ms.
        _network.BroadcastCloudMelt(new CloudMeltPacket
        {
            DurationMs = seconds * 1000,
        });
        return TestOutput.Success(
            $"Cleared {regions} weather region(s) to clearsky/noevent; clouds " +
            $"melting over ~{seconds}s (all players). {precipReport} Weather " +
            $"resumes naturally afterward.");
    }

    private static TextCommandResult HandleProbe(TextCommandCallingArgs args)
    {
        // No argument means "status".
        string action = (string)args.Parsers[0].GetValue();
        if (action == null) action = "status";

        // The probe instance comes from the mod system; without it every action errors, including
        // on and off.
        var probe = RenteVoModSystem.AstralProbe;
        if (probe == null) return TestOutput.Error("PoC probe not active (created in StartServerSide when DevMode is on).");

        switch (action)
        {
            // Enabled is a static on AstralPocPickupProbe, while the latch reset and count go
            // through the instance.
            case "on": AstralPocPickupProbe.Enabled = true; return TestOutput.Success("PoC gear-pickup probe: ON.");
            case "off": AstralPocPickupProbe.Enabled = false; return TestOutput.Success("PoC gear-pickup probe: OFF.");
            case "reset":
                // ResetLatch returns how many player latches it cleared, which is echoed back.
                int cleared = probe.ResetLatch();
                return TestOutput.Success($"PoC probe latch cleared for {cleared} player(s).");
            case "status":
                return TestOutput.Success(
                    $"PoC gear-pickup probe: {(AstralPocPickupProbe.Enabled ? "ON" : "OFF")}, " +
                    $"latched players: {probe.LatchedCount}. " +
                    "Trigger: pick up a temporal gear at night; reveals the best visible " +
                    "constellation from the 'temporal' pool (/ra sky pick temporal dry to preview the verdict).");
            // Any other word, including a different-case spelling, lands here with the usage text.
            default:
                return TestOutput.Error("Usage: /ra sky probe [on|off|reset|status]");
        }
    }
}
