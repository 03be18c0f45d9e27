/*
 * Developer commands that report on the calling player's Spirit Journey and edit its configuration
 * while the server runs. The evaluate and conditions handlers take the manager, totem and stage
 * index from SpiritJourneyTestCommands helpers. They get the stage rules from StageDefinition and
 * turn them into a text report. The env handler only prints the context snapshot that
 * SpiritJourneyEvaluator builds for the player. The configset handler reads and writes the live
 * SpiritJourneyConfig instance through a cached, sorted list of its public properties.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using RenteVo.Systems;
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using RenteVo.Config;
using RenteVo.Totem;
using RenteVo.Systems.Probes;
using RenteVo.Systems.Probes.SpiritJourney;

namespace RenteVo.Commands {
    /// <summary>
    /// Diagnostic/developer subcommands for the multi-stage Spirit Journey:
    /// /ra sj evaluate, /ra sj conditions, /ra sj env, /ra sj configset.
    /// </summary>
    public static class SpiritJourneyDiagnosticCommands
    {
        /// <summary>The stage as its probe defines it (damage conditions, dimmers), else as the factory does.</summary>
        private static JourneyStageDefinition StageDefinition(string totem, int stageNum)
        {
            // Probes for a totem are registered under the key "<totem>-journey"; their StageNumber
            // is the zero-based stage index, the same index the handlers pass in.
            var probes = RenteVoModSystem.ProbeManager?.GetProbes(totem + "-journey");
            var probe = probes?.OfType<SpiritJourneyStateProbe>().FirstOrDefault(p => p.StageNumber == stageNum);
            // If the probe manager is null, no probe matches, or the matching probe returns null,
            // the factory definition is used.
            return probe?.BuildStageDefinition() ?? SpiritJourneyDefinitionFactory.BuildStageDefinition(totem, stageNum);
        }

        // ─── /ra sj evaluate ──────────────────────────────────────────────────

        public static TextCommandResult HandleEvaluate(TextCommandCallingArgs args)
        {
            // Evaluate needs the server world to sample the environment, so a caller with no
            // entity fails here.
            var sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi == null) return CommandFeedback.Err(args, "Server API unavailable.", "sj/evaluate");

            var player = args.Caller.Player as IServerPlayer;
            if (player == null) return CommandFeedback.Err(args, "Must be run by a player.", "sj/evaluate");

            var manager = SpiritJourneyTestCommands.GetManager(args, "sj/evaluate", out var err);
            if (manager == null) return err;

            string totem = SpiritJourneyTestCommands.ResolveTotem(args, 0, out var totemErr);
            if (totem == null) return totemErr;

            // The returned value is a zero-based index; reports show it plus one, so index 0 is
            // printed as "Stage 1".
            int stageNum = SpiritJourneyTestCommands.ResolveStageArg(args, 1, manager, player.PlayerUID, totem, out var stageErr);
            if (stageErr != null) return stageErr;

            var stageDef = StageDefinition(totem, stageNum);
            var playerRef = player.Entity;
            if (playerRef == null) return CommandFeedback.Err(args, "Player entity not found.", "sj/evaluate");

            // Checks each condition of the stage against the player's current surroundings; the
            // result lists one entry per condition plus the aggregate AllPassed and Failures.
            var evalResult = SpiritJourneyEvaluator.Evaluate(playerRef, sapi.World, stageDef);

            var req = new StringBuilder();
            req.AppendLine($"=== {totem} Stage {stageNum + 1} Evaluation ===");

            // A stage with no conditions is gated only by its action, so the pass/fail summary is
            // skipped.
            if (evalResult.Results.Count == 0)
            {
                req.AppendLine("  (no environmental conditions -- action-only stage)");
                req.AppendLine("  All conditions trivially pass.");
            }
            else
            {
                foreach (var cr in evalResult.Results)
                {
                    // The failure detail is appended only when the condition supplied one, e.g.
                    // "[FAIL] label -- detail".
                    if (cr.Passed)
                        req.AppendLine($"  [PASS] {cr.ConditionLabel}");
                    else
                        req.AppendLine($"  [FAIL] {cr.ConditionLabel}" +
                                       (cr.FailureDetail != null ? $" -- {cr.FailureDetail}" : ""));
                }
                req.AppendLine();
                req.AppendLine(evalResult.AllPassed
                    ? "  >> ALL CONDITIONS MET <<"
                    : $"  >> {evalResult.Failures.Count} condition(s) failing <<");
            }

            // Find the action condition text from the probe
            var probeMgr = RenteVoModSystem.ProbeManager;
            if (probeMgr != null)
            {
                string mapKey = totem + "-journey";
                var probes = probeMgr.GetProbes(mapKey);
                for (int i = 0; i < probes.Count; i++)
                {
                    // This is the same probe lookup StageDefinition performs, repeated here to
                    // reach the probe's test recipe for the stage.
                    if (probes[i] is SpiritJourneyStateProbe sjStateForTest && sjStateForTest.StageNumber == stageNum)
                    {
                        string testRecipe = sjStateForTest.GetTestRecipe();
                        if (!string.IsNullOrEmpty(testRecipe))
                        {
                            req.AppendLine();
                            req.AppendLine($"  Action required: {testRecipe}");
                        }
                        // Stops at the first probe matching the stage even when its recipe is
                        // empty, so at most one "Action required" line is printed.
                        break;
                    }
                }
            }

            return CommandFeedback.Ok(args, req.ToString(), "sj/evaluate");
        }

        // ─── /ra sj conditions ────────────────────────────────────────────────

        public static TextCommandResult HandleConditions(TextCommandCallingArgs args)
        {
            var player = args.Caller.Player as IServerPlayer;
            if (player == null) return CommandFeedback.Err(args, "Must be run by a player.", "sj/conditions");

            var manager = SpiritJourneyTestCommands.GetManager(args, "sj/conditions", out var err);
            if (manager == null) return err;

            string totem = SpiritJourneyTestCommands.ResolveTotem(args, 0, out var totemErr);
            if (totem == null) return totemErr;

            int stageNum = SpiritJourneyTestCommands.ResolveStageArg(args, 1, manager, player.PlayerUID, totem, out var stageErr);
            if (stageErr != null) return stageErr;

            var sb = new StringBuilder();
            sb.AppendLine($"=== {totem} Stage {stageNum + 1} Conditions ===");

            // Each condition is evaluated against an empty context only to obtain its label; the
            // pass/fail outcome is discarded, so this listing does not depend on where the player
            // stands.
            var conditions = StageDefinition(totem, stageNum).Conditions
                .Select(c => c.Evaluate(new JourneyEvalContext()).ConditionLabel).ToList();
            if (conditions.Count == 0)
            {
                sb.AppendLine("  (no environmental conditions -- action-only stage)");
            }
            else
            {
                for (int i = 0; i < conditions.Count; i++)
                    sb.AppendLine($"  {i + 1}. {conditions[i]}");
            }

            return CommandFeedback.Ok(args, sb.ToString(), "sj/conditions");
        }

        // ─── /ra sj env ───────────────────────────────────────────────────────

        public static TextCommandResult HandleEnv(TextCommandCallingArgs args)
        {
            var sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi == null) return CommandFeedback.Err(args, "Server API unavailable.", "sj/env");

            var player = args.Caller.Player as IServerPlayer;
            if (player == null) return CommandFeedback.Err(args, "Must be run by a player.", "sj/env");

            var playerEntity = player.Entity;
            if (playerEntity == null) return CommandFeedback.Err(args, "Player entity not found.", "sj/env");

            // Builds the same context the evaluator uses, so the values shown here are the inputs
            // that evaluate's conditions are checked against.
            var ctx = SpiritJourneyEvaluator.BuildContext(playerEntity, sapi.World);

            var env = new StringBuilder();
            var pos = ctx.PlayerPos;
            env.AppendLine($"=== Environment Snapshot at ({pos.X:F0}, {pos.Y:F0}, {pos.Z:F0}) ===");
            // The "+0;-0" format always prints a sign: 12 becomes "+12", -5 becomes "-5", and zero
            // uses the first section, giving "+0".
            env.AppendLine($"  Altitude: {ctx.AltitudeAboveSeaLevel:+0;-0} from sea level " +
                           $"(Y={pos.Y:F0}, sea={ctx.SeaLevel})");
            env.AppendLine($"  Temperature: {ctx.Temperature:F1}°C");
            env.AppendLine($"  Forest density: {ctx.ForestDensity:F2}");
            env.AppendLine($"  Rainfall (worldgen, static): {ctx.Rainfall:F2}");
            env.AppendLine($"  Geologic activity: {ctx.GeologicActivity:F2}");
            env.AppendLine($"  Wind speed: {ctx.WindSpeed:F2} " +
                           $"(vector: {ctx.WindVector.X:F2}, {ctx.WindVector.Y:F2}, {ctx.WindVector.Z:F2})");
            // A sun light level of 0 means no sky light reaches the block; any other value is
            // reported as open to the sky.
            env.AppendLine($"  Sun light (sky reach): {ctx.SunLightLevel}" +
                           (ctx.SunLightLevel == 0 ? " (sealed)" : " (sky reaches here)"));
            env.AppendLine($"  Block light (lamps/torches): {ctx.BlockLightLevel}");
            // Intensities below 0.01 are labelled clear, so tiny residual values still read as no
            // precipitation.
            env.AppendLine($"  Precipitation (live): {ctx.PrecipitationIntensity:F2}" +
                           (ctx.PrecipitationIntensity < 0.01 ? " (clear)" : ""));
            env.AppendLine($"  Temporal storm: {(ctx.IsTemporalStormActive ? "YES" : "NO")}" +
                           (ctx.IsTemporalStormActive ? $" (strength: {ctx.TemporalStormStrength:F2})" : ""));
            env.AppendLine("  ----");
            // Splits the fractional hour into clock form: 14.75 gives "14" from the cast and (0.75
            // * 60) = 45 minutes, printed "14:45 (hour 14.75)".
            env.AppendLine($"  Time of day: {(int)ctx.HourOfDay:D2}:{(int)((ctx.HourOfDay % 1f) * 60):D2} " +
                           $"(hour {ctx.HourOfDay:F2})");
            env.AppendLine($"  Moon phase: {SpiritJourneyTestCommands.MoonPhaseName(ctx.MoonPhase)}");
            env.AppendLine($"  Season: {ctx.Season}");
            env.AppendLine("  ----");
            env.AppendLine($"  Player yaw: {ctx.PlayerYaw:F2} rad");
            env.AppendLine($"  Sitting: {(ctx.IsSitting ? "YES" : "NO")}");
            env.AppendLine($"  Held item: {ctx.HeldItemCode ?? "(empty)"}" +
                           (ctx.HeldItemFirstCode != null ? $" (first code: {ctx.HeldItemFirstCode})" : ""));
            env.AppendLine("  ----");
            // double.MaxValue is the context's marker for no structure found, so only real
            // distances are printed.
            if (ctx.NearestStructureDistance < double.MaxValue)
                env.AppendLine($"  Nearest structure: {ctx.NearestStructureDistance:F0} blocks" +
                               (ctx.NearestStructureCode != null ? $" ({ctx.NearestStructureCode})" : ""));
            else
                env.AppendLine("  Nearest structure: none in map region");

            return CommandFeedback.Ok(args, env.ToString(), "sj/env");
        }

        // ─── /ra sj configset ─────────────────────────────────────────────────

        private static PropertyInfo[] _sjConfigProps;

        public static TextCommandResult HandleConfigSet(TextCommandCallingArgs args)
        {
            var sjConfig = RenteVoModSystem.Config?.SpiritJourney;
            if (sjConfig == null)
                return CommandFeedback.Err(args, "SpiritJourneyConfig is not initialized.", "sj/configset");

            // The reflected property list is built once and kept in a static field for later
            // calls, since the property set of the type does not change at runtime.
            if (_sjConfigProps == null)
            {
                _sjConfigProps = typeof(SpiritJourneyConfig).GetProperties(
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                // Ordinal sorting by name keeps the listing and the suggestion order stable
                // between calls.
                System.Array.Sort(_sjConfigProps, (a, b) => string.Compare(a.Name, b.Name, StringComparison.Ordinal));
            }

            // Both arguments are optional strings; trimming lets " Foo " match a property, and
            // null or empty values pick the list or read-only branches below.
            string field = (args.Parsers[0].GetValue() as string)?.Trim();
            string valueArg = (args.Parsers[1].GetValue() as string)?.Trim();

            // With no field name, every property is listed with its type name and current value.
            if (string.IsNullOrEmpty(field))
            {
                var sb = new StringBuilder();
                sb.AppendLine("SpiritJourneyConfig fields:");
                foreach (var p in _sjConfigProps)
                {
                    var val = p.GetValue(sjConfig);
                    sb.AppendLine($"  {p.Name} ({p.PropertyType.Name}) = {val}");
                }
                return CommandFeedback.Ok(args, sb.ToString(), "sj/configset");
            }

            PropertyInfo matched = null;
            foreach (var p in _sjConfigProps)
            {
                // Matching is exact but case-insensitive, so "hinttier1hours" finds
                // HintTier1Hours.
                if (string.Equals(p.Name, field, StringComparison.OrdinalIgnoreCase))
                {
                    matched = p;
                    break;
                }
            }
            if (matched == null)
            {
                var similar = new StringBuilder();
                // On no exact match, any property whose name contains the input (case-insensitive)
                // is offered, comma-separated; for instance "tier" lists every property with
                // "tier" in its name.
                foreach (var p in _sjConfigProps)
                {
                    if (p.Name.IndexOf(field, StringComparison.OrdinalIgnoreCase) >= 0)
                        similar.Append(similar.Length > 0 ? ", " : "").Append(p.Name);
                }
                return CommandFeedback.Err(args,
                    $"Unknown config field '{field}'." +
                    (similar.Length > 0 ? $" Did you mean: {similar}?" : " Run /ra sj configset with no args to list all."),
                    "sj/configset");
            }

            // A field with no value only reports its current value and changes nothing.
            if (string.IsNullOrEmpty(valueArg))
            {
                var current = matched.GetValue(sjConfig);
                return CommandFeedback.Ok(args, $"{matched.Name} ({matched.PropertyType.Name}) = {current}", "sj/configset");
            }

            // The old value is read before parsing so the confirmation can show "old -> new".
            var oldValue = matched.GetValue(sjConfig);
            object parsed;
            try
            {
                // Numbers are parsed with the invariant culture, so decimals need a dot ("0.5",
                // not "0,5"); bool.Parse accepts only "true" or "false", in any letter case.
                if (matched.PropertyType == typeof(bool))
                    parsed = bool.Parse(valueArg);
                else if (matched.PropertyType == typeof(int))
                    parsed = int.Parse(valueArg, CultureInfo.InvariantCulture);
                else if (matched.PropertyType == typeof(float))
                    parsed = float.Parse(valueArg, CultureInfo.InvariantCulture);
                else if (matched.PropertyType == typeof(double))
                    parsed = double.Parse(valueArg, CultureInfo.InvariantCulture);
                else if (matched.PropertyType == typeof(string))
                    parsed = valueArg;
                else
                    return CommandFeedback.Err(args,
                        $"Unsupported type '{matched.PropertyType.Name}' for field '{matched.Name}'.",
                        "sj/configset");
            }
            catch (FormatException)
            {
                return CommandFeedback.Err(args,
                    $"Cannot parse '{valueArg}' as {matched.PropertyType.Name}.", "sj/configset");
            }

            // Writes directly onto the shared config object, so every reader of
            // RenteVoModSystem.Config sees the new value at once.
            matched.SetValue(sjConfig, parsed);
            return CommandFeedback.Ok(args,
                $"{matched.Name}: {oldValue} -> {parsed} " +
                "(in-memory only, resets on world reload)",
                "sj/configset");
        }
    }
}
