using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RenteVo.Shipwright.BlockEntities;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Common;
using Vintagestory.Server;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Refuses break attempts on hull-marked blocks of moving ships. Hooks the server's
    /// private TryModifyBlockInWorld so the refusal happens before the vanilla block
    /// modification runs. Place packets (Mode == 1) are always allowed and only traced.
    /// </summary>
    internal static class HullImmutabilityHelper
    {
        // Refusal memo cap. The memo is cleared at insert when the count reaches
        // RefusalMemoCap so a long session does not grow it without bound.
        private const int RefusalMemoCap = 4096;

        // Setter-installed by HullImmutabilityPatchInstaller
        internal static ICoreServerAPI Sapi;

        // Diagnostic counters.
        public static long Diag_HullBreakRefusals;
        public static long Diag_HullBreakRefusalsAudited;

        // Ship mini-dimensions use sub-dimension ids at or above this value; block
        // edits below it are not on a ship.
        private const int ShipwrightSubIdMin = 1000000;

        // Any rotation or translation component above this magnitude counts as "ship moving".
        internal const double MotionEpsilon = 0.0001;

        /// <summary>
        /// Place (Mode == 1) always returns true; a break in a sub-dimension below
        /// ShipwrightSubIdMin always returns true (not a ship dim). Otherwise a break is
        /// refused only when the ship is moving, not docked, and the block carries a
        /// hull marker.
        /// </summary>
        public static bool ShouldAllowBreak(Packet_ClientBlockPlaceOrBreak cmd, ServerPlayer player)
        {
            // Place packets never reach the hull check; they are only logged when ship event
            // logging is active.
            if (cmd.Mode == 1)
            {
                TryEmitPlaceAttempt(cmd, player);
                return true;
            }

            // The sub-dimension id is derived from the packet's X and Z, so only edits addressed
            // inside mini-dimension space reach the ship lookup.
            int subId = Dimensions.SubDimensionIdForPos(cmd.X, cmd.Z);
            if (subId < ShipwrightSubIdMin) return true;

            var sapi = Sapi;
            // Before the installer sets Sapi, every break is allowed.
            if (sapi is null) return true;

            IMiniDimension ship = sapi.Server.GetMiniDimension(subId);
            if (ship is null) return true;

            // Linear scan over loaded entities per break packet below the sub-dimension threshold;
            // cost grows with loaded entity count.
            var chunkyShip = FindShipBySubDim(sapi, subId);
            if (chunkyShip is null) return true;

            // Any one of the four motion components above 0.0001 marks the ship as moving.
            bool isMoving = Math.Abs(chunkyShip.AngularVelocityY) > MotionEpsilon
                         || Math.Abs(chunkyShip.VerticalDeltaY) > MotionEpsilon
                         || Math.Abs(chunkyShip.HorizontalDeltaX) > MotionEpsilon
                         || Math.Abs(chunkyShip.HorizontalDeltaZ) > MotionEpsilon;

            // Docked state is read by reflection from an optional public `IsDocked`
            // property; if it is missing, the ship counts as not docked.
            bool isDocked = false;
            bool dockedFlagFound = TryReadDockedFlag(chunkyShip, out isDocked);
            // A missing or non-bool IsDocked property is read as not docked, so the motion test
            // alone decides.
            bool effectivelyDocked = dockedFlagFound && isDocked;

            if (effectivelyDocked)
            {
                // Docked ships allow breaks regardless of motion.
                TryEmitBreakAllowed(chunkyShip, ship, cmd);
                return true;
            }

            if (!isMoving)
            {
                TryEmitBreakAllowed(chunkyShip, ship, cmd);
                return true;
            }

            BlockPos pos = new BlockPos(cmd.X, cmd.Y, cmd.Z);
            BlockEntity be = ship.GetBlockEntity(pos);
            // Only blocks with a block entity can carry the hull marker; plain blocks are always
            // breakable.
            if (be is null)
            {
                TryEmitBreakAllowed(chunkyShip, ship, cmd);
                return true;
            }

            var marker = be.GetBehavior<BEBehaviorHullMarker>();
            if (marker is null || !marker.IsHull)
            {
                TryEmitBreakAllowed(chunkyShip, ship, cmd);
                return true;
            }

            // Refuse: hull-marked block on moving mini-dim. Send error to player,
            // record audit, return false so vanilla TryModifyBlockInWorld short-circuits.
            string msg = Lang.Get("rentevo:shipwright-hull-immutable-while-moving", chunkyShip.EntityId);
            // The error reaches the player on every refusal; only the audit log line is
            // deduplicated and budgeted.
            player.SendIngameError("", msg);
            Diag_HullBreakRefusals++;
            // Trim memo before insert.
            if (RefusalMemo.Count >= RefusalMemoCap) RefusalMemo.Clear();
            // Add returns false for a repeat, so a player hammering one block produces one audit
            // entry.
            if (RefusalMemo.Add((player.PlayerName ?? "<unknown>", cmd.X, cmd.Y, cmd.Z)))
            {
                Diag_HullBreakRefusalsAudited++;
                // Emit writes the audit line; Announce writes a one-time notice that the budget of
                // 200 is spent; other verdicts log nothing.
                RenteVo.Util.LogVerdict verdict = RefusalAuditBudget.Next();
                if (verdict == RenteVo.Util.LogVerdict.Emit)
                {
                    sapi.Logger.Audit("[RA:ship/hull-immutable] Refused break by {0} on hull-marked block ({1},{2},{3}) of moving ship #{4}.",
                        player.PlayerName, cmd.X, cmd.Y, cmd.Z, chunkyShip.EntityId);
                }
                else if (verdict == RenteVo.Util.LogVerdict.Announce)
                {
                    sapi.Logger.Audit("[RA:ship/hull-immutable] refusal-audit budget of {0} distinct (player, block) events spent; further refusals are counted only in Diag_HullBreakRefusals / Diag_HullBreakRefusalsAudited. Repeats on the same block were already deduped before this budget applied.", RefusalAuditBudget.Budget);
                }
            }
            TryEmitImmutabilityRefusal(chunkyShip, subId, ship, cmd, player, effectivelyDocked);
            // False here makes the prefix skip the original and report failure.
            return false;
        }

        /// <summary>
        /// Emits `block.place.attempt` to ShipEventLog for place packets on a ship
        /// sub-dimension: block position, face, hit position, player position and eye
        /// position, ship and dimension yaw, and the block's suggested horizontal and
        /// vertical orientation faces for that selection.
        /// </summary>
        private static void TryEmitPlaceAttempt(Packet_ClientBlockPlaceOrBreak cmd, ServerPlayer player)
        {
            if (!ShipEventLog.IsActive) return;
            int subId = Dimensions.SubDimensionIdForPos(cmd.X, cmd.Z);
            // Same sub-dimension threshold as the break path; place packets outside ship space are
            // not logged.
            if (subId < ShipwrightSubIdMin) return;
            var sapi = Sapi;
            if (sapi is null) return;
            EntityChunkyShip ship = FindShipBySubDim(sapi, subId);
            if (ship is null) return;
            IMiniDimension dim = ship.Dimension;

            string faceName = null;
            // OnBlockFace comes from the client, so it is range-checked before indexing ALLFACES.
            if (cmd.OnBlockFace >= 0 && cmd.OnBlockFace < Vintagestory.API.MathTools.BlockFacing.ALLFACES.Length)
            {
                faceName = Vintagestory.API.MathTools.BlockFacing.ALLFACES[cmd.OnBlockFace]?.Code;
            }

            double hitX = Vintagestory.Common.CollectibleNet.DeserializeDouble(cmd.HitX);
            double hitY = Vintagestory.Common.CollectibleNet.DeserializeDouble(cmd.HitY);
            double hitZ = Vintagestory.Common.CollectibleNet.DeserializeDouble(cmd.HitZ);

            double playerPosX = 0, playerPosY = 0, playerPosZ = 0;
            double playerEyeX = 0, playerEyeY = 0, playerEyeZ = 0;
            EntityPlayer entityPlayer = player?.Entity;
            if (entityPlayer is not null)
            {
                playerPosX = entityPlayer.Pos.X;
                playerPosY = entityPlayer.Pos.Y;
                playerPosZ = entityPlayer.Pos.Z;
                playerEyeX = playerPosX + entityPlayer.LocalEyePos.X;
                playerEyeY = playerPosY + entityPlayer.LocalEyePos.Y;
                playerEyeZ = playerPosZ + entityPlayer.LocalEyePos.Z;
            }

            double shipYaw = ship.Pos?.Yaw ?? 0;
            double dimYaw  = dim?.CurrentPos?.Yaw ?? 0;

            string suggestedHorizontalFace = null;
            string suggestedVerticalFace = null;

            if (entityPlayer is not null && cmd.OnBlockFace >= 0 && cmd.OnBlockFace < Vintagestory.API.MathTools.BlockFacing.ALLFACES.Length)
            {
                try
                {
                    // Build the BlockSelection from the wire fields the client sent.
                    var sel = new Vintagestory.API.Common.BlockSelection
                    {
                        DidOffset = cmd.DidOffset > 0,
                        Face = Vintagestory.API.MathTools.BlockFacing.ALLFACES[cmd.OnBlockFace],
                        Position = new Vintagestory.API.MathTools.BlockPos(cmd.X, cmd.Y, cmd.Z),
                        HitPosition = new Vintagestory.API.MathTools.Vec3d(hitX, hitY, hitZ),
                        SelectionBoxIndex = cmd.SelectionBoxIndex,
                        SelectionBoxId = cmd.SelectionBoxId
                    };
                    // Wrapped in try because the selection is rebuilt from client fields that may
                    // not describe a valid placement.
                    var hvFaces = Vintagestory.API.Common.Block.SuggestedHVOrientation(player, sel);
                    if (hvFaces != null && hvFaces.Length >= 2)
                    {
                        suggestedHorizontalFace = hvFaces[0]?.Code;
                        suggestedVerticalFace = hvFaces[1]?.Code;
                    }
                }
                catch
                {
                    // A failed orientation lookup leaves both suggested faces null.
                }
            }

            ShipEventLog.EmitBlockPlaceAttempt(
                ship.EntityId,
                cmd.X, cmd.Y, cmd.Z,
                cmd.DidOffset,
                cmd.OnBlockFace,
                faceName ?? "",
                hitX, hitY, hitZ,
                playerPosX, playerPosY, playerPosZ,
                playerEyeX, playerEyeY, playerEyeZ,
                shipYaw, dimYaw,
                suggestedHorizontalFace, suggestedVerticalFace, "unknown");
        }

        private static void TryEmitBreakAllowed(EntityChunkyShip ship, IMiniDimension dim, Packet_ClientBlockPlaceOrBreak cmd)
        {
            if (!ShipEventLog.IsActive) return;
            // Only the ship currently targeted by the event log is recorded.
            if (ship.EntityId != ShipEventLog.ActiveTarget.Item2) return;
            string blockCode;
            try
            {
                // The trailing 4 is passed through unchanged to GetBlockOrNull; any failure is
                // logged as "unknown".
                blockCode = dim.GetBlockOrNull(cmd.X, cmd.Y, cmd.Z, 4)?.Code?.ToShortString() ?? "unknown";
            }
            catch
            {
                blockCode = "unknown";
            }
            ShipEventLog.EmitBlockBreakAttempt(ship.EntityId, cmd.X, cmd.Y, cmd.Z, blockCode, true, null);
        }

        private static void TryEmitImmutabilityRefusal(EntityChunkyShip ship, int subId, IMiniDimension dim, Packet_ClientBlockPlaceOrBreak cmd, ServerPlayer player, bool isDocked)
        {
            if (!ShipEventLog.IsActive) return;
            if (ship.EntityId != ShipEventLog.ActiveTarget.Item2) return;
            string blockCode;
            try
            {
                blockCode = dim.GetBlockOrNull(cmd.X, cmd.Y, cmd.Z, 4)?.Code?.ToShortString() ?? "unknown";
            }
            catch
            {
                blockCode = "unknown";
            }
            ShipEventLog.EmitBlockBreakAttempt(ship.EntityId, cmd.X, cmd.Y, cmd.Z, blockCode, false, "immutable_hull");
            ShipEventLog.EmitHullImmutabilityBlock(
                ship.EntityId, subId,
                cmd.X, cmd.Y, cmd.Z,
                ship.AngularVelocityY,
                ship.VerticalDeltaY,
                ship.HorizontalDeltaX,
                ship.HorizontalDeltaZ,
                MotionEpsilon,
                isDocked,
                player.PlayerUID ?? "",
                player.PlayerName ?? "");
        }

        private static EntityChunkyShip FindShipBySubDim(ICoreServerAPI sapi, int subDimId)
        {
            foreach (Entity entity in sapi.World.LoadedEntities.Values)
            {
                // Matches the ship whose watched "dim" attribute equals the sub-dimension id; the
                // first match wins.
                if (entity is EntityChunkyShip chunkyShip && chunkyShip.WatchedAttributes.GetInt("dim", 0) == subDimId)
                {
                    return chunkyShip;
                }
            }
            return null;
        }

        private static bool TryReadDockedFlag(EntityChunkyShip ship, out bool docked)
        {
            docked = false;
            try
            {
                // Read by reflection because IsDocked is optional on the ship type; only a public
                // instance bool counts.
                var prop = ship.GetType().GetProperty("IsDocked", BindingFlags.Instance | BindingFlags.Public);
                if (prop is null) return false;
                var val = prop.GetValue(ship);
                if (val is bool b) { docked = b; return true; }
                return false;
            }
            catch
            {
                return false;
            }
        }

        // Refusal memo keyed on (playerName, x, y, z): repeated refused breaks on the same
        // block from the same player are audited once until the memo is cleared.
        private static readonly HashSet<(string, int, int, int)> RefusalMemo = new();

        // Audit budget for hull-immutability refusals. The refusal itself is always
        // enforced; only the audit line is suppressed past the budget.
        private static readonly RenteVo.Util.LogBudget RefusalAuditBudget =
            new RenteVo.Util.LogBudget(200, 0L);
    }

    /// <summary>
    /// Target resolved by name at patch time; a missing type or method throws and aborts this
    /// patch.
    /// </summary>
    [HarmonyPatch]
    internal static class TryModifyBlockInWorldHullImmutabilityPrefix
    {
        /// <summary>
        /// Resolves ServerSystemBlockSimulation.TryModifyBlockInWorld by name.
        /// </summary>
        [HarmonyTargetMethod]
        internal static MethodBase TargetMethod()
        {
            var type = AccessTools.TypeByName("Vintagestory.Server.ServerSystemBlockSimulation");
            if (type is null)
            {
                throw new InvalidOperationException(
                    "[shipwright] HullImmutabilityPrefix could not resolve ServerSystemBlockSimulation type.");
            }
            var method = AccessTools.Method(type, "TryModifyBlockInWorld");
            if (method is null)
            {
                throw new InvalidOperationException(
                    "[shipwright] HullImmutabilityPrefix could not resolve TryModifyBlockInWorld method.");
            }
            return method;
        }

        /// <summary>
        /// Prefix args: (ServerPlayer player, Packet_ClientBlockPlaceOrBreak cmd).
        /// Sets __result = false and skips the original when the break is refused.
        /// </summary>
        [HarmonyPrefix]
        internal static bool Prefix(ServerPlayer player, Packet_ClientBlockPlaceOrBreak cmd, ref bool __result)
        {
            try
            {
                // Any exception in the check allows the action, so a failure there never blocks
                // building.
                if (HullImmutabilityHelper.ShouldAllowBreak(cmd, player))
                {
                    return true;
                }
                // Refused. Surface "allowed = false" to vanilla logic so downstream
                // modify logic short-circuits.
                __result = false;
                return false;
            }
            catch (Exception ex)
            {
                HullImmutabilityHelper.Sapi?.Logger?.Error("[Shipwright] HullImmutabilityPrefix threw: {0}; letting vanilla logic run. Stack: {1}", ex.Message, ex.StackTrace);
                return true;
            }
        }
    }
}
