using System;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace RenteVo.Celestial;

/// <summary>Player-independent mesh builder: two mesh flavors per constellation.</summary>
public static class ConstellationMeshBuilder
{
    /// <summary>
    /// Stars and line ribbons sit on a sphere of this radius around the camera; widths given in
    /// degrees are turned into chord lengths at this distance.
    /// </summary>
    public const float SkyRadius = 60f;

    /// <summary>Great-circle line segments never span more than this - a long edge is
    /// subdivided so it bows along the rendered sphere rather than cutting straight
    /// through the volume between its endpoints.</summary>
    private const float SegmentStepDeg = 2f;
    /// <summary>
    /// Floor on star intensity so even a brightness-0 star keeps 35% of the glow color; brightness
    /// 255 gives 0.35 + 0.65 = 1.0.
    /// </summary>
    private const float MinIntensity = 0.35f;

    /// <summary>
    /// One billboard quad per star on the sky sphere, sized by the constellation's
    /// glow scale. Each star's color is the constellation's glow color scaled by the
    /// star's own brightness; the vertex flags carry the star index.
    /// </summary>
    public static MeshData BuildStarMesh(ConstellationDef def)
    {
        int count = def.Stars.Count;
        // Four vertices and six indices per star: two triangles per billboard quad.
        var mesh = new MeshData(count * 4, count * 6, false, true, true, true);

        // Half the chord that the glow scale covers on the sphere; a 2 degree glow gives 60 *
        // tan(1 deg), about 1.05 units.
        float billboardHalfChord = SkyRadius * (float)Math.Tan(def.GlowScaleDeg * GameMath.DEG2RAD * 0.5);

        for (int starIndex = 0; starIndex < count; starIndex++)
        {
            ConstellationStar star = def.Stars[starIndex];
            float nx = star.Dir[0], ny = star.Dir[1], nz = star.Dir[2];
            TangentBasis(nx, ny, nz, out float ux, out float uy, out float uz, out float vx, out float vy, out float vz);

            // Brightness is read as 0..255; 128 gives 0.35 + 0.65 * 0.502, about 0.68.
            float intensity = MinIntensity + 0.65f * GameMath.Clamp(star.Brightness / 255f, 0f, 1f);
            int color = PackColor(def.GlowColor, intensity);
            float cx = nx * SkyRadius, cy = ny * SkyRadius, cz = nz * SkyRadius;
            // Indices are offset from the mesh's running vertex count, so quads stay correct
            // however many stars came before.
            int firstVertex = mesh.VerticesCount;

            // Corners (-u-v), (+u-v), (+u+v), (-u+v).
            mesh.AddVertexWithFlags(cx - ux * billboardHalfChord - vx * billboardHalfChord,
                                    cy - uy * billboardHalfChord - vy * billboardHalfChord,
                                    cz - uz * billboardHalfChord - vz * billboardHalfChord, 0f, 0f, color, starIndex);
            // The u coordinate runs 0..1 across the quad and v runs 0..1 up it, so the shader can
            // shape a round glow.
            mesh.AddVertexWithFlags(cx + ux * billboardHalfChord - vx * billboardHalfChord,
                                    cy + uy * billboardHalfChord - vy * billboardHalfChord,
                                    cz + uz * billboardHalfChord - vz * billboardHalfChord, 1f, 0f, color, starIndex);
            mesh.AddVertexWithFlags(cx + ux * billboardHalfChord + vx * billboardHalfChord,
                                    cy + uy * billboardHalfChord + vy * billboardHalfChord,
                                    cz + uz * billboardHalfChord + vz * billboardHalfChord, 1f, 1f, color, starIndex);
            mesh.AddVertexWithFlags(cx - ux * billboardHalfChord + vx * billboardHalfChord,
                                    cy - uy * billboardHalfChord + vy * billboardHalfChord,
                                    cz - uz * billboardHalfChord + vz * billboardHalfChord, 0f, 1f, color, starIndex);
            // Winding 0-1-2 and 0-2-3 splits the quad along its diagonal; culling is turned off
            // while drawing, so winding direction does not hide faces.
            mesh.AddIndex(firstVertex); mesh.AddIndex(firstVertex + 1); mesh.AddIndex(firstVertex + 2);
            mesh.AddIndex(firstVertex); mesh.AddIndex(firstVertex + 2); mesh.AddIndex(firstVertex + 3);
        }
        return mesh;
    }

