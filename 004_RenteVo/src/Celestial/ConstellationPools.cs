/*
 * Loads named lists of constellation codes from the mod's config asset and serves them by pool
 * code. LoadFromAssets filters each list against ConstellationRegistry, so the registry has to be
 * loaded first or every member is dropped. CelestialPicker.PickFromPool reads the result through
 * Get.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Vintagestory.API.Common;

namespace RenteVo.Celestial
{
    public sealed class ConstellationPoolsDoc
    {
        [JsonProperty("pools")]
        public Dictionary<string, List<string>> Pools { get; set; } = new();
    }
    public static class ConstellationPools
    {
        /// <summary>
        /// Keyed by exact pool code and replaced wholesale on every load.
        /// </summary>
        static Dictionary<string, List<string>> _pools = new(StringComparer.Ordinal);

        public static IReadOnlyDictionary<string, List<string>> All => _pools;

        /// <summary>
        /// Returns the stored list itself rather than a copy, or null for an unknown code.
        /// </summary>
        public static List<string> Get(string poolCode)
            => _pools.TryGetValue(poolCode, out var l) ? l : null;

        public static void LoadFromAssets(ICoreAPI api)
        {
            // Starting from a new map means a missing or unparsable file leaves no pools. On a
            // parse error, any pools added before the exception are kept.
            _pools = new Dictionary<string, List<string>>(StringComparer.Ordinal);

            var asset = api.Assets.TryGet(
                new AssetLocation("rentevo", "config/constellation-pools.json"), true);
            if (asset == null)
            {
                api.Logger.Warning(
                    "[RA Astral] config/constellation-pools.json not found -- alternate pools unavailable.");
                return;
            }

            try
            {
                var doc = asset.ToObject<ConstellationPoolsDoc>();
                foreach (var (poolCode, members) in doc.Pools)
                {
                    var kept = new List<string>();
                    foreach (var code in members)
                    {
                        if (ConstellationRegistry.Get(code) != null)
                            kept.Add(code);
                        else
                            api.Logger.Warning(
                                "[RA Astral] Pool '{0}' references unknown constellation '{1}' -- dropped.",
                                poolCode, code);
                    }
                    // A pool whose members are all unknown is left out entirely, so Get returns
                    // null for it rather than an empty list.
                    if (kept.Count > 0)
                        _pools[poolCode] = kept;
                    else
                        api.Logger.Warning("[RA Astral] Pool '{0}' has no valid members -- skipped.", poolCode);
                }
            }
            catch (Exception ex)
            {
                api.Logger.Warning("[RA Astral] Failed to parse constellation-pools.json: {0}", ex.Message);
                return;
            }

            api.Logger.Notification("[RA Astral] Loaded {0} constellation pool(s): {1}",
                _pools.Count, string.Join(", ", _pools.Keys));
        }
    }
}
