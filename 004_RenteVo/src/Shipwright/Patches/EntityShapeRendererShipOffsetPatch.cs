using HarmonyLib;
using RenteVo.Shipwright.Behaviors;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Client-side renderer patch: while the local player rides a ship, adds the ship's
    /// visual-smoothing render offset (EntityBehaviorShipVisualSmoothing.GetRenderOffset)
    /// to the translation of the player's model matrix after loadModelMatrix /
    /// loadModelMatrixForPlayer has computed it. Only translation is corrected.
    /// </summary>
    public static class EntityShapeRendererShipOffsetPatch
    {
        // Captured once during Install so the patch doesn't re-resolve capi every read.
        internal static ICoreClientAPI Capi;

        /// <summary>
        /// Reads count every sample taken while riding; underruns count samples where the offset
        /// was exactly zero and nothing was applied.
        /// </summary>
        public static long ShardDSampleReads;
        public static long ShardDSampleUnderruns;

        public static void ResetDiagnostics()
        {
            ShardDSampleReads = 0;
            ShardDSampleUnderruns = 0;
        }

        private static void ApplyShipOffsetIfRiding(EntityShapeRenderer renderer, Entity entity)
        {
            // Capi is set by the installer; before that the postfix does nothing.
            if (Capi is null) return;
            var player = Capi.World.Player?.Entity;
            // Only the local player's own model is shifted; other entities, including other
            // players aboard, are untouched.
            if (player is null || !ReferenceEquals(entity, player)) return;

            var ship = ClientSideRiderCarry.LocalPlayerCurrentShip;
            if (ship?.World is null) return;

            var smoothing = ship.GetBehavior<EntityBehaviorShipVisualSmoothing>();
            if (smoothing is null) return;

            long now = ship.World.ElapsedMilliseconds;
            Vec3d off = smoothing.GetRenderOffset(now);
            ShardDSampleReads++;
            // An all-zero offset is treated as no sample rather than as a real zero shift.
            if (off.X == 0.0 && off.Y == 0.0 && off.Z == 0.0)
            {
                ShardDSampleUnderruns++;
                return;
            }

            var m = renderer.ModelMat;
            if (m is null || m.Length < 16) return;
            // Elements 12 to 14 are the translation column of the 4x4 model matrix; rotation and
            // scale entries stay as computed.
            m[12] += (float)off.X;
            m[13] += (float)off.Y;
            m[14] += (float)off.Z;
        }

        /// <summary>
        /// Both renderer methods are hooked because the player model is built by
        /// loadModelMatrixForPlayer, other entities by loadModelMatrix.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(EntityShapeRenderer), "loadModelMatrix")]
        public static void Postfix_loadModelMatrix(EntityShapeRenderer __instance, Entity entity)
            => ApplyShipOffsetIfRiding(__instance, entity);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(EntityPlayerShapeRenderer), "loadModelMatrixForPlayer")]
        public static void Postfix_loadModelMatrixForPlayer(EntityPlayerShapeRenderer __instance, Entity entity)
            => ApplyShipOffsetIfRiding(__instance, entity);
    }
}
