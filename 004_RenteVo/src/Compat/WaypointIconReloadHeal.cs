namespace RenteVo.Compat
{
    using System;
    using System.Text.RegularExpressions;
    using Cairo;
    using Vintagestory.API.Client;
    using Vintagestory.API.Common;
    using Vintagestory.API.MathTools;
    using Vintagestory.API.Util;

    /// <summary>
    /// Heal RA's world-map waypoint icons after a texture reload.
    ///
    /// Instead of removing the CustomIcons entries on reload (which left the vanilla waypoint
    /// icon picker looking up entries that no longer existed), every ReloadTextures pass walks
    /// the freshly loaded world-map icon assets, derives the icon code
    /// ("wp" + UcFirst(name without extension and numeric prefix)), and replaces the renderer
    /// with one that captures the new asset reference.
    /// </summary>
    public static class WaypointIconReloadHeal
    {
        private static ICoreClientAPI? capi;
        private static Action? onReloadTextures;

        public static void Install(ICoreClientAPI api)
        {
            // capi doubles as the installed flag; a second Install with another api is ignored.
            if (capi != null) return;            // already installed
            capi = api;
            onReloadTextures = HealWaypointCustomIcons;
            capi.Event.ReloadTextures += onReloadTextures;
        }

        public static void Uninstall()
        {
            if (capi == null) return;
            // Unsubscribes the same delegate instance that was added, so the handler really
            // detaches.
            capi.Event.ReloadTextures -= onReloadTextures!;
            onReloadTextures = null;
            capi = null;
        }

        private static void HealWaypointCustomIcons()
        {
            var api = capi;
            if (api == null) return;

            try
            {
                var icons = api.Assets.GetMany("textures/icons/worldmap/");
                int healed = 0;

                foreach (var icon in icons)
                {
                    int dot = icon.Name.IndexOf('.');
                    // A name with no dot, or one starting with a dot, yields no code and is
                    // skipped.
                    if (dot <= 0) continue;

                    string raw = icon.Name[..dot];
                    // Strips every digits-then-hyphen run. Example: "12-camp.svg" becomes "camp",
                    // giving the code "wpCamp".
                    raw = Regex.Replace(raw, @"\d+\-", "");
                    if (raw.Length == 0) continue;

                    // Each renderer captures its own asset, not the shared loop variable.
                    var captured = icon;
                    // Indexer assignment replaces any existing entry under the same code instead
                    // of adding a duplicate.
                    api.Gui.Icons.CustomIcons["wp" + StringUtil.UcFirst(raw)] = (Context ctx, int x, int y, float w, float h, double[] rgba) =>
                    {
                        // Re-resolve at draw time: if the asset's data is gone, fall back to a
                        // fresh Assets.TryGet by location so the picker never draws a freed asset.
                        var asset = captured;
                        if (asset?.Data == null) asset = api.Assets.TryGet(captured.Location);
                        // Nothing is drawn when neither the captured nor the re-fetched asset has
                        // data.
                        if (asset?.Data == null) return;

                        int color = ColorUtil.ColorFromRgba(rgba);
                        api.Gui.DrawSvg(asset, ctx.GetTarget() as ImageSurface, ctx.Matrix,
                                         x, y, (int)w, (int)h, color);
                    };
                    healed++;
                }

                // Only counts how many renderers were replaced; zero icons logs nothing.
                if (healed > 0)
                    api.Logger.Notification("[RenteVo] CP-10: re-pointed {0} world-map waypoint icon renderer(s) at freshly loaded assets after a texture reload.", healed);
            }
            catch (Exception ex)
            {
                api.Logger.Warning("[RenteVo] CP-10 waypoint-icon reload heal failed (non-fatal; the vanilla picker may crash on stale icons if an asset reload occurred): {0}", ex);
            }
        }
    }
}
