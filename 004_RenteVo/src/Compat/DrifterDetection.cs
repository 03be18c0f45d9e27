/*
 * Classifies an entity, or an entity code string, as drifter-like by a case-insensitive prefix
 * test on the code path.
 */
using System;
using System.Collections.Concurrent;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace RenteVo.Compat;

public static class DrifterDetection
{

    private static readonly string[] DrifterCodePrefixes = new[]
    {
        "drifter",
        "rustborn"
    };

    public static bool IsDrifterLike(Entity? entity)
    {
        var path = entity?.Code?.Path;
        if (path == null) return false;
        return MatchesAnyPrefix(path);
    }

    /// <summary>
    /// Strips any domain before the first colon, so "game:drifter-normal" is tested as
    /// "drifter-normal" and matches, while a bare path is tested as is. Null or empty input yields
    /// false.
    /// </summary>
    public static bool IsDrifterLike(string? codeOrPath)
    {
        if (string.IsNullOrEmpty(codeOrPath)) return false;
        int colon = codeOrPath.IndexOf(':');
        var path = colon >= 0 ? codeOrPath.Substring(colon + 1) : codeOrPath;
        return MatchesAnyPrefix(path);
    }

    private static bool MatchesAnyPrefix(string path)
    {
        for (int i = 0; i < DrifterCodePrefixes.Length; i++)
        {
            if (path.StartsWith(DrifterCodePrefixes[i], StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
