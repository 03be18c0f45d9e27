/*
 * On the server, records forensic events for hand interactions and block place/break requests
 * aimed at ship mini-dimensions. The installer resolves three ServerSystemBlockSimulation methods
 * by name and attaches two prefixes and one postfix by hand. Each hook returns early unless
 * ShipEventLog is active, the packet's X/Z map to a sub-dimension id of at least 1,000,000, and
 * ShipwrightProximity finds a ship for that id. It then gathers the target block, held item,
 * player position and yaw values and emits one event. Both prefixes return true on every path, and
 * every exception is swallowed, so tracing never stops or alters the original handlers.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Common;
using Vintagestory.Server;
using RenteVo.Shipwright.Util;

namespace RenteVo.Shipwright.Patches
{
    /// <summary>
    /// Server patch set: packet-receipt + setBlockEvent verdict
    /// instrumentation for multi-block-per-ship forensics.
    /// </summary>
    /// <remarks>
    /// Patches:
    /// <list type="bullet">
    /// <item>HandleBlockInteract (prefix) → block-interact-packet</item>
    /// <item>HandleBlockPlaceOrBreak (prefix) → placebreak-packet</item>
    /// <item>TryModifyBlockInWorld (postfix) → placebreak-verdict</item>
    /// </list>
    /// </remarks>
    public static class ShipPacketReceiptTracePatchInstaller
    {
        private const string HarmonyId = "rentevo.shipwright.packetreceipttrace";

        private static Harmony harmony;

        public static void Install(ILogger logger = null)
        {
            // A repeat call returns here, leaving the existing patches as they are.
            if (harmony != null) return;
            harmony = new Harmony(HarmonyId);

            try
            {
                // A type or method that cannot be resolved throws here. The catch below logs it,
                // so Install itself never throws to its caller.
                Type serverSystemBlockSimulationType =
                    AccessTools.TypeByName("Vintagestory.Server.ServerSystemBlockSimulation")
                    ?? throw new InvalidOperationException(
                        "[shipwright] ShipPacketReceiptTracePatchInstaller could not resolve ServerSystemBlockSimulation type");

                MethodInfo handleBlockInteract =
                    AccessTools.Method(serverSystemBlockSimulationType, "HandleBlockInteract")
                    ?? throw new InvalidOperationException("[shipwright] Could not resolve HandleBlockInteract");
                MethodInfo handlePlaceOrBreak =
                    AccessTools.Method(serverSystemBlockSimulationType, "HandleBlockPlaceOrBreak")
                    ?? throw new InvalidOperationException("[shipwright] Could not resolve HandleBlockPlaceOrBreak");
                MethodInfo tryModifyBlockInWorld =
                    AccessTools.Method(serverSystemBlockSimulationType, "TryModifyBlockInWorld")
                    ?? throw new InvalidOperationException("[shipwright] Could not resolve TryModifyBlockInWorld");

                // 1. HandleBlockInteract prefix
                var prefix1 = new HarmonyMethod(
                    AccessTools.Method(typeof(HandleBlockInteractTracePrefix), "Prefix"));
                // All three methods are resolved before any patch is applied, so a missing method
                // throws before anything is patched.
                harmony.Patch(handleBlockInteract, prefix: prefix1);

                // 2. HandleBlockPlaceOrBreak prefix
                var prefix2 = new HarmonyMethod(
                    AccessTools.Method(typeof(HandleBlockPlaceOrBreakTracePrefix), "Prefix"));
                harmony.Patch(handlePlaceOrBreak, prefix: prefix2);

                // 3. TryModifyBlockInWorld postfix (verdict)
                var postfix3 = new HarmonyMethod(
                    AccessTools.Method(typeof(TryModifyBlockInWorldVerdictPostfix), "Postfix"));
                harmony.Patch(tryModifyBlockInWorld, postfix: postfix3);

                // The logger is optional; with null, success and failure pass silently.
                logger?.Notification("[Shipwright] ShipPacketReceiptTracePatchInstaller: patched HandleBlockInteract (prefix), HandleBlockPlaceOrBreak (prefix), TryModifyBlockInWorld (postfix). v7 events will emit when ShipEventLog is active.");
            }
            catch (Exception ex)
            {
                logger?.Error("[Shipwright] ShipPacketReceiptTracePatchInstaller failed to apply patches: " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        public static void Uninstall()
        {
            if (harmony == null) return;
            // Only patches under this Harmony id are removed.
            harmony.UnpatchAll(HarmonyId);
            harmony = null;
        }
    }

    /// <summary>Prefix for HandleBlockInteract: emits block-interact-packet event.</summary>
    internal static class HandleBlockInteractTracePrefix
    {
        /// <summary>
        /// Harmony binds packet and client to the original's arguments by parameter name. Returning
        /// true lets HandleBlockInteract run normally.
        /// </summary>
        internal static bool Prefix(Packet_Client packet, ConnectedClient client)
        {
            // This check comes first, so no packet work is done while the event log is inactive.
            if (!ShipEventLog.IsActive) return true;

            try
            {
                var handInteract = packet?.HandInteraction;
                if (handInteract == null) return true;

                // X and Z alone decide the sub-dimension. Ids below 1,000,000 are not mini-dims
                // and produce no event.
                int subDimId = Dimensions.SubDimensionIdForPos(handInteract.X, handInteract.Z);
                if (subDimId < 1_000_000) return true;

                var player = client?.Player;
                if (player == null) return true;

                // An interaction inside a mini-dim with no matching ship produces no event.
                var ship = ShipwrightProximity.FindShipBySubDimensionId(player.Entity.World, subDimId);
                if (ship == null) return true;

                // Decode doubles
                double hitX = CollectibleNet.DeserializeDoublePrecise(handInteract.HitX);
                // Interaction hit coordinates are decoded with DeserializeDoublePrecise, while the
                // place/break prefix uses DeserializeDouble.
                double hitY = CollectibleNet.DeserializeDoublePrecise(handInteract.HitY);
                double hitZ = CollectibleNet.DeserializeDoublePrecise(handInteract.HitZ);
                int onBlockFace = handInteract.OnBlockFace;
                // The range check turns a negative or too-large face index into "invalid" instead
                // of an index exception.
                string onBlockFaceStr = onBlockFace >= 0 && onBlockFace < BlockFacing.ALLFACES.Length
                    ? BlockFacing.ALLFACES[onBlockFace].Code : "invalid";
                // Values 0–7 map to names; any other value is recorded as "Unknown" while the raw
                // number is still emitted alongside.
                string enumHandInteractStr = handInteract.EnumHandInteract switch
                {
                    0 => "StartHeldItemUse",
                    1 => "CancelHeldItemUse",
                    2 => "StopHeldItemUse",
                    3 => "StepHeldItemUse",
                    4 => "StartBlockUse",
                    5 => "CancelBlockUse",
                    6 => "StopBlockUse",
                    7 => "StepBlockUse",
                    _ => "Unknown"
                };

                var pos = new BlockPos(handInteract.X, handInteract.Y, handInteract.Z);
                pos.dimension = 1;
                string blockAt = "unknown";
                try
                {
                    // A failed block lookup keeps "unknown" without dropping the event; a null
                    // block is recorded as "air".
                    blockAt = player.Entity.World.BlockAccessor.GetBlock(pos)?.Code?.ToShortString() ?? "air";
                }
                catch { }

                // "empty" stays when the active hotbar slot holds nothing. "unknown" marks a stack
                // whose collectible has no code.
                string itemCode = "empty";
                try
                {
                    var itemStack = player.InventoryManager?.ActiveHotbarSlot?.Itemstack;
                    if (itemStack != null)
                        itemCode = itemStack.Collectible?.Code?.ToShortString() ?? "unknown";
                }
                catch { }

                // NaN stands in for a missing entity position, so the event is still emitted and
                // the gap shows in the log.
                var playerPos = player.Entity?.Pos;
                double playerFeetX = playerPos?.X ?? double.NaN;
                double playerFeetY = playerPos?.Y ?? double.NaN;
                double playerFeetZ = playerPos?.Z ?? double.NaN;
                // The eye position is the feet position plus the entity's local eye offset. It is
                // an all-NaN vector when either part is missing.
                Vec3d eyePos = playerPos != null && player.Entity?.LocalEyePos != null
                    ? playerPos.XYZ.Add(player.Entity.LocalEyePos)
                    : new Vec3d(double.NaN, double.NaN, double.NaN);

                // Both the ship entity's yaw and the mini-dimension's current yaw are recorded,
                // each NaN when unavailable, so the two can be compared in one event.
                float shipYaw = (float?)ship.Pos?.Yaw ?? float.NaN;
                float dimCurrentYaw = (float?)ship.Dimension?.CurrentPos?.Yaw ?? float.NaN;

                ShipEventLog.EmitInteractionPacket(
                    ship.EntityId,
                    handInteract.X, handInteract.Y, handInteract.Z,
                    handInteract.UseType, handInteract.MouseButton,
                    onBlockFace, onBlockFaceStr,
                    hitX, hitY, hitZ,
                    handInteract.EnumHandInteract, enumHandInteractStr,
                    blockAt, itemCode,
                    playerFeetX, playerFeetY, playerFeetZ, eyePos.X, eyePos.Y, eyePos.Z,
                    shipYaw, dimCurrentYaw
                );
            }
            catch { }

            // Reached on every path, including after a swallowed exception, so HandleBlockInteract
            // always runs.
            return true;
        }
    }

    /// <summary>Prefix for HandleBlockPlaceOrBreak: emits placebreak-packet event.</summary>
    internal static class HandleBlockPlaceOrBreakTracePrefix
    {
        /// <summary>
        /// Same gating as the interaction prefix, applied to place/break packets. Returning true
        /// keeps the original handler running.
        /// </summary>
        internal static bool Prefix(Packet_Client packet, ConnectedClient client)
        {
            if (!ShipEventLog.IsActive) return true;

            try
            {
                var blockPlace = packet?.BlockPlaceOrBreak;
                if (blockPlace == null) return true;

                int subDimId = Dimensions.SubDimensionIdForPos(blockPlace.X, blockPlace.Z);
                if (subDimId < 1_000_000) return true;

                var player = client?.Player;
                if (player == null) return true;

                var ship = ShipwrightProximity.FindShipBySubDimensionId(player.Entity.World, subDimId);
                if (ship == null) return true;

                // Place/break hit coordinates are decoded with DeserializeDouble, unlike the
                // interaction prefix.
                double hitX = CollectibleNet.DeserializeDouble(blockPlace.HitX);
                double hitY = CollectibleNet.DeserializeDouble(blockPlace.HitY);
                double hitZ = CollectibleNet.DeserializeDouble(blockPlace.HitZ);
                int onBlockFace = blockPlace.OnBlockFace;
                string onBlockFaceStr = onBlockFace >= 0 && onBlockFace < BlockFacing.ALLFACES.Length
                    ? BlockFacing.ALLFACES[onBlockFace].Code : "invalid";

                var pos = new BlockPos(blockPlace.X, blockPlace.Y, blockPlace.Z);
                pos.dimension = 1;
                string blockAt = "unknown";
                try
                {
                    blockAt = player.Entity.World.BlockAccessor.GetBlock(pos)?.Code?.ToShortString() ?? "air";
                }
                catch { }

                string itemCode = "empty";
                // itemClass is added here beyond the interaction event. Both fields stay "empty"
                // with no held stack.
                string itemClass = "empty";
                try
                {
                    var itemStack = player.InventoryManager?.ActiveHotbarSlot?.Itemstack;
                    if (itemStack != null)
                    {
                        itemCode = itemStack.Collectible?.Code?.ToShortString() ?? "unknown";
                        // Class is converted with ToString, so the enum name is logged rather than
                        // its number.
                        itemClass = itemStack.Class.ToString();
                    }
                }
                catch { }

                var playerPos = player.Entity?.Pos;
                double playerFeetX = playerPos?.X ?? double.NaN;
                double playerFeetY = playerPos?.Y ?? double.NaN;
                double playerFeetZ = playerPos?.Z ?? double.NaN;

                float shipYaw = (float?)ship.Pos?.Yaw ?? float.NaN;
                float dimCurrentYaw = (float?)ship.Dimension?.CurrentPos?.Yaw ?? float.NaN;

                // The event carries Mode and DidOffset straight from the packet, with no name
                // mapping.
                ShipEventLog.EmitPlacebreakPacket(
                    ship.EntityId,
                    blockPlace.X, blockPlace.Y, blockPlace.Z,
                    blockPlace.Mode, blockPlace.DidOffset,
                    onBlockFace, onBlockFaceStr,
                    hitX, hitY, hitZ,
                    blockAt, itemCode, itemClass,
                    playerFeetX, playerFeetY, playerFeetZ,
                    shipYaw, dimCurrentYaw
                );
            }
            catch { }

            // Always true, so HandleBlockPlaceOrBreak proceeds whatever happened above.
            return true;
        }
    }

    /// <summary>Postfix for TryModifyBlockInWorld: emits placebreak-verdict event.</summary>
    internal static class TryModifyBlockInWorldVerdictPostfix
    {
        /// <summary>
        /// __result is Harmony's name for the original's return value, so the verdict event records
        /// whether TryModifyBlockInWorld succeeded.
        /// </summary>
        internal static void Postfix(ServerPlayer player, Packet_ClientBlockPlaceOrBreak cmd, bool __result)
        {
            if (!ShipEventLog.IsActive) return;
            // This check sits outside the try because cmd.X and cmd.Z are read next.
            if (cmd == null) return;

            try
            {
                int subDimId = Dimensions.SubDimensionIdForPos(cmd.X, cmd.Z);
                if (subDimId < 1_000_000) return;

                // Without a world the ship lookup cannot run, so no verdict is emitted.
                if (player?.Entity?.World == null) return;
                var ship = ShipwrightProximity.FindShipBySubDimensionId(player.Entity.World, subDimId);
                if (ship == null) return;

                ShipEventLog.EmitPlacebreakVerdict(
                    ship.EntityId,
                    cmd.X, cmd.Y, cmd.Z,
                    cmd.Mode,
                    __result
                );
            }
            catch { }
        }
    }
}
