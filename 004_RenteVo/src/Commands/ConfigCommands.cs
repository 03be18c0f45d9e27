/*
 * Implements the /ra configset and configsave handlers, plus a full dump of config values. Config
 * fields are enumerated from the live config object into a sorted list and a case-insensitive path
 * map, which EnsureCaches rebuilds when the config instance changes; each handler that reads
 * fields calls it first. configset with no text lists the fields, with a field name shows that
 * field's value, and with a name and value parses and assigns it in memory. configsave writes the
 * whole object to the mod config file, and each configset outcome is also copied to the server
 * log.
 */
using System;
using System.Linq;
using System.Text;
using RenteVo.Config;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Commands
{
    public static class ConfigCommands
    {


        /// <summary>
        /// The sorted list and the path map are both derived from _cachedConfig and are valid only
        /// together with it.
        /// </summary>
        private static System.Collections.Generic.List<ConfigField> _sortedFields;
        private static System.Collections.Generic.Dictionary<string, ConfigField> _fieldsByPath;
        private static RitualConfig _cachedConfig;

        private const string ConfigFileName = "rentevo.json";


        /// <summary>
        /// Built from the config object held now, and again when a loaded world replaces it. Fields
        /// are sorted case-insensitively for listing, and the lookup is case-insensitive to match.
        /// </summary>
        private static void EnsureCaches()
        {
            // The comparison is by reference: the caches are rebuilt when Config points to a
            // different object, not when a field value changes.
            if (_sortedFields != null && _cachedConfig == RenteVoModSystem.Config) return;

            _cachedConfig = RenteVoModSystem.Config;
            _sortedFields = ConfigFieldModel.Enumerate(RenteVoModSystem.Config)
                .OrderBy(f => f.Path, System.StringComparer.OrdinalIgnoreCase)
                .ToList();
            _fieldsByPath = new System.Collections.Generic.Dictionary<string, ConfigField>(
                System.StringComparer.OrdinalIgnoreCase);
            foreach (var f in _sortedFields) _fieldsByPath[f.Path] = f;
        }

        public static TextCommandResult HandleConfigSet(TextCommandCallingArgs args)
        {
            var sapi = args.Caller.Entity?.Api as ICoreServerAPI;

            if (RenteVoModSystem.Config.VerboseLogging && sapi != null)
                sapi.Logger.Notification("[RA Totem] ConfigSet command invoked");

            EnsureCaches();

            // A missing argument is treated as empty text, which falls through to the listing.
            string raw = (args[0] as string ?? "").Trim();
            if (string.IsNullOrEmpty(raw))
            {
                var listing = ListAllFields();
                CommandLogHelper.DumpToServerLog(sapi, "configset", listing.StatusMessage);
                return listing;
            }

            // Splits on the first space only, so the value keeps its inner spaces: a.b 1 2 gives
            // field a.b and value 1 2.
            var parts = raw.Split(new[] { ' ' }, 2, System.StringSplitOptions.RemoveEmptyEntries);
            var fieldName = parts[0];

            // Lookup ignores case. On a miss, up to five field paths containing the typed text, in
            // sorted order, are offered as suggestions.
            if (!_fieldsByPath.TryGetValue(fieldName, out var field))
            {
                var suggestions = _sortedFields
                    .Where(f => f.Path.Contains(fieldName, System.StringComparison.OrdinalIgnoreCase))
                    .Select(f => f.Path)
                    .Take(5)
                    .ToList();

                string msg = $"Unknown config field '{fieldName}'.";
                if (suggestions.Count > 0)
                    msg += $" Did you mean: {string.Join(", ", suggestions)}?";

                CommandLogHelper.DumpToServerLog(sapi, "configset", msg);
                return TestOutput.Error(msg);
            }

            // A field name with no value is a read: it reports the path, type name and formatted
            // current value without changing anything.
            if (parts.Length == 1)
            {
                string curValue = ConfigValueParser.Format(field.Get());
                string summary = $"{field.Path} ({field.Type.Name}) = {curValue}";
                CommandLogHelper.DumpToServerLog(sapi, "configset", summary);
                return TestOutput.Success(summary);
            }

            var result = TrySetField(field, parts[1], sapi);
            CommandLogHelper.DumpToServerLog(sapi, "configset", result.StatusMessage);
            return result;
        }

        /// <summary>
        /// Produces the same per-field lines as the configset listing under a different header, and
        /// writes nothing to the server log.
        /// </summary>
        public static TextCommandResult DumpAllFields()
        {
            EnsureCaches();

            var sb = new StringBuilder();
            sb.AppendLine("[RenteVo] Current config:");
            sb.AppendLine();
            foreach (var f in _sortedFields)
            {
                sb.AppendLine($"  {f.Path,-48} = {ConfigValueParser.Format(f.Get())}");
            }
            return TestOutput.Success(sb.ToString());
        }

        public static TextCommandResult HandleConfigSave(TextCommandCallingArgs args)
        {
            // Requires a server API reached through the caller's entity; without it nothing is
            // written.
            if (args.Caller.Entity?.Api is not ICoreServerAPI sapi)
                return TestOutput.Error("configsave must run server-side (RitualConfig is server-owned).");

            try
            {
                // Serializes the whole current config object. Any exception is caught and reported
                // as both an error result and a log line.
                sapi.StoreModConfig(RenteVoModSystem.Config, ConfigFileName);
            }
            catch (System.Exception ex)
            {
                string err = $"Failed to write {ConfigFileName}: {ex.GetType().Name}: {ex.Message}";
                CommandLogHelper.DumpToServerLog(sapi, "configsave", err);
                return TestOutput.Error(err);
            }

            string ok = $"Saved current config to ModConfig/{ConfigFileName}. "
                      + "In-memory values are now the persisted defaults (survive world reload).";
            CommandLogHelper.DumpToServerLog(sapi, "configsave", ok);
            return TestOutput.Success(ok);
        }


        private static TextCommandResult ListAllFields()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Settable config fields (use: /ra configset <field> <value>):");
            sb.AppendLine();

            foreach (var f in _sortedFields)
                sb.AppendLine($"  {f.Path,-48} = {ConfigValueParser.Format(f.Get())}");
            return TestOutput.Success(sb.ToString());
        }



        /// <summary>
        /// Parses the text into the field's type and assigns it. A parse failure returns the
        /// parser's error and leaves the field unchanged. The change lives only in memory until
        /// configsave persists it.
        /// </summary>
        private static TextCommandResult TrySetField(ConfigField field, string valueStr, ICoreServerAPI sapi = null)
        {
            if (!ConfigValueParser.TryParse(field.Type, valueStr, out var parsed, out var parseError))
                return TestOutput.Error(parseError);

            // The old value is read before Set so the reply can show the value before and after
            // the change.
            var oldValue = field.Get();
            field.Set(parsed);

            var readBack = field.Get();
            string oldStr = ConfigValueParser.Format(oldValue);
            string parsedStr = ConfigValueParser.Format(parsed);

            if (RenteVoModSystem.Config.VerboseLogging && sapi != null)
                sapi.Logger.Notification($"[RA Totem] ConfigSet: {field.Path} changed {oldStr} -> {parsedStr} (in-memory)");
            return TestOutput.Success($"{field.Path}: {oldStr} -> {parsedStr}  (in-memory only, resets on world reload)");
        }
    }
}
