using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Redirects farmland climate / rainmap / precipitation queries
    /// on 2 tick methods of <see cref="BlockEntityFastForwardGrowth"/>.
    /// Crops standing on a chunky ship's mini-dim deck cell would otherwise
    /// see Pos-keyed (mini-dim) coordinates instead of the rendered world
    /// position. With the transpiler those call sites become world-pose
    /// replays via the ship's Dimension.
    ///
    /// <para>Hooked methods:</para>
    /// <list type="bullet">
    ///   <item><c>BlockEntityFastForwardGrowth.Update</c> — main growth tick.</item>
    ///   <item><c>BlockEntityFastForwardGrowth.SendFullUpdateToClient</c> —
    ///         rebroadcast snapshot path.</item>
    /// </list>
    /// </summary>
    [HarmonyPatch(typeof(BlockEntityFastForwardGrowth), "Update")]
    public static class ShipFarmlandFastForwardGrowthUpdatePatch
    {
        /// <summary>
        /// Update contains several climate and rain lookups, and all of them go through the shared
        /// rewrite.
        /// </summary>
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
            => ShipFarmlandClimateHelper.Transpile(instructions);
    }

    /// <summary>
    /// SendFullUpdateToClient transpile. See parent class doc for rationale.
    /// </summary>
    [HarmonyPatch(typeof(BlockEntityFastForwardGrowth), "SendFullUpdateToClient")]
    public static class ShipFarmlandSendFullUpdateToClientPatch
    {
        /// <summary>
        /// SendFullUpdateToClient reads climate too, so the client snapshot has to use the same
        /// redirected position as the server tick.
        /// </summary>
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
            => ShipFarmlandClimateHelper.Transpile(instructions);
    }
}
