using System;
using System.Collections.Generic;

namespace RenteVo.Celestial;

/// <summary>
/// One constellation as authored in config/constellations.json: its stars, the edges that join
/// them, and how it glows and traces on the sky. CenterDir and MaxStarAngleDeg are worked out from
/// the stars when the registry loads it.
/// </summary>
public sealed class ConstellationDef
{
    public string Code { get; set; } = "";
    public string NameLangKey { get; set; } = "";
    public List<ConstellationStar> Stars { get; set; } = new();
    public List<int[]> Edges { get; set; } = new();
    public float[] GlowColor { get; set; } = { 0.75f, 0.85f, 1f };
    public float GlowScaleDeg { get; set; } = 2f;
    public float StarGlowBrightness { get; set; } = 0.8f;
    public float SteadyBrightness { get; set; } = 1f;
    public float TraceSeconds { get; set; } = 4f;
    public float LineWidthDeg { get; set; } = 0.3f;
    public float LineBrightness { get; set; } = 0.6f;
    public float LineEndGapDeg { get; set; } = 0.8f;

    /// <summary>Unit vector of the stars' mean direction.</summary>
    public float[] CenterDir { get; private set; } = { 0, 1, 0 };
    /// <summary>Widest angle (degrees) from the centre to any star.</summary>
    public float MaxStarAngleDeg { get; private set; }

    /// <summary>Normalizes star directions and derives the centre and spread.</summary>
    public void Finish()
    {
        float cx = 0, cy = 0, cz = 0;
        foreach (var s in Stars)
        {
            float len = MathF.Sqrt(s.Dir[0] * s.Dir[0] + s.Dir[1] * s.Dir[1] + s.Dir[2] * s.Dir[2]);
            if (len > 0) { s.Dir[0] /= len; s.Dir[1] /= len; s.Dir[2] /= len; }
            cx += s.Dir[0]; cy += s.Dir[1]; cz += s.Dir[2];
        }
        float clen = MathF.Sqrt(cx * cx + cy * cy + cz * cz);
        if (clen > 0) CenterDir = new[] { cx / clen, cy / clen, cz / clen };
        MaxStarAngleDeg = 0;
        foreach (var s in Stars)
        {
            float dot = Math.Clamp(s.Dir[0] * CenterDir[0] + s.Dir[1] * CenterDir[1] + s.Dir[2] * CenterDir[2], -1f, 1f);
            MaxStarAngleDeg = Math.Max(MaxStarAngleDeg, MathF.Acos(dot) * 180f / MathF.PI);
        }
    }
}
