namespace RenteVo.Compat
{
    using System;
    using HarmonyLib;
    using Vintagestory.API.Common;
    using Vintagestory.API.Server;
    using Vintagestory.API.MathTools;
    using Vintagestory.GameContent;

    /// <summary>
    /// Harmony Postfix for BlockBed.OnBlockInteractStart, the hook the roster needs to
    /// learn that a player successfully used a bed. Postfix target signature mirrors BlockBed
    /// exactly: (IWorldAccessor, IPlayer, BlockSelection).
    /// </summary>
    [HarmonyPatch(typeof(BlockBed), "OnBlockInteractStart")]
    public static class BedMountPatch
    {
        /// <summary>
        /// Raised only after a successful interaction on the server, with the bed's position.
        /// </summary>
        public static event Action<IServerPlayer, BlockPos>? OnBedSleep;

        [HarmonyPostfix]
        public static void Postfix(
            IWorldAccessor world,
            IPlayer byPlayer,
            BlockSelection blockSel,
            bool __result)
        {
            // A false result means vanilla refused the interaction, so no bed use is reported.
            if (!__result) return;

            if (world?.Side != EnumAppSide.Server) return;

            if (byPlayer is not IServerPlayer serverPlayer) return;
            if (blockSel?.Position == null) return;

            // Subscriber errors are swallowed so the bed interaction result is unaffected.
            try { OnBedSleep?.Invoke(serverPlayer, blockSel.Position); }
            catch (Exception) { /* consumer error must not tear down vanilla bed interaction */ }
        }
    }

    public static class BedMountInstaller
    {
        private const string HarmonyId = "rentevo.bedmount";
        private static HarmonyLib.Harmony? harmony;

        public static void Install()
        {
            if (harmony != null) return;
            harmony = new HarmonyLib.Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(BedMountPatch)).Patch();
        }

        public static void Uninstall()
        {
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