    /// <summary>
    /// Line ribbon mesh: each edge is split along its great circle into segments of at
    /// most <see cref="SegmentStepDeg"/>, offset to both sides perpendicular to the
    /// edge's plane. The uv's v holds the vertex's trace progress (0..1) along the
    /// whole constellation's summed arc, so the shader can reveal the lines in order.
    /// Both edge ends are pulled back by the constellation's end gap.
    /// </summary>
    public static MeshData? BuildLineMesh(ConstellationDef def)
    {
        // With no edges there are no lines; the caller keeps a null line mesh and skips the line
        // passes.
        if (def.Edges.Count == 0) return null;

        double total = 0;
        foreach (var edge in def.Edges)
            total += AngleBetween(def.Stars[edge[0]].Dir, def.Stars[edge[1]].Dir);
        // A summed arc near zero would make every trace progress divide by almost nothing, so
        // degenerate constellations get no line mesh.
        if (total < 1e-6) return null;

        float halfWidth = SkyRadius * (float)Math.Tan(def.LineWidthDeg * GameMath.DEG2RAD * 0.5);
        float tint = GameMath.Clamp(def.LineBrightness, 0f, 1f);
        int lineColor = PackColor(def.GlowColor, tint);

        // First pass: an upper bound on the vertex rows needed across all edges.
        int segmentCount = 0;
        foreach (int[] edge in def.Edges)
        {
            float angle = AngleBetween(def.Stars[edge[0]].Dir, def.Stars[edge[1]].Dir);
            // At least two segments per edge; a 9 degree edge gets ceil(9 / 2) = 5.
            int cut = Math.Max(2, (int)Math.Ceiling(angle / (SegmentStepDeg * GameMath.DEG2RAD)));
            // One more vertex row than segments. This count is at least the rows the second pass
            // adds, because that pass trims the edge and can only need fewer cuts.
            segmentCount += cut + 1;
        }

        // Two vertices per row, one on each side of the line.
        var mesh = new MeshData(segmentCount * 2, segmentCount * 6, false, true, true, true);
        // Half-width as a fraction of the radius, because the cross-product offset is applied to
        // unit directions before they are scaled up.
        float offset = halfWidth / SkyRadius;
        double arcElapsed = 0;
        foreach (int[] edge in def.Edges)
        {
            float[] a = def.Stars[edge[0]].Dir, b = def.Stars[edge[1]].Dir;
            float edgeAngle = AngleBetween(a, b);
            // Coincident endpoints have no great circle to follow. The skipped edge's angle is not
            // added to arcElapsed, but it is tiny, so later progress barely shifts.
            if (edgeAngle < 1e-5f) continue;

            // The normal of the edge's great-circle plane. Offsetting along it widens the ribbon
            // sideways across the line.
            float cx = a[1] * b[2] - a[2] * b[1];
            float cy = a[2] * b[0] - a[0] * b[2];
            float cz = a[0] * b[1] - a[1] * b[0];
            float len = MathF.Sqrt(cx * cx + cy * cy + cz * cz);
            // Antipodal or parallel directions leave the plane undefined, so the edge is dropped.
            if (len < 1e-6f) continue;
            cx /= len; cy /= len; cz /= len;

            // Pull both edge endpoints slightly closer together along the edge so the
            // line stops short of the star glows.
            float endGapFraction = Math.Min(0.33f, def.LineEndGapDeg * GameMath.DEG2RAD / edgeAngle);
            float tStart = endGapFraction;
            float tEnd = 1f - endGapFraction;

            // Segments are counted over the trimmed arc only.
            int cutCount = Math.Max(2, (int)Math.Ceiling(edgeAngle * (tEnd - tStart) / (SegmentStepDeg * GameMath.DEG2RAD)));
            // Slerp denominator sin(angle). For edges near 180 degrees it nears zero, and those
            // edges were already dropped by the length check above.
            float totalArcOverArc = (float)Math.Sin(edgeAngle);
            int firstVertex = mesh.VerticesCount;

            for (int segment = 0; segment <= cutCount; segment++)
            {
                float tAlong = tStart + (tEnd - tStart) * (segment / (float)cutCount);
                // Spherical interpolation weights; the endpoints are taken as unit vectors.
                float arcToA = (float)Math.Sin((1 - tAlong) * edgeAngle) / totalArcOverArc;
                float arcToB = (float)Math.Sin(tAlong * edgeAngle) / totalArcOverArc;
                float px = a[0] * arcToA + b[0] * arcToB;
                float py = a[1] * arcToA + b[1] * arcToB;
                float pz = a[2] * arcToA + b[2] * arcToB;
                float pLen = MathF.Sqrt(px * px + py * py + pz * pz);
                // Renormalised so rounding error cannot pull points off the unit sphere.
                px /= pLen; py /= pLen; pz /= pLen;

                // Progress counts the untrimmed edge arc. The visible ribbon starts a little past
                // arcElapsed / total, so the reveal order still matches ComputeStarTraceParams.
                float traceProgress = (float)((arcElapsed + edgeAngle * tAlong) / total);

                mesh.AddVertexWithFlags((px - cx * offset) * SkyRadius,
                                        (py - cy * offset) * SkyRadius,
                                        (pz - cz * offset) * SkyRadius,
                                        0f, traceProgress, lineColor, 0);
                mesh.AddVertexWithFlags((px + cx * offset) * SkyRadius,
                                        (py + cy * offset) * SkyRadius,
                                        (pz + cz * offset) * SkyRadius,
                                        1f, traceProgress, lineColor, 0);

                // Each new row forms a quad with the previous one: the rows' left and right
                // vertices at prev, prev+1, prev+2 and prev+3.
                if (segment > 0)
                {
                    int prev = firstVertex + (segment - 1) * 2;
                    mesh.AddIndex(prev); mesh.AddIndex(prev + 1); mesh.AddIndex(prev + 3);
                    mesh.AddIndex(prev); mesh.AddIndex(prev + 3); mesh.AddIndex(prev + 2);
                }
            }

            // The full edge angle is added, not the trimmed part, so later edges line up with the
            // star thresholds.
            arcElapsed += edgeAngle;
        }

        return mesh;
    }

