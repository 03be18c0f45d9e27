using System;
using System.Collections.Generic;
using System.Linq;

namespace RenteVo.Anchor;

/// <summary>
/// The written form of an anchor signature: its glyph names joined by '-' (e.g.
/// "antler-bell-eye-gate"), and the phrase players read ("Antler, Bell, Eye, Gate").
/// </summary>
public static class AnchorSignatureFormat
{
    public const char Separator = '-';

    public static string Join(IEnumerable<string> glyphs) => string.Join(Separator, glyphs);

    /// <summary>The glyphs of a signature; none for a null or empty one.</summary>
    public static string[] Split(string signature)
        => string.IsNullOrEmpty(signature) ? Array.Empty<string>() : signature.Split(Separator, StringSplitOptions.RemoveEmptyEntries);

    public static string ToPhrase(string signature)
    {
        var glyphs = Split(signature);
        if (glyphs.Length == 0) return "(no signature)";
        return string.Join(", ", glyphs.Select(g => char.ToUpperInvariant(g[0]) + g.Substring(1)));
    }
}
