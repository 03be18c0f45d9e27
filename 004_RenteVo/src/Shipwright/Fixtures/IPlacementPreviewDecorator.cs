/*
 * Disposable placement preview decorator: it starts with the client API, can replace the base tone
 * for a resolved target, prepares an int mesh variant key, applies a key to a mesh, and resets.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using static RenteVo.Systems.Probes.JourneyStringKeys;

namespace RenteVo.Shipwright.Fixtures;

public interface IPlacementPreviewDecorator : IDisposable
{
    void Start(ICoreClientAPI capi);
    DormantPreviewTone OnTargetResolved(in PlacementPreviewTarget target, DormantPreviewTone baseTone);
    /// <summary>
    /// Receives the pristine vertex positions, a vertex count, and whether the base mesh changed.
    /// </summary>
    int PrepareMeshVariant(in PlacementPreviewTarget target, float[] pristineXyz,
        int vertexCount, bool baseMeshChanged);
    void ApplyMeshVariant(MeshData mesh, int variantKey);
    void Reset();
}
