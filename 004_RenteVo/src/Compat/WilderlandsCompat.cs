namespace RenteVo.Compat
{
    using System;
    using RenteVo.Config;
    using Vintagestory.API.Server;

    /// <summary>
    /// Wilderlands Rustbound clue-economy compatibility.
    ///
    /// When the Wilderlands Rustbound mod is detected, this module re-tunes RA's own config
    /// values in memory.
    ///
    /// Contract:
    /// -- Only runs when the "wrustbound" ModId is enabled (detected via
    ///    api.ModLoader.IsModEnabled("wrustbound")). A no-op in a vanilla-only world.
    /// -- Respects user overrides: only MODIFY a config field whose value still matches RA's compiled-in
    ///    default. If a user has hand-tuned their own value, leave it alone.
    /// -- Specifically: BlueprintDropChance from its default to 1.0; and 'metal-scraps' added to
    ///    DrifterLootExtraQualifyingDropCodes if not already present.
    /// </summary>
    public static class WilderlandsCompat
    {
        public const string ModId = "wrustbound";

        public static void ApplyIfPresent(ICoreServerAPI sapi, RitualConfig config)
        {
            // In a world without the mod, the config is left exactly as it was.
            if (!sapi.ModLoader.IsModEnabled(ModId)) return;

            // A fresh RitualConfig supplies the compiled-in defaults that the current values are
            // compared against.
            var defaults = new RitualConfig();

            string blueprintLine = MaybeOverride(
                currentValue:  config.BlueprintDropChance,
                defaultValue:  defaults.BlueprintDropChance,
                newValue:      1.00f,
                assign:        v => config.BlueprintDropChance = v,
                fieldName:     "BlueprintDropChance");

            // Edits the config's list in place; the drop-code change is not gated on defaults, so
            // it applies even to a hand-edited list.
            string scrapsLine = MaybeAddDropCode(
                config.DrifterLootExtraQualifyingDropCodes,
                "metal-scraps");

            sapi.Logger.Notification(
                "[RenteVo] Wilderlands Rustbound detected -- " +
                "clue-economy compat applied: " + blueprintLine + "; " + scrapsLine + ".");
        }

        // Returns a short log fragment describing what happened with this single config field, for the
        // one-line announce at the call site. Returns the "user override" piece if the user already
        // hand-tuned this field, so the operator sees WHY the line is what it is.
        private static string MaybeOverride(
            float currentValue, float defaultValue, float newValue,
            System.Action<float> assign, string fieldName)
        {
            // Exact float equality: a user value that only differs in rounding from the default
            // counts as an override.
            if (currentValue == defaultValue)
            {
                assign(newValue);
                return $"{fieldName} {defaultValue} -> {newValue}";
            }
            return $"{fieldName} {currentValue} (user override, leaving as-is)";
        }

        private static string MaybeAddDropCode(System.Collections.Generic.List<string> list, string entry)
        {
            for (int i = 0; i < list.Count; i++)
            {
                // Case-insensitive, so "Metal-Scraps" already present blocks adding a duplicate.
                if (string.Equals(list[i], entry, StringComparison.OrdinalIgnoreCase))
                {
                    return $"DrifterLootExtraQualifyingDropCodes already includes '{entry}' (no change)";
                }
            }
            list.Add(entry);
            return $"DrifterLootExtraQualifyingDropCodes += '{entry}'";
        }
    }
}
