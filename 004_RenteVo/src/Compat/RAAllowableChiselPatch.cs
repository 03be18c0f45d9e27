using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using RenteVo.Util;

namespace RenteVo.Compat
{
    /// <summary>
    /// Harmony installer for <see cref="RAAllowableChiselPatch"/>.
    /// </summary>
    public static class RAAllowableChiselInstaller
    {
        public const string HarmonyId = "rentevo.allowablechisel";
        private static Harmony _harmony;

        public static void Install(ICoreServerAPI sapi)
        {
            if (_harmony != null) return;
            _harmony = new Harmony(HarmonyId);
            _harmony.CreateClassProcessor(typeof(RAAllowableChiselPatch)).Patch();
            _harmony.CreateClassProcessor(typeof(AltarFloorBreakPatch)).Patch();
            // sapi is dereferenced here, so Install needs a non-null API.
            ModLog.Debug(sapi.Logger, "Allowable-chisel eligibility patch installed.");
        }

        public static void Uninstall()
        {
            _harmony?.UnpatchAll(HarmonyId);
            _harmony = null;
        }
    }

    /// <summary>
    /// Postfix on ItemChisel.IsValidChiselingMaterial that additionally allows
    /// sand and metal blocks, unless microblock chiseling is switched off in
    /// the world config.
    /// </summary>
    [HarmonyPatch(typeof(ItemChisel), nameof(ItemChisel.IsValidChiselingMaterial))]
    public static class RAAllowableChiselPatch
    {
        [HarmonyPostfix]
        public static void Postfix(ref bool __result, ICoreAPI api, Block block)
        {
            // Vanilla has already allowed this block, so there is nothing to widen.
            if (__result) return;
            // Only the exact value "off" disables widening. Any other value, or no value, allows
            // it.
            if (api.World.Config.GetString("microblockChiseling") == "off") return;

            string path = block?.Code?.Path;
            if (path != null)
            {
                // Matches on the code path prefix only, regardless of the block's domain or
                // variant.
                if (path.StartsWith("sand-") || path.StartsWith("metalblock-"))
                {
                    __result = true;
                }
            }
        }
    }

    /// <summary>
    /// Systemic fallback for shears/scythe breaks: Harmony prefix on
    /// ItemShears.breakMultiBlock, which every targeted/sweep break funnels
    /// through once per position. Bridges server-side into
    /// ClueProbeManager.OnBlockChanged with the pre-break block.
    /// Client-side break calls are skipped; instrumentation failure never
    /// blocks the vanilla break path (try/catch).
    /// </summary>
    [HarmonyPatch(typeof(ItemShears), "breakMultiBlock")]
    public static class ScytheBreakMultiBlockPatch
    {
        /// <summary>
        /// As a prefix, this runs before the break, so the block read below is still the one about
        /// to be removed.
        /// </summary>
        public static void Prefix(BlockPos pos, IPlayer plr)
        {
            try
            {
                if (pos == null) return;
                var world = plr?.Entity?.World;
                if (world == null) return;
                // Client-side calls stop here, so each break is reported once, from the server.
                if (world.Side != EnumAppSide.Server) return;
                var serverPlayer = plr as Vintagestory.API.Server.IServerPlayer;
                if (serverPlayer == null) return;
                var pm = RenteVoModSystem.ProbeManager;
                if (pm == null) return;

                Block broken = world.BlockAccessor?.GetBlock(pos);
                // Block ID 0 has nothing to report.
                if (broken == null || broken.BlockId == 0) return;

                pm.OnBlockChanged(serverPlayer, pos, isMining: true, brokenBlock: broken);
            }
            catch (Exception ex)
            {
                // Catch-and-log - never block the vanilla break path on
                // mod-side exceptions.
                try { ((plr?.Entity?.World?.Api)
                    as Vintagestory.API.Server.ICoreServerAPI)?.Logger
                    ?.Error("[RenteVo] ScytheBreakProbeBridge prefix threw: " + ex.Message); }
                catch { }
            }
        }
    }

    /// <summary>
    /// Installer for ScytheBreakMultiBlockPatch.
    /// </summary>
    public static class ScytheBreakProbeBridgeInstaller
    {
        private const string HarmonyId = "rentevo.scythebreakprobebridge";
        private static Harmony harmony;

        public static void Install(ILogger logger)
        {
            // Idempotent, so repeat calls do not stack duplicate patches.
            if (harmony != null) return;
            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(ScytheBreakMultiBlockPatch)).Patch();
            if (logger != null)
                logger.Notification("[RenteVo] ScytheBreakProbeBridge installed (catches every shears/scythe break, target + sweep, which bypass DidBreakBlock).");
        }

        public static void Uninstall()
        {
            harmony?.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }
}
