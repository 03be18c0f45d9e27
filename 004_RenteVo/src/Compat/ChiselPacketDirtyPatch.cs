/*
 * Reports chisel and micro-block changes to IdolPopOffHandler.MarkPositionDirty, each time with
 * the block position and a player UID when one can be attributed. A client voxel-edit packet
 * credits the sending player. A material add or a rotation credits the nearest player within 8
 * blocks of the block centre, or passes null. The rotate prefix blocks rotation of dormant
 * multiblock members. The rotate postfix co-rotates a committed subcomponent's stored rotation
 * before marking. ChiselPacketDirtyInstaller applies all three patch classes under one Harmony id.
 */
using System;
using HarmonyLib;
using RenteVo.Idol;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Compat
{
    [HarmonyPatch(typeof(BlockEntityChisel), "OnReceivedClientPacket")]
    public static class ChiselPacketDirtyPatch
    {
        /// <summary>
        /// Only this packet id marks the position; every other client packet passes through
        /// untouched.
        /// </summary>
        private const int PACKET_CHISEL_VOXEL_EDIT = 1010;

        [HarmonyPostfix]
        public static void Postfix(BlockEntityChisel __instance, IPlayer player, int packetid)
        {
            if (packetid != PACKET_CHISEL_VOXEL_EDIT)
            {
                return;
            }
            if (__instance?.Pos == null)
            {
                return;
            }
            IdolPopOffHandler handler = RenteVoModSystem.PopOffHandler;
            if (handler == null)
            {
                return;
            }
            // A null player yields a null UID, and the position is still marked.
            handler.MarkPositionDirty(__instance.Pos, player?.PlayerUID);
        }
    }

    [HarmonyPatch(typeof(BlockEntityChisel), "AddMaterial",
        new Type[] { typeof(Block), typeof(bool), typeof(bool), typeof(ushort) },
        new ArgumentType[] { ArgumentType.Normal, ArgumentType.Out, ArgumentType.Normal, ArgumentType.Normal })]
    public static class ChiselMaterialAddDirtyPatch
    {
        // Squared distance, so the reach is 8 blocks from the block centre. An offset of (4,4,4)
        // gives 48 and is credited; (5,5,5) gives 75 and is not.
        private const double MAX_ATTRIBUTION_DIST_SQ = 64d;

        [HarmonyPostfix]
        public static void Postfix(BlockEntityChisel __instance)
        {
            // Client-side calls and entities with no Api return without marking.
            if (__instance == null || __instance.Api?.Side != EnumAppSide.Server)
            {
                return;
            }
            if (__instance.Pos == null)
            {
                return;
            }
            IdolPopOffHandler handler = RenteVoModSystem.PopOffHandler;
            if (handler == null)
            {
                return;
            }

            // Adding 0.5 measures from the block's centre rather than its corner.
            double centerX = __instance.Pos.X + 0.5;
            double centerY = __instance.Pos.Y + 0.5;
            double centerZ = __instance.Pos.Z + 0.5;
            IPlayer nearest = __instance.Api.World.NearestPlayer(centerX, centerY, centerZ);
            string playerUid = null;
            if (nearest?.Entity != null)
            {
                double dx = nearest.Entity.Pos.X - centerX;
                double dy = nearest.Entity.Pos.Y - centerY;
                double dz = nearest.Entity.Pos.Z - centerZ;
                if (dx * dx + dy * dy + dz * dz <= MAX_ATTRIBUTION_DIST_SQ)
                {
                    playerUid = nearest.PlayerUID;
                }
            }
            // The position is marked even when no player is close enough, with a null UID.
            handler.MarkPositionDirty(__instance.Pos, playerUid);
        }
    }

    [HarmonyPatch(typeof(BlockEntityMicroBlock), "RotateModel")]
    public static class MicroBlockRotateLockSyncPatch
    {
        private const double MAX_ATTRIBUTION_DIST_SQ = 64d;

        [HarmonyPrefix]
        public static bool Prefix(BlockEntityMicroBlock __instance)
        {
            // Returning false skips RotateModel for blocks that are dormant multiblock members.
            // Blocks without the behaviour rotate normally.
            BEBehaviorDormantMultiblockMember member = __instance?.GetBehavior<BEBehaviorDormantMultiblockMember>();
            return member == null || !member.IsMember;
        }

        [HarmonyPostfix]
        public static void Postfix(BlockEntityMicroBlock __instance, int degrees, EnumAxis? flipAroundAxis, bool __runOriginal)
        {
            // __runOriginal is false when the prefix skipped the rotation. Nothing is synced or
            // marked then.
            if (!__runOriginal)
            {
                return;
            }
            if (__instance == null || __instance.Api?.Side != EnumAppSide.Server)
            {
                return;
            }
            if (__instance.Pos == null)
            {
                return;
            }

            BEBehaviorMultiblockSubcomponent subcomponent = __instance.GetBehavior<BEBehaviorMultiblockSubcomponent>();
            // Uncommitted or non-subcomponent blocks return here without marking dirty.
            if (subcomponent == null || !subcomponent.IsCommitted)
            {
                return;
            }
            // Only unflipped turns in whole multiples of 90 degrees, with a non-negative stored
            // rotation, are co-rotated. A 270-degree turn qualifies; a 45-degree turn or any flip
            // leaves Rotation as it is.
            if (!flipAroundAxis.HasValue && degrees % 90 == 0 && subcomponent.Rotation >= 0)
            {
                int rotation = MultiblockFacing.CoRotateLock(subcomponent.Rotation, degrees);
                // The block is marked dirty for sync only when the lock rotation actually changed.
                if (rotation != subcomponent.Rotation)
                {
                    subcomponent.Rotation = rotation;
                    __instance.MarkDirty(true, null);
                }
            }

            // The position is marked for every committed subcomponent, whether or not its rotation
            // changed.
            IdolPopOffHandler handler = RenteVoModSystem.PopOffHandler;
            if (handler == null)
            {
                return;
            }

            double centerX = __instance.Pos.X + 0.5;
            double centerY = __instance.Pos.Y + 0.5;
            double centerZ = __instance.Pos.Z + 0.5;
            IPlayer nearest = __instance.Api.World.NearestPlayer(centerX, centerY, centerZ);
            string playerUid = null;
            if (nearest?.Entity != null)
            {
                double dx = nearest.Entity.Pos.X - centerX;
                double dy = nearest.Entity.Pos.Y - centerY;
                double dz = nearest.Entity.Pos.Z - centerZ;
                if (dx * dx + dy * dy + dz * dz <= MAX_ATTRIBUTION_DIST_SQ)
                {
                    playerUid = nearest.PlayerUID;
                }
            }
            handler.MarkPositionDirty(__instance.Pos, playerUid);
        }
    }

    public static class ChiselPacketDirtyInstaller
    {
        public const string HarmonyId = "rentevo.chiselpacketdirty";

        private static Harmony _harmony;

        public static void Install(ICoreServerAPI sapi)
        {
            // Repeat calls return early, so patches are never applied twice under this id.
            if (_harmony != null)
            {
                return;
            }
            _harmony = new Harmony(HarmonyId);
            _harmony.CreateClassProcessor(typeof(ChiselPacketDirtyPatch)).Patch();
            _harmony.CreateClassProcessor(typeof(ChiselMaterialAddDirtyPatch)).Patch();
            _harmony.CreateClassProcessor(typeof(MicroBlockRotateLockSyncPatch)).Patch();
            ModLog.Debug(sapi.Logger, "Chisel packet + material-add + rotate-lock-sync dirty patches installed.");
        }

        public static void Uninstall()
        {
            _harmony?.UnpatchAll(HarmonyId);
            _harmony = null;
        }
    }
}
