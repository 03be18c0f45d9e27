using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace RenteVo.Config
{
    /// <summary>
    /// Per-player, client-only preferences (e.g. "don't pop up the idol commitment dialog").
    /// These live in their own mod-config file (rentevo-client.json) so they never
    /// sync between players or get written back by the server's config round-trips.
    /// </summary>
    public class RitualClientPrefs
    {
        /// <summary>
        /// This file sits apart from the server config, so nothing the server writes ever touches
        /// it.
        /// </summary>
        public const string FileName = "rentevo-client.json";

        /// <summary>When true, chiseling a complete ritual formation no longer pops up the
        /// "Commit this block to an idol?" dialog; the block stays purely decorative.</summary>
        [ConfigMeta(Label = "Suppress idol commitment popups",
            Description = "Never show the 'commit this block to an idol?' prompt; keep chiseled blocks decorative.",
            Category = "Idols")]
        public bool SuppressIdolSelectionPopups { get; set; }

        /// <summary>When true, a clue-stage advance flashes a black vignette (tunnel-vision beat).
        /// Discovery moments are the HEAVIEST effects, defaulted OFF.</summary>
        [ConfigMeta(Label = "Clue advancement vignette",
            Description = "Black tunnel-vision flash when a clue stage advances (heaviest effect; off by default).",
            Category = ConfigCategories.VfxVignettes)]
        public bool EnableClueAdvancementVignette { get; set; } = false;

        /// <summary>When true, the local player entering a ley-line field gets a green
        /// edge-glow. Discovery moments are the HEAVIEST effects, defaulted OFF.</summary>
        [ConfigMeta(Label = "Ley-line entry vignette",
            Description = "Green edge-glow when you enter an active ley-line zone.",
            Category = ConfigCategories.VfxVignettes)]
        public bool EnableLeyLineEntryVignette { get; set; } = false;

        /// <summary>Mastery level-up vignette (violet).</summary>
        [ConfigMeta(Label = "Mastery level-up vignette",
            Description = "Violet celebratory glow when a carving mastery tier increases.",
            Category = ConfigCategories.VfxVignettes)]
        public bool EnableMasteryLevelupVignette { get; set; } = true;

        /// <summary>Collapse the Ritual Grimoire's sidebar: hides it (so pages get the full width)
        /// and shows a small arrow button beside the tabs to expand it again. Per-player client
        /// pref; the same arrow button writes this file when toggled, so it survives a restart.
        /// Takes effect the next time the Grimoire opens.</summary>
        [ConfigMeta(Label = "Collapse Grimoire sidebar",
            Description = "Hide the Grimoire's left sidebar so pages get the full width; the arrow button by the tabs toggles this too.",
            Category = "Grimoire")]
        public bool GrimoireSidebarCollapsed { get; set; } = false;

        /// <summary>Render the Grimoire's reading text in the game's serif font (Lora) for a
        /// more tome-like page. Titles stay as-is. Per-player client pref. Takes effect the
        /// next time the Grimoire opens.</summary>
        [ConfigMeta(Label = "Grimoire serif text",
            Description = "Render the Grimoire's reading text in the game's serif font (Lora) for a more tome-like page. Titles stay as-is.",
            Category = "Grimoire")]
        public bool GrimoireSerifBody { get; set; } = false;

        /// <summary>Grimoire panel width as a PERCENT of the screen width (rest is backdrop), so
        /// higher resolutions get proportionally wider text. Range 38-60%; applies the next
        /// time the Grimoire opens. Default 38 reproduces the original 38% width exactly.</summary>
        [ConfigMeta(Label = "Grimoire width (% of screen)",
            Description = "How wide the Ritual Grimoire is, as a percent of your screen width. Applies the next time the Grimoire opens.",
            Min = 38, Max = 60, Step = 1, Category = "Grimoire")]
        public int GrimoireWidthPercent { get; set; } = 38;

        /// <summary>When true, sitting at an oar rows perfectly with NO timing input, producing
        /// the same thrust as a skilled manual rower. OFF by default (the default rowing
        /// experience stays skilled/manual).</summary>
        [ConfigMeta(Label = "Auto-row at oars",
            Description = "Accessibility: row perfectly just by sitting at an oar, with no timing input. Produces the same thrust as a skilled manual rower.",
            Category = ConfigCategories.Accessibility)]
        public bool AutoRowAtOars { get; set; } = false;

        /// <summary>Dormant idol placement preview (the ghost Body+Sail+Wheel assembly + facing
        /// ghost + live legality/orientation tint). ON by default.</summary>
        [ConfigMeta(Label = "Idol placement preview",
            Description = "Show a translucent preview of a Dormant idol assembly (oars, sails, ship's wheel) where it would land, tinted red when blocked and amber when an oar would face backwards.",
            Category = ConfigCategories.VfxGuides)]
        public bool DormantPlacementPreviewEnabled { get; set; } = true;

        public static RitualClientPrefs Load(ICoreClientAPI capi)
        {
            RitualClientPrefs prefs;
            try
            {
                // A null result, such as when the file does not exist yet, falls back to defaults.
                prefs = capi.LoadModConfig<RitualClientPrefs>(FileName) ?? new RitualClientPrefs();
            }
            catch (System.Exception ex)
            {
                // A corrupt or partially-written client JSON would otherwise throw and block mod load.
                capi.Logger.Warning(
                    "[RenteVo] Could not read {0} ({1}: {2}). Falling back to default client prefs; the file will be rewritten with defaults.",
                    FileName, ex.GetType().Name, ex.Message);
                // The corrupt file is overwritten with defaults by the Save call below, so its
                // contents are lost.
                prefs = new RitualClientPrefs();
            }
            // Re-save so any newly-added keys appear with their current values in the file
            prefs.Save(capi);
            return prefs;
        }

        public void Save(ICoreClientAPI capi)
        {
            try
            {
                // A failed write is only logged, so a player's change lasts this session but
                // reverts on the next load.
                capi.StoreModConfig(this, FileName);
            }
            catch (System.Exception ex)
            {
                // Preferences are cosmetic; a failed write shouldn't crash.
                capi.Logger.Warning(
                    "[RenteVo] Could not write {0} ({1}: {2}). The setting still applies for this session.",
                    FileName, ex.GetType().Name, ex.Message);
            }
        }
    }
}
