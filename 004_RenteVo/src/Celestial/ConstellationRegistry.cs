/*
 * Loads constellation definitions from the rentevo config file into a dictionary keyed by code
 * with ordinal, case-sensitive matching. Each def's edges are checked against its star list, and
 * Finish runs on the def so its centre and spread are ready before any use.
 * ConstellationRecipes.LoadFromAssets checks recipe codes through Get, so it depends on this load
 * running first.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Vintagestory.API.Common;

namespace RenteVo.Celestial
{
    public sealed class ConstellationsDoc
    {
        [JsonProperty("constellations")]
        public List<ConstellationDef> Constellations { get; set; } = new();
    }

    /// <summary>
    /// The constellation definitions from config/constellations.json, by code. Loaded on each side;
    /// a def with no stars or an edge naming a missing star is dropped with a warning.
    /// </summary>
    public static class ConstellationRegistry
    {
        /// <summary>
        /// Replaced with a new dictionary on each load; Get returns null for a null or unknown
        /// code.
        /// </summary>
        static Dictionary<string, ConstellationDef> _defs = new(StringComparer.Ordinal);

        public static IReadOnlyDictionary<string, ConstellationDef> All => _defs;

        public static ConstellationDef Get(string code)
            => code != null && _defs.TryGetValue(code, out var d) ? d : null;

        public static void LoadFromAssets(ICoreAPI api)
        {
            _defs = new Dictionary<string, ConstellationDef>(StringComparer.Ordinal);
            var asset = api.Assets.TryGet(new AssetLocation("rentevo", "config/constellations.json"), true);
            if (asset == null)
            {
                api.Logger.Warning("[RA Astral] config/constellations.json not found -- no constellations in the sky.");
                return;
            }
            try
            {
                foreach (var def in asset.ToObject<ConstellationsDoc>().Constellations)
                {
                    // Each edge must be exactly two star indices within range, e.g. with 3 stars
                    // both [0,3] and [1] drop the whole def.
                    if (string.IsNullOrEmpty(def?.Code) || def.Stars.Count == 0
                        || def.Edges.Exists(e => e.Length != 2 || e[0] < 0 || e[1] < 0 || e[0] >= def.Stars.Count || e[1] >= def.Stars.Count))
                    {
                        api.Logger.Warning("[RA Astral] Constellation '{0}' has no stars or a bad edge -- dropped.", def?.Code);
                        continue;
                    }
                    def.Finish();
                    // A later def with the same code overwrites the earlier one.
                    _defs[def.Code] = def;
                }
            }
            catch (Exception ex)
            {
                api.Logger.Warning("[RA Astral] Failed to parse constellations.json: {0}", ex.Message);
                // Defs stored before the exception stay in the new dictionary.
                return;
            }
            api.Logger.Notification("[RA Astral] Loaded {0} constellation(s).", _defs.Count);
        }
    }
}
