/*
 * Carries a player's request to give a micro-block idol or a placed shipwright assembly a quarter
 * turn from client to server, and applies it there. SendRequest packs the position, dimension and
 * a direction of +1 or -1 into a packet. HandleRequest checks the direction again and requires a
 * micro-block entity at that spot, the player within 8 blocks, and build-or-break claim access.
 * Assembly members are rotated as a whole through the shipwright code, while any other block must
 * pass IsQualifyingIdolOrPreIdol before its model turns. Each successful rotation plays the
 * block's place sound at the block's centre.
 */
using System;
using RenteVo.Shipwright.Fixtures;
using RenteVo.Shipwright.Util;
using RenteVo.Systems;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Idol
{
    /// <summary>
    /// C2S packet requesting a server-authoritative rotation of a qualifying micro-block idol or
    /// of a placed shipwright assembly member.
    /// </summary>
    [ProtoBuf.ProtoContract]
    public sealed class IdolScrollRotateRequestPacket
    {
        [ProtoBuf.ProtoMember(1)] public int X { get; set; }
        [ProtoBuf.ProtoMember(2)] public int Y { get; set; }
        [ProtoBuf.ProtoMember(3)] public int Z { get; set; }

        /// <summary>Must be +1 (clockwise) or -1 (counterclockwise); each step rotates by 90 degrees.</summary>
        [ProtoBuf.ProtoMember(4)] public int Direction { get; set; }

        /// <summary>Dimension of the targeted block position.</summary>
        [ProtoBuf.ProtoMember(5)] public int Dim { get; set; } = 0;
    }

    /// <summary>C2S rotation request path with server validation.</summary>
    public static class IdolScrollRotateService
    {
        /// <summary>Sends the scroll rotation request to the server.</summary>
        public static void SendRequest(RitualNetwork net, BlockPos pos, int direction)
        {
            if (net == null || pos == null) return;
            // Other values are dropped silently rather than clamped, so only quarter-turn requests
            // leave the client.
            if (direction != 1 && direction != -1) return;

            var packet = new IdolScrollRotateRequestPacket
            {
                X = pos.X,
                Y = pos.Y,
                Z = pos.Z,
                Dim = pos.dimension,
                Direction = direction
            };

            net.SendScrollRotateRequest(packet);
        }

        /// <summary>Server-side rotation request gate and application path.</summary>
        public static void HandleRequest(
            ICoreServerAPI sapi,
            IdolTemplateRegistry registry,
            IServerPlayer player,
            IdolScrollRotateRequestPacket packet)
        {
            if (sapi == null || registry == null || player == null || packet == null) return;
            // The check is repeated here because the packet's fields come from whichever client
            // sent it and are not bound by SendRequest.
            if (packet.Direction != 1 && packet.Direction != -1) return;

            // Dim is passed through so the lookup targets the same dimension the client saw.
            var pos = new BlockPos(packet.X, packet.Y, packet.Z, packet.Dim);
            if (sapi.World.BlockAccessor.GetBlockEntity(pos) is not BlockEntityMicroBlock beMicro)
                return;

            if (!ShipAwareProximity.IsWithin(sapi, player, pos, 8.0))
                return;
            if (!sapi.World.Claims.TryAccess(player, pos, EnumBlockAccessFlags.BuildOrBreak))
                return;

            // Shipwright fixtures, screen, dormant platform: rotate as one placed-prefab assembly.
            var dormant = beMicro.GetBehavior<BEBehaviorDormantMultiblockMember>();
            // Members never fall through to the idol path: the method returns whether or not the
            // assembly rotation succeeded, and the sound plays only on success.
            if (dormant != null && dormant.IsMember)
            {
                if (BlockDormantShipwright.TryRotatePlacedAssembly(sapi.World, dormant, packet.Direction, player))
                {
                    var b = sapi.World.BlockAccessor.GetBlock(pos);
                    if (b?.Sounds?.Place.Location != null)
                        sapi.World.PlaySoundAt(b.Sounds.Place.Location,
                            pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5,
                            null, true, 16f, 0.5f);
                }

                return;
            }

            if (!IsQualifyingIdolOrPreIdol(sapi, registry, beMicro))
                return;

            // Direction +1 gives 90 degrees and -1 gives -90; MarkDirty(true) sends the new state
            // to clients and asks them to redraw it.
            beMicro.RotateModel(packet.Direction * 90, null);
            beMicro.MarkDirty(true);

            var block = sapi.World.BlockAccessor.GetBlock(pos);
            if (block?.Sounds?.Place.Location != null)
                sapi.World.PlaySoundAt(block.Sounds.Place.Location,
                    pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5,
                    null, true, 16f, 0.5f);
        }

        /// <summary>
        /// Accepts a micro block whose idol-tier behaviour flags it as a ritual idol. Otherwise it
        /// gathers the codes of the materials the block is carved from, and accepts it when any
        /// template's required materials pass IdolValidator.MaterialsPresent against that set. A
        /// block with no usable materials is rejected.
        /// </summary>
        private static bool IsQualifyingIdolOrPreIdol(
            ICoreServerAPI sapi,
            IdolTemplateRegistry registry,
            BlockEntityMicroBlock beMicro)
        {
            var tier = beMicro.GetBehavior<BEBehaviorIdolTier>();
            if (tier is { IsRitualIdol: true })
                return true;

            if (beMicro.BlockIds == null || beMicro.BlockIds.Length == 0)
                return false;

            // Codes are compared ignoring case, and duplicate materials collapse to one entry.
            var present = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < beMicro.BlockIds.Length; i++)
            {
                int runtimeId = beMicro.BlockIds[i];
                // Ids of 0 or below, and ids whose block has no code, are skipped and add nothing
                // to the set.
                if (runtimeId <= 0) continue;
                var b = sapi.World.GetBlock(runtimeId);
                if (b?.Code == null) continue;
                present.Add(b.Code.ToString());
            }

            if (present.Count == 0)
                return false;

            foreach (var kv in registry.AllTemplates)
            {
                var requiredMaterials = kv.Value.RequiredMaterials;
                // Templates without required materials are skipped, so on their own they never
                // qualify a block.
                if (requiredMaterials == null || requiredMaterials.Length == 0)
                    continue;
                if (IdolValidator.MaterialsPresent(requiredMaterials, present))
                    return true;
            }

            return false;
        }
    }
}
