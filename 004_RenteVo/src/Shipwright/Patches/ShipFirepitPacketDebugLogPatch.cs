using System;
using System.Globalization;
using HarmonyLib;
using RenteVo.Util;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Server-side Harmony postfix patch on BlockEntityOpenableContainer.OnReceivedClientPacket
/// that emits a per-packet diagnostic line ONLY for container BEs in mini-dimensions (subId >= 1_000_000).
///
/// Each line records the BE type, position, sub-dim id, packet id, player, whether the chunk at the
/// raw position is missing from the main block accessor, any probe error and the payload length.
///
/// The patch is read-only on vanilla state -- we never call SetInvSlotItem or any other server-side
/// write.
/// </summary>
[HarmonyPatch(typeof(BlockEntityOpenableContainer), nameof(BlockEntityOpenableContainer.OnReceivedClientPacket))]
public static class ShipFirepitPacketDebugLogPatch
{
    private static string? logFilePath => DiagLog.ResolvedPath;

    [HarmonyPostfix]
    public static void Postfix(BlockEntityOpenableContainer __instance, IPlayer player, int packetid, byte[] data)
    {
        // Only the server handles received client packets, so any other side exits before reading
        // the position.
        if (__instance == null || __instance.Api?.Side != EnumAppSide.Server) return;
        BlockPos? pos = __instance.Pos;
        if (pos == null) return;

        int subDimId = Dimensions.SubDimensionIdForPos(pos.X, pos.Z);
        if (subDimId < 1_000_000) return; // dim 0 vanilla path untouched

        EnsureLogFilePath(__instance.Api);
        if (logFilePath == null) return;

        // Starts as true so that a probe that throws still reports the chunk as missing, with the
        // exception type in probeErr.
        bool dim0ChunkMissing = true;
        string probeErr = "";
        try
        {
            // The raw position, not the internal one, is probed, to show whether this lookup
            // reaches a dimension-0 chunk.
            dim0ChunkMissing = __instance.Api.World.BlockAccessor.GetChunkAtBlockPos(pos) == null;
        }
        catch (Exception ex)
        {
            probeErr = ex.GetType().Name;
        }

        try
        {
            string line = string.Format(
                CultureInfo.InvariantCulture,
                "{0:yyyy-MM-dd HH:mm:ss.fff} | be={1} | pos=({2},{3},{4}) | subId={5} | pid={6} {7} | player={8} | dim0_chunk_null={9} | probeErr={10} | dataLen={11}",
                DateTime.UtcNow,
                __instance.GetType().Name,
                pos.X, pos.Y, pos.Z,
                subDimId,
                packetid, PacketIdLabel(packetid),
                player?.PlayerName ?? "<null>",
                dim0ChunkMissing ? 1 : 0,
                string.IsNullOrEmpty(probeErr) ? "-" : probeErr,
                data?.Length ?? 0);
            DiagLog.Append(null, line);
        }
        catch (Exception)
        {
            // swallow; never let a debug patch break vanilla packet processing
        }
    }

    /// <summary>
    /// 1000 and 1001 are matched before the "&gt;= 1000" arm; switch arms are tested in order, so
    /// moving that arm up would hide both labels.
    /// </summary>
    private static string PacketIdLabel(int packetid) =>
        packetid switch
        {
            1000 => "[open-container]",
            1001 => "[close-container]",
            >= 1000 => "[unknown]",
            _ => "[inventory-packet]"  // slot indices -- cookware and fuel paths both land here
        };

    private static void EnsureLogFilePath(ICoreAPI? api) => DiagLog.EnsurePath(api);

    // Disk persistence and size cap via the shared Shipwright DiagFileLog.
    private static readonly DiagFileLog DiagLog = new("firepit-packet-debug.log", 200000);
}

public static class ShipFirepitPacketDebugLogPatchInstaller
{
    private const string HarmonyId = "rentevo.shipwright.firepitpacketdebug";
    private static Harmony? harmony = null;

    /// <summary>Install the server-side Harmony patch. Safe to call multiple times (idempotent guard).</summary>
    public static void Install(ICoreServerAPI sapi)
    {
        if (harmony != null) return;
        try
        {
            harmony = new Harmony(HarmonyId);
            harmony.CreateClassProcessor(typeof(ShipFirepitPacketDebugLogPatch)).Patch();
            // Logged at debug level, so a normal log shows nothing on a successful install;
            // failures are logged as errors below.
            ModLog.Debug(sapi.Logger, $"[shipwright] firepit-packet-debug patch installed (diagnostic-only; writes to ModData/rentevo/firepit-packet-debug.log for every server-side container packet on a mini-dim BE).");
        }
        catch (Exception ex)
        {
            sapi.Logger.Error("[shipwright] firepit-packet-debug patch failed to install: {0}\n{1}", ex.Message, ex.StackTrace);
            harmony = null;
        }
    }

    /// <summary>Uninstall the patch installed by Install.</summary>
    public static void Uninstall()
    {
        if (harmony == null) return;
        try { harmony.UnpatchAll(HarmonyId); } catch { /* best effort */ }
        harmony = null;
    }
}
