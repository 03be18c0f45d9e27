/*
 * Builds a text report of every ward zone held by ProtectedZoneRegistry. It starts with a header
 * giving the total and a per-kind tally, then writes one block per zone, sorted by Id, with its
 * geometry and grace status. Grace time is measured against the current calendar hour. The
 * finished report is written to the server log and also returned to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Commands
{
    public static class IdolZonesCommands
    {
        /// <summary>
        /// <c>/ra idol zones</c> -- debug listing of every registered zone in the
        /// <see cref="ProtectedZoneRegistry"/> with its geometry (centroid / half extents /
        /// inner side / corners) and grace status.
        /// </summary>
        public static TextCommandResult HandleZones(TextCommandCallingArgs args)
        {
            var sapi = args.Caller.Entity?.Api as ICoreServerAPI;
            if (sapi == null) return TextCommandResult.Error("Server API unavailable.");

            var registry = sapi.ModLoader.GetModSystem<ProtectedZoneRegistry>(true);
            if (registry == null)
                return TextCommandResult.Error("ProtectedZoneRegistry ModSystem is not loaded.");

            if (registry.ZoneCount == 0)
                return TextCommandResult.Success("No ward zones are registered.");

            var sb = new StringBuilder();
            var byKind = new Dictionary<ZoneKind, int>();
            foreach (var z in registry.AllZones)
            {
                // TryGetValue leaves cur at 0 for a kind not seen yet, so the first zone of a kind
                // stores 1 and later ones increment it.
                byKind.TryGetValue(z.Kind, out int cur);
                byKind[z.Kind] = cur + 1;
            }
            sb.Append($"Zones ({registry.ZoneCount}");
            if (byKind.Count > 0)
            {
                sb.Append(" -- ");
                bool first = true;
                // Ordering by the enum key keeps the tally in a stable order, so repeated runs
                // print kinds the same way.
                foreach (var kv in byKind.OrderBy(kv => kv.Key))
                {
                    if (!first) sb.Append(", ");
                    sb.Append($"{kv.Key}={kv.Value}");
                    first = false;
                }
            }
            sb.Append("):\n");

            double calendarHours = sapi.World.Calendar.TotalHours;

            // ToList snapshots the sorted zones before the report loop walks them.
            foreach (var zone in registry.AllZones.OrderBy(z => z.Id).ToList())
            {
                sb.Append($"  #{zone.Id} kind={zone.Kind} template={zone.TemplateId} tier={zone.FormationTier}\n");
                sb.Append($"    centroid=({zone.CentroidX},{zone.CentroidY},{zone.CentroidZ}) ");
                sb.Append($"half=(X={zone.HalfExtentXZ},Y={zone.HalfExtentY},Z={zone.EffectiveHalfExtentZ}) ");
                sb.Append($"inner={zone.InnerSide}\n");
                sb.Append($"    corners=");
                // CornerCoords is a flat list read as x,y,z triples. The i + 2 bound drops an
                // incomplete tail: with 7 entries, two corners print and the last value is
                // ignored.
                for (int i = 0; i + 2 < zone.CornerCoords.Count; i += 3)
                    sb.Append($"({zone.CornerCoords[i]},{zone.CornerCoords[i + 1]},{zone.CornerCoords[i + 2]}) ");
                sb.Append('\n');
                if (zone.GracePeriodExpiryHour is double expiry)
                {
                    // Not clamped, so a grace period that has already passed shows a negative
                    // remaining value.
                    double remaining = expiry - calendarHours;
                    sb.Append($"    status=GRACE remaining={remaining:F2}h until hour={expiry:F2}\n");
                }
                else
                {
                    sb.Append($"    status=INTACT\n");
                }
            }

            // TrimEnd removes the trailing newline left by the last zone block.
            string result = sb.ToString().TrimEnd();
            CommandLogHelper.DumpToServerLog(sapi, "idol/zones", result);
            return TextCommandResult.Success(result);
        }
    }
}
