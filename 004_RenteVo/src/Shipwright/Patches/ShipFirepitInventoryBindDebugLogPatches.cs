/*
 * Helpers for a firepit inventory-binding trace, covering log path resolution, line appending and
 * sub-dimension parsing from an inventory id, all bound to a DiagFileLog that writes
 * firepit-invbind-debug.log.
 */
using System;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches;

public static class ShipFirepitInventoryBindDebugLogPatches
{
    internal static string? LogFilePath => DiagLog.ResolvedPath;

    internal static void EnsureLogFilePath(ICoreAPI? api)
        => DiagLog.EnsurePath(api);

    internal static void AppendLine(string line)
        => DiagLog.Append(null, line);

    /// <summary>
    /// Parses the same way as the deep-chain helper: x comes from the segment after the last dash
    /// before the second-to-last slash and z from after the last slash, and any malformed id
    /// returns false with subId 0.
    /// </summary>
    internal static bool TryParseSubDimFromInventoryId(string? inventoryId, out int subId)
    {
        subId = 0;
        if (string.IsNullOrEmpty(inventoryId)) return false;
        int lastSlash = inventoryId!.LastIndexOf('/');
        if (lastSlash < 1) return false;
        int prevSlash = inventoryId.LastIndexOf('/', lastSlash - 1);
        if (prevSlash < 1) return false;
        int prevDash = inventoryId.LastIndexOf('-', prevSlash - 1);
        if (prevDash < 0) return false;
        if (!int.TryParse(inventoryId.AsSpan(prevDash + 1, prevSlash - prevDash - 1), out int x)) return false;
        if (!int.TryParse(inventoryId.AsSpan(lastSlash + 1), out int z)) return false;
        subId = Dimensions.SubDimensionIdForPos(x, z);
        return true;
    }

    internal static readonly DiagFileLog DiagLog = new("firepit-invbind-debug.log", 200000);
}
