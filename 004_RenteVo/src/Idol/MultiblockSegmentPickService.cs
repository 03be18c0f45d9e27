using System;
using RenteVo.Systems;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Idol
{
    /// <summary>
    /// The legend's segment picker: a click re-targets the committed segment block to another
    /// segment of its build, unless another block of the same build already carves it.
    /// </summary>
    public static class MultiblockSegmentPickService
    {
        public static void SendRequest(RitualNetwork net, BlockPos pos, string subcomponentId)
        {
            if (net == null || pos == null || string.IsNullOrEmpty(subcomponentId)) return;
            net.SendSegmentPickRequest(new MultiblockSegmentPickPacket
            {
                X = pos.X, Y = pos.Y, Z = pos.Z, SegmentId = subcomponentId
            });
        }

        /// <summary>
        /// Taking pos as segment spec at the given rotation, returns the position of another block
        /// of that build already stamped with spec's id, else null.
        /// </summary>
        public static BlockPos FindClaimConflict(IWorldAccessor world, MultiblockManifest manifest, BlockPos pos, int rotation, MultiblockSubcomponentSpec spec)
        {
            if (world == null || manifest == null || pos == null || spec == null || rotation < 0) return null;
            var (sx, sz) = MultiblockIdolValidator.CanonicalOffsetToWorld(spec.Dx, spec.Dz, rotation);
            foreach (var other in manifest.Subcomponents)
            {
                if (other == spec) continue;
                var (ox, oz) = MultiblockIdolValidator.CanonicalOffsetToWorld(other.Dx, other.Dz, rotation);
                var at = new BlockPos(pos.X + ox - sx, pos.Y + other.Dy - spec.Dy, pos.Z + oz - sz, pos.dimension);
                var bh = world.BlockAccessor.GetBlockEntity(at)?.GetBehavior<BEBehaviorMultiblockSubcomponent>();
                if (bh != null && bh.IsCommitted
                    && string.Equals(bh.MultiblockTemplateId, manifest.MultiblockId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(bh.MultiblockSubcomponentId, spec.Id, StringComparison.OrdinalIgnoreCase))
                    return at;
            }
            return null;
        }

        /// <summary>Server side of the request: checks reach, segment and claim, then re-stamps.</summary>
        public static void HandleRequest(ICoreServerAPI sapi, MultiblockManifestRegistry manifests, IServerPlayer player, MultiblockSegmentPickPacket packet)
        {
            if (sapi == null || manifests == null || player?.Entity == null || packet == null) return;
            var pos = new BlockPos(packet.X, packet.Y, packet.Z);
            if (player.Entity.Pos.XYZ.DistanceTo(pos.ToVec3d().Add(0.5, 0.5, 0.5)) > 8.0) return;
            var bh = sapi.World.BlockAccessor.GetBlockEntity(pos)?.GetBehavior<BEBehaviorMultiblockSubcomponent>();
            if (bh == null || !bh.IsCommitted) return;
            var manifest = manifests.Get(bh.MultiblockTemplateId);
            var spec = manifest?.GetSubcomponent(packet.SegmentId);
            if (spec == null || FindClaimConflict(sapi.World, manifest, pos, bh.Rotation, spec) != null) return;
            bh.MultiblockSubcomponentId = spec.Id;
            bh.WireframeStep = 0;
            bh.Blockentity.MarkDirty(true);
        }
    }
}
