using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace RenteVo.Idol
{
    /// <summary>
    /// Data-driven friendly display names for block variant codes, loaded from
    /// config/materialnames.json. Unknown codes fall back to the bare code
    /// after the domain colon.
    /// </summary>
    public static class MaterialDisplayNames
    {
        private const string ASSET_PATH = "config/materialnames.json";
        /// <summary>
        /// Lookups ignore case; the field is replaced whole by Load rather than changed in place.
        /// </summary>
        private static Dictionary<string, string> _names = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Loads materialnames.json and replaces the name table. Keys starting
        /// with "__" and empty entries are skipped.
        /// </summary>
        public static void Load(ICoreAPI api)
        {
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The asset is loaded from the mod's own domain and not from game.
                var asset  = api.Assets.TryGet(new AssetLocation("rentevo", ASSET_PATH), true);
                var loaded = asset?.ToObject<Dictionary<string, string>>();
                if (loaded != null)
                {
                    foreach (var kvp in loaded)
                    {
                        // Keys starting with "__" act as comment entries in the JSON and are never
                        // used as names.
                        if (string.IsNullOrEmpty(kvp.Key) || kvp.Key.StartsWith("__", StringComparison.Ordinal)) continue;
                        if (string.IsNullOrEmpty(kvp.Value)) continue;

                        names[kvp.Key] = kvp.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                api.Logger.Warning("[RenteVo] Failed to load {0}: {1} -- material names fall back to technical codes.",
                    ASSET_PATH, ex.Message);
            }

            // The new table is built apart and swapped in at the end, so a failed load leaves an
            // empty table rather than a half-filled one.
            _names = names;
            api.Logger.Debug("[RenteVo] Loaded {0} material display name(s).", names.Count);
        }

        /// <summary>
        /// Return the friendly display label for a material block
        /// code. Falls back to the code with the domain stripped if no
        /// label is declared, so a missing entry reads as "marble-blue"
        /// instead of "game:marble-blue".
        /// If the code has no colon it is returned as-is.
        /// </summary>
        public static string Resolve(string rawAssetCode)
        {
            if (string.IsNullOrEmpty(rawAssetCode)) return "";

            // Normalise first so orientation and finish variants collapse
            // with their parent material.
            var normalised = MaterialNormalization.Normalize(rawAssetCode);

            // Lookups use the normalised code, so JSON keys must be given in their normalised form
            // to match.
            if (_names.TryGetValue(normalised, out var friendly)) return friendly;

            // Fall back to bare code without domain so unmapped materials read
            // cleanly ("marble-blue" not "game:marble-blue").
            int colon = normalised.IndexOf(':');
            // A trailing colon, as in "game:", leaves the code unchanged rather than returning an
            // empty string.
            if (colon >= 0 && colon + 1 < normalised.Length) return normalised.Substring(colon + 1);
            return normalised;
        }
    }
}
