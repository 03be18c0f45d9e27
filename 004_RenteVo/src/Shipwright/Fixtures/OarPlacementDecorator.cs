namespace RenteVo.Shipwright.Fixtures;

using System;
using RenteVo.Systems;
using ProtoBuf;
using RenteVo.Idol;
using RenteVo.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;

/// <summary>
/// The oar fixture's <see cref="IPlacementPreviewDecorator"/>: it
/// requests the server's placement probe for the previewed cell and
/// facing, resolves the carve axis from the reply's outboard
/// direction, tones the preview, and stretches the carve mesh along
/// that axis by the reach the server reports.
/// </summary>
public sealed class OarPlacementDecorator : IPlacementPreviewDecorator, IDisposable
{
    /// <summary>
    /// The stretch is rounded to eighths of a block, so it can serve as an integer mesh-variant
    /// key.
    /// </summary>
    private const float StretchQuantaPerBlock = 8f;

    private readonly OarPlacementProbeCache _probeCache = new OarPlacementProbeCache();
    private ICoreClientAPI _capi;
    private bool _subscribed;
    private bool _usedFallback;
    private float _carveTipProjection;
    private float _bandA;
    private float _bandB;
    private OarPlacementProbeReplyPacket _reply;

    /// <summary>The carve axis, recomputed only when its key (facing
    /// and outboard direction) changes; the projection band is
    /// recomputed whenever the axis or the base mesh changes.</summary>
    private Vec3d _axis = new Vec3d(0, -1, 0);
    private int _axisKey = int.MinValue;
    private bool _boundsDirty = true;

    public void Start(ICoreClientAPI capi)
    {
        _capi = capi;
        var net = RenteVoModSystem.RitualNet;
        if (net == null) return;
        net.OarPlacementProbeReceived += _probeCache.Accept;
        _subscribed = true;
    }

    public DormantPreviewTone OnTargetResolved(in PlacementPreviewTarget target,
        DormantPreviewTone baseTone)
    {
        long nowMs = target.NowMs;
        // This returns null until a reply for this exact cell and facing arrives, and the preview
        // draws unstretched until then.
        _reply = _probeCache.Observe(
            RenteVoModSystem.RitualNet, target.Anchor, target.Facing, nowMs);

        // Advisory only: logged once when the client's footprint
        // verdict and the server's disagree.
        if (_capi != null && _reply != null && _probeCache.ShouldReportDisagreement(
                target.FootprintFree, _reply.FootprintFree))
        {
            var p = target.Anchor;
            ModLog.Debug(_capi.Logger, $"Oar placement preview at ({p.X},{p.Y},{p.Z}) " +
                $"dim={p.dimension} q={target.Facing}: client says footprint " +
                $"{(target.FootprintFree ? "clear" : "blocked")} but the server says " +
                $"{(_reply.FootprintFree ? "clear" : "blocked")}. Both run " +
                $"BlockDormantShipwright.TryBuildFootprint on the same segments, so " +
                $"this means the two sides disagree about the world or about the held " +
                $"stack — the preview is showing a verdict placement will not honour.");
        }

        int outboard = _reply?.OutboardDirIndex ?? -1;
        // The offset of 2 keeps -1 from turning negative, so an unknown outboard and outboard 0
        // give different keys.
        int axisKey = (target.Facing & 3) | ((outboard + 2) << 4); // distinct for -1 and 0..3
        if (axisKey != _axisKey)
        {
            var (axis, usedFallback) = OarCarveGeometry.ResolveAxis(target.Facing, outboard);
            _axis = axis;
            _usedFallback = usedFallback;
            _axisKey = axisKey;
            // a new axis needs a new projection band
            _boundsDirty = true;
        }

        // This runs on every target, so the fallback tone holds while the key stays the same.
        return ToneFor(baseTone, _usedFallback);
    }

    /// <summary>Blocked always wins; otherwise a fallback axis shows
    /// as Backwards, and the base tone stays as it is.</summary>
    public static DormantPreviewTone ToneFor(DormantPreviewTone baseTone, bool usedFallback)
    {
        if (baseTone == DormantPreviewTone.Blocked) return DormantPreviewTone.Blocked;
        return usedFallback ? DormantPreviewTone.Backwards : baseTone;
    }

    public int PrepareMeshVariant(in PlacementPreviewTarget target,
        float[] pristineXyz, int vertexCount, bool baseMeshChanged)
    {
        if (baseMeshChanged) _boundsDirty = true;
        // Bounds come from the unstretched vertexes, so stretching never feeds back into the band.
        if (_boundsDirty && pristineXyz != null && vertexCount > 0)
        {
            var (minProjection, maxProjection) = OarCarveMesh.ProjectionBounds(pristineXyz, vertexCount, _axis);
            _carveTipProjection = maxProjection;
            var (bandA, bandB) = OarCarveGeometry.StretchBand(minProjection, maxProjection);
            _bandA = bandA;
            _bandB = bandB;
            _boundsDirty = false;
        }

        // The stretch follows the server's reach only where the
        // placement would awaken; otherwise the carve stays unstretched.
        float extension = 0f;
        // The reach only applies when the cell is on a launched ship and a positive reach came
        // back; the -1 reply defaults fail this test.
        if (_reply != null && _reply.WouldAwaken && _reply.ReachCells > 0)
        {
            extension = OarCarveGeometry.Extension(
                OarCarveGeometry.TipTravelBlocks(
                    OarCarveGeometry.DropToWaterBlocks(_reply.ReachCells, _reply.ReachDirIndex, _reply.ReachRayIndex),
                    _axis.Y),
                _carveTipProjection);
        }
        // Example: a 1.3-block extension gives key 10, which ApplyMeshVariant turns back into 1.25
        // blocks.
        return (int)MathF.Round(extension * StretchQuantaPerBlock);
    }

    public void ApplyMeshVariant(MeshData mesh, int variantKey)
    {
        if (mesh == null) return;
        OarCarveMesh.StretchInPlace(mesh.xyz, mesh.VerticesCount, _axis,
            _bandA, _bandB, variantKey / StretchQuantaPerBlock);
    }

    public void Reset()
    {
        _probeCache.Reset();
        _reply = null;
        // int.MinValue matches no real key, so the next target recomputes the axis.
        _axisKey = int.MinValue;
        _boundsDirty = true;
    }

    public void Dispose()
    {
        if (_subscribed)
        {
            var net = RenteVoModSystem.RitualNet;
            if (net != null) net.OarPlacementProbeReceived -= _probeCache.Accept;
            _subscribed = false;
        }
        // _probeCache.Reset does not clear the logged-disagreement flag, so a disagreement is
        // reported once for the decorator's lifetime.
        _probeCache.Reset();
        _reply = null;
        _capi = null;
    }
}
