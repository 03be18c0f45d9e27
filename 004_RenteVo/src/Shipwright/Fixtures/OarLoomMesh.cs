namespace RenteVo.Shipwright.Fixtures;

using System;
using RenteVo.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

/// <summary>The loom's two loft buffers: a tapering shaft and a
/// widening blade, both deformed from the donor block's mesh.</summary>
public static class OarLoomMesh
{
    /// <summary>The texture donor used when the oar declares none.</summary>
    public const string DefaultTextureBlockCode = "game:planks-oak-ud";

    /// <summary>The pack attribute naming the texture donor.</summary>
    public const string TextureBlockAttribute = "loomTextureBlock";

    /// <summary>
    /// The shaft covers the first two thirds of the oar's length; the blade starts where the shaft
    /// ends, so both deforms share this value.
    /// </summary>
    private const float ShaftFraction = 0.66f;
    // The shaft tapers gently from the root toward the blade.
    private const float ShaftRootHalf = 0.5f;
    /// <summary>
    /// The blade's Y half-thickness starts here too, so the shaft and blade meet without a step.
    /// </summary>
    private const float ShaftTipHalf = 0.38f;
    private const float BladeHalfThickness = 0.2f;
    // The blade widens from the shoulder to the tip.
    private const float BladeShoulderHalfWidth = 0.62f;
    /// <summary>
    /// About three times the shoulder width, so the blade visibly flares toward the tip.
    /// </summary>
    private const float BladeTipHalfWidth = 1.9f;

    /// <summary>Builds the loom silhouette — shaft plus widening
    /// blade — texture-mapped from the donor block. The vertexes are
    /// only moved, so they keep the block's per-face atlas indexes and
    /// UVs. Falls back to <see cref="DefaultTextureBlockCode"/> when no
    /// donor is given; null when nothing can be built.</summary>
    public static MeshData BuildCanonicalLoom(ICoreClientAPI capi, Block donorBlock)
    {
        if (capi == null) return null;
        var donor = donorBlock ?? capi.World.GetBlock(new AssetLocation(DefaultTextureBlockCode));
        if (donor == null)
        {
            ModLog.Warn(capi.Logger,
                $"Oar loom renderer: could not resolve a texture donor block (wanted '{DefaultTextureBlockCode}'). The loom will not be drawn.");
            return null;
        }
        // Two separate tessellations, because Deform moves vertexes in place and each piece needs
        // its own untouched copy.
        capi.Tesselator.TesselateBlock(donor, out MeshData shaft);
        capi.Tesselator.TesselateBlock(donor, out MeshData blade);
        if (shaft == null || blade == null) return null;
        // The shaft keeps a square section, tapering in both Y and Z from 0.5 to 0.38.
        Deform(shaft, 0f, ShaftFraction, ShaftRootHalf, ShaftTipHalf, ShaftRootHalf, ShaftTipHalf);
        // The blade thins in Y from 0.38 to 0.2 while widening in Z from 0.62 to 1.9.
        Deform(blade, ShaftFraction, 1f, ShaftTipHalf, BladeHalfThickness, BladeShoulderHalfWidth, BladeTipHalfWidth);
        // The blade is appended to the shaft and the shaft buffer is returned, so the caller gets
        // a single mesh.
        shaft.AddMeshData(blade);
        return shaft;
    }

    /// <summary>Resolves the texture donor the oar block declares in
    /// its <see cref="TextureBlockAttribute"/>. Null when the
    /// declaration is absent or unknown (an unknown block is logged);
    /// the caller then falls back to <see cref="DefaultTextureBlockCode"/>.</summary>
    public static Block ResolveDeclaredDonor(IWorldAccessor world, Block oarBlock)
    {
        if (world == null) return null;
        var declared = oarBlock?.Attributes?[TextureBlockAttribute]?.AsString(null);
        // An empty attribute counts as not declared, the same as a missing one.
        if (string.IsNullOrEmpty(declared)) return null;
        var resolved = world.GetBlock(new AssetLocation(declared));
        if (resolved == null && world.Logger != null)
        {
            ModLog.Warn(world.Logger,
                $"Oar loom renderer: '{TextureBlockAttribute}' names unknown block " +
                $"'{declared}'; falling back to '{DefaultTextureBlockCode}'.");
        }
        // Null here sends the caller to the default donor through BuildCanonicalLoom.
        return resolved;
    }

    // x in [0,1] is the position along the oar; (y, z in [0,1]) is the
    // cross-section. x is remapped into [x0, x1] and the cross-section
    // is scaled to half-dims interpolated linearly between the two ends.
    private static void Deform(MeshData mesh, float x0, float x1,
        float halfY0, float halfY1, float halfZ0, float halfZ1)
    {
        int count = mesh.GetVerticesCount();
        for (int i = 0; i < count; i++)
        {
            int c = i * 3;
            // Clamping keeps any vertex outside the unit cube inside the loom's span.
            float v = Math.Clamp(mesh.xyz[c], 0f, 1f);
            float halfY = halfY0 + (halfY1 - halfY0) * v;
            float halfZ = halfZ0 + (halfZ1 - halfZ0) * v;
            // Example: the blade maps x 0..1 to 0.66..1, so a vertex at x 0.5 lands at 0.83.
            mesh.xyz[c] = x0 + (x1 - x0) * v;
            // Centring on 0.5 and doubling turns the 0..1 section into -half..+half.
            mesh.xyz[c + 1] = (mesh.xyz[c + 1] - 0.5f) * 2f * halfY;
            mesh.xyz[c + 2] = (mesh.xyz[c + 2] - 0.5f) * 2f * halfZ;
        }
    }
}