    /// <summary>Builds each star's trace threshold: the fraction of the summed edge arc
    /// at which the trace first reaches that star. Stars no edge reaches stay at -1.</summary>
    public static float[] ComputeStarTraceParams(ConstellationDef def)
    {
        var result = new float[def.Stars.Count];
        // -1 marks a star the trace never reaches. UpdateStarLevels treats such stars as lighting
        // only when the gaze hits 0.999.
        Array.Fill(result, -1f);
        if (def.Edges.Count == 0) return result;

        double total = 0;
        foreach (var edge in def.Edges)
        {
            total += AngleBetween(def.Stars[edge[0]].Dir, def.Stars[edge[1]].Dir);
        }
        if (total < 1e-6) return result;

        double elapsed = 0;
        foreach (var edge in def.Edges)
        {
            float angle = AngleBetween(def.Stars[edge[0]].Dir, def.Stars[edge[1]].Dir);
            // The first time an edge touches a star sets its threshold. A star shared by later
            // edges keeps the earliest value, so edge order decides when a star lights.
            if (result[edge[0]] < 0) result[edge[0]] = (float)(elapsed / total);
            // The far end is reached after the full edge angle.
            if (result[edge[1]] < 0) result[edge[1]] = (float)((elapsed + angle) / total);
            elapsed += angle;
        }

        return result;
    }

    private static float AngleBetween(float[] a, float[] b) =>
        (float)Math.Acos(GameMath.Clamp(a[0] * b[0] + a[1] * b[1] + a[2] * b[2], -1f, 1f));

    private static void TangentBasis(float nx, float ny, float nz,
                                     out float ux, out float uy, out float uz,
                                     out float vx, out float vy, out float vz)
    {
        float helperX = 0f, helperY = 1f, helperZ = 0f;
        // Near the poles the up vector is almost parallel to n and the cross product would
        // collapse, so the x axis is used as the helper instead.
        if (MathF.Abs(ny) > 0.98f) { helperX = 1f; helperY = 0f; }

        ux = helperY * nz - helperZ * ny;
        uy = helperZ * nx - helperX * nz;
        uz = helperX * ny - helperY * nx;
        float uLen = MathF.Sqrt(ux * ux + uy * uy + uz * uz);
        ux /= uLen; uy /= uLen; uz /= uLen;

        // n cross u is already unit length when n is unit and u is perpendicular to it, so v needs
        // no normalising.
        vx = ny * uz - nz * uy;
        vy = nz * ux - nx * uz;
        vz = nx * uy - ny * ux;
    }

    /// <summary>
    /// Intensity scales the color toward black with alpha kept at 255, which matches the
    /// premultiplied-alpha blending used to draw.
    /// </summary>
    private static int PackColor(float[] rgb, float intensity) =>
        ColorUtil.ColorFromRgba(
            (int)GameMath.Clamp(rgb[0] * intensity * 255f, 0f, 255f),
            (int)GameMath.Clamp(rgb[1] * intensity * 255f, 0f, 255f),
            (int)GameMath.Clamp(rgb[2] * intensity * 255f, 0f, 255f),
            255);
}
