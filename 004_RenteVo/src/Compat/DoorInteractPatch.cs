using System;
using HarmonyLib;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Compat
{
    /// <summary>
    /// Harmony postfix on <c>BEBehaviorDoor.OnBlockInteractStart</c> — the
    /// seam through which door toggles reach the server.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The postfix only acts on the server side and only for server
    /// players; it reads the player and the door position after the
    /// original method has run.
    /// </para>
    /// <para>
    /// The event invocation is wrapped in try/catch: throwing out of a
    /// Harmony postfix would propagate through the toggle path itself.
    /// </para>
    /// </remarks>
    [HarmonyPatch(typeof(BEBehaviorDoor), nameof(BEBehaviorDoor.OnBlockInteractStart))]
    public static class DoorInteractPatch
    {
        /// <summary>
        /// Fires once per door interaction on the server. Publishes the
        /// ra:clue/door_toggle event.
        /// </summary>
        public static event Action<IServerPlayer, BlockPos> OnDoorToggled;

        [HarmonyPostfix]
        public static void Postfix(
            BEBehaviorDoor __instance,
            IWorldAccessor world,
            IPlayer byPlayer,
            BlockSelection blockSel)
        {
            // OnBlockInteractStart also runs on the client; only the server side publishes.
            if (world == null || world.Side != EnumAppSide.Server) return;
            var sapi = world.Api as ICoreServerAPI;

            // verbose also requires a logger, so the Debug calls below never get a null
            // sapi.Logger.
            bool verbose = RenteVoModSystem.Config.VerboseLogging && sapi?.Logger != null;
            // NPC or null interactors stop here; the event carries only IServerPlayer.
            if (!(byPlayer is IServerPlayer player))
            {
                if (verbose)
                    ModLog.Debug(sapi.Logger, $"DoorInteract.Postfix skip=non-server-player " +
                        $"playerKind={byPlayer?.GetType().Name ?? "<null>"} " +
                        $"block={__instance?.Blockentity?.Block?.Code?.ToShortString() ?? "<null>"}");
                return;
            }

            // Prefer the clicked position; fall back to the door's own block
            // entity position when no selection is supplied.
            var pos = blockSel?.Position ?? __instance?.Blockentity?.Pos;
            if (pos == null)
            {
                if (verbose)
                    ModLog.Debug(sapi.Logger, $"DoorInteract.Postfix skip=null-pos " +
                        $"player={player.PlayerName} " +
                        $"block={__instance?.Blockentity?.Block?.Code?.ToShortString() ?? "<null>"}");
                return;
            }

            if (verbose)
                ModLog.Debug(sapi.Logger, $"DoorInteract: player={player.PlayerName} " +
                    $"block={__instance?.Blockentity?.Block?.Code?.ToShortString() ?? "<null>"} pos={pos}");

            try
            {
                // Fired once per call of OnBlockInteractStart, whatever the return value of the
                // original, so a refused toggle is reported too.
                OnDoorToggled?.Invoke(player, pos);
            }
            catch (Exception ex)
            {
                // Must not throw out of a Harmony postfix — would
                // propagate to BEBehaviorDoor.OnBlockInteractStart's
                // caller and stall the door toggle path. Swallow.
            }
        }
    }
}
