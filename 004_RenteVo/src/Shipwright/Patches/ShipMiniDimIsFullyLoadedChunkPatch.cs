using HarmonyLib;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.Server;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Forces
    /// <c>Vintagestory.Server.ServerMain.IsFullyLoadedChunk(Pos)</c> to
    /// return true for any pos that lands in a mini-dim sub-dimension.
    ///
    /// <para>
    /// <b>The bug.</b> The <c>BlockEntityFastForwardGrowth</c> tick
    /// listener only attempts growth when
    /// <c>api.World.IsFullyLoadedChunk(pos)</c> is true. Mini-dim chunks
    /// are not reported as fully loaded, so every growth attempt for a
    /// BE in the ship's mini-dim footprint bails out early.
    /// </para>
    ///
    /// <para>
    /// <b>Why scope to mini-dim positions specifically.</b> The postfix
    /// only flips a false result, and only for sub-dimension ids
    /// ≥ 1,000,000, so every dim-0 lookup stays untouched.
    /// </para>
    ///
    /// <para>
    /// The dedicated
    /// <see cref="Shipwright.Patches.ShipFarmlandTickFixPatchInstaller"/>
    /// wraps the install in fail-soft so a target-method failure
    /// degrades to "crops don't grow on ships" instead of breaking the
    /// rest of Shipwright.
    /// </para>
    /// </summary>
    [HarmonyPatch(typeof(ServerMain), nameof(ServerMain.IsFullyLoadedChunk))]
    public static class ShipMiniDimIsFullyLoadedChunkPatch
    {
        /// <summary>
        /// Counter incremented each time the postfix flips a false return to
        /// true for a mini-dim pos.
        /// </summary>
        public static long DiagFlippedCount;

        [HarmonyPostfix]
        public static void Postfix(BlockPos pos, ref bool __result)
        {
            // This postfix only ever changes false to true; true results are never altered.
            if (__result) return;
            if (pos == null) return;
            // Only sub-dimension positions are forced to true, so world-dimension chunk checks
            // behave as in vanilla.
            if (Dimensions.SubDimensionIdForPos(pos.X, pos.Z) < 1000000) return;
            __result = true;
            // This counter is incremented without interlocking, so it is approximate if ticks run
            // concurrently.
            DiagFlippedCount++;
        }
    }
}
