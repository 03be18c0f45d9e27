/*
 * Patches the static translocator's didTeleport and raises OnPlayerTranslocated with the server
 * player and the translocator's position whenever a player entity is the one teleported.
 */
namespace RenteVo.Compat
{
    using System;
    using HarmonyLib;
    using RenteVo.Util;
    using Vintagestory.API.Common;
    using Vintagestory.API.Common.Entities;
    using Vintagestory.API.Server;
    using Vintagestory.API.MathTools;
    using Vintagestory.GameContent;

    /// <summary>
    /// Harmony Postfix for BlockEntityStaticTranslocator.didTeleport, the hook the roster
    /// needs to learn that a player travelled through a functional translocator. Only player
    /// entities raise OnPlayerTranslocated.
    /// </summary>
    [HarmonyPatch(typeof(BlockEntityStaticTranslocator), "didTeleport")]
    public static class TranslocatorTeleportPatch
    {
        public static event Action<IServerPlayer, BlockPos>? OnPlayerTranslocated;

        [HarmonyPostfix]
        public static void Postfix(BlockEntityStaticTranslocator __instance, Entity entity)
        {
            if (entity is not EntityPlayer playerEntity) return;

            if (__instance?.Pos == null) return;

            // There is no side check; a Player that is not an IServerPlayer ends the postfix here.
            if (playerEntity.Player is not IServerPlayer serverPlayer) return;

            // Handler exceptions are not caught here, so they propagate into the caller of
            // didTeleport.
            OnPlayerTranslocated?.Invoke(serverPlayer, __instance.Pos);
        }
    }

    public static class TranslocatorTeleportInstaller
    {
        private const string HarmonyId = "rentevo.translocatorteleport";
        private static HarmonyLib.Harmony? _harmony;

        public static void Install(ICoreServerAPI sapi)
        {
            // The server API is used only for the install log line. Repeated Install calls do
            // nothing until Uninstall clears the field.
            if (_harmony != null) return;
            _harmony = new HarmonyLib.Harmony(HarmonyId);
            _harmony.CreateClassProcessor(typeof(TranslocatorTeleportPatch)).Patch();
            ModLog.Debug(sapi.Logger, "TranslocatorTeleportPatch installed.");
        }

        public static void Uninstall()
        {
            _harmony?.UnpatchAll(HarmonyId);
            _harmony = null;
        }
    }
}
