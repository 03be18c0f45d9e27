using System;
using HarmonyLib;
using RenteVo.Shipwright.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.Server;

namespace RenteVo.Shipwright.Patches;

/// <summary>
/// Harmony Postfix on <c>BlockEntityBed.RestPlayer</c>. If the bed sits on a chunky-ship
/// sub-dim and the player has been mounted long enough, encodes a snapshot of the bed's
/// ship-local position into the player's WatchedAttributes tree under the
/// <c>"raBedRespawn"</c> sub-tree. <see cref="ShipBedRespawnApplyPatch"/> reads the
/// snapshot back at respawn.
/// </summary>
[HarmonyPatch(typeof(BlockEntityBed), nameof(BlockEntityBed.RestPlayer))]
public static class ShipBedRespawnSetPatch
{
    /// <summary>Count of Postfix invocations.</summary>
    public static long PostfixInvocations;

    /// <summary>Count of Postfix invocations that actually wrote a new anchor block.</summary>
    public static long AnchorsWritten;

    [HarmonyPostfix]
    public static void Postfix(BlockEntityBed __instance)
    {
        PostfixInvocations++;
        if (__instance is null) return;

        if (__instance.MountedBy is not EntityPlayer player) return;
        var bedPos = __instance.Pos;
        if (bedPos is null) return;
        // Beds on a ship sit in a sub-dimension with id 1,000,000 or above; anything lower is
        // ordinary terrain and keeps the vanilla spawn.
        int subDimId = Vintagestory.API.Config.Dimensions.SubDimensionIdForPos(bedPos.X, bedPos.Z);
        if (subDimId < 1_000_000) return;
        var api = __instance.Api;
        if (api is null) return;

        // Only the server writes the anchor; the client copy of WatchedAttributes receives it
        // through the dirty-path sync.
        if (api.Side != EnumAppSide.Server) return;

        string playerUid = player.PlayerUID;
        if (string.IsNullOrEmpty(playerUid)) return;

        // --- min-hours gate (BedRespawnMinHours) ---
        double mountStart = ShipBedRespawnConstants.MountStartByPlayerUid
            .GetOrAdd(playerUid, api.World.Calendar.TotalHours);
        // GetOrAdd seeds the start time with the current hour when DidMount was missed, so the
        // first rest after such a gap gives zero elapsed hours and is gated out.
        double hoursElapsed = api.World.Calendar.TotalHours - mountStart;
        double minHours = ResolveMinHoursThreshold(api);
        // With the default of 6.0, a player who mounted at hour 100 gets no anchor from a rest at
        // hour 105.9 and gets one at hour 106.
        if (hoursElapsed < minHours) return;

        // Sub-dimension ids are laid out on a 4096-wide grid of 16384-block regions, each with its
        // origin at +8192. For id 1,000,001: column 1001, row 244, so the base X is 8192 +
        // 1001*16384.
        int localX = bedPos.X - 8192
                   - ((subDimId % 4096) * 16384);
        int localY = bedPos.Y - 8192;
        int localZ = bedPos.Z - 8192
                   - ((subDimId / 4096) * 16384);

        // The last code part of the bed block is taken as its facing, with "north" when the block
        // is absent.
        string facing = __instance.Block?.LastCodePart() is { } lastPart ? lastPart : "north";

        var wa = player.WatchedAttributes;
        if (wa is null) return;

        var existing = wa.GetTreeAttribute("raBedRespawn");
        // An anchor identical to the stored one is not rewritten, which skips the sync traffic and
        // keeps setAtCalendar at its first capture.
        if (existing is not null
            && existing.GetInt("subDimId", 0) == subDimId
            && existing.GetInt("localX", 0) == localX
            && existing.GetInt("localY", 0) == localY
            && existing.GetInt("localZ", 0) == localZ
            && existing.GetString("facing", null) == facing)
        {
            return;
        }

        var tree = new TreeAttribute();
        tree.SetInt("subDimId", subDimId);
        tree.SetInt("localX", localX);
        tree.SetInt("localY", localY);
        tree.SetInt("localZ", localZ);
        tree.SetString("facing", facing);
        tree.SetDouble("setAtCalendar", api.World.Calendar.TotalHours);

        wa["raBedRespawn"] = tree;
        // Replacing the tree is not enough to sync; the path must be marked dirty for the client
        // to receive it.
        wa.MarkPathDirty("raBedRespawn");
        AnchorsWritten++;

        // --- announcement (BedRespawnAnnouncements) ---
        if (ShouldFireAnnouncements(api))
        {
            (api.World.PlayerByUid(player.PlayerUID) as Vintagestory.API.Server.IServerPlayer)?
                .SendIngameError("", Lang.Get("rentevo:bedrespawn-set"));
        }
    }

    /// <summary>Minimum mounted hours before an anchor is written.</summary>
    private static double ResolveMinHoursThreshold(ICoreAPI api)
    {
        return RenteVoModSystem.Config?.BedRespawnMinHours ?? 6.0;
    }

    /// <summary>Announcement toggle.</summary>
    private static bool ShouldFireAnnouncements(ICoreAPI api)
    {
        return RenteVoModSystem.Config?.BedRespawnAnnouncements ?? true;
    }
}

/// <summary>
/// Tracks when each player mounted a bed by patching BlockEntityBed.DidMount and
/// DidUnmount. The capture Postfix on RestPlayer reads the mount-start timestamp
/// for its min-hours gate.
/// </summary>
public static class ShipBedRespawnMountTracker
{
    /// <summary>Counts Postfix invocations of DidMount and DidUnmount.</summary>
    public static long MountObservations;
    public static long UnmountObservations;

    /// <summary>Live number of PlayerUids currently tracked.</summary>
    public static int LiveTrackerEntries => ShipBedRespawnConstants.MountStartByPlayerUid.Count;

    [HarmonyPatch(typeof(Vintagestory.GameContent.BlockEntityBed), nameof(Vintagestory.GameContent.BlockEntityBed.DidMount))]
    [HarmonyPostfix]
    // ReSharper disable once UnusedMember.Global — Harmony patch entry point.
    public static void PostMount(Vintagestory.GameContent.BlockEntityBed __instance, EntityAgent entityAgent)
    {
        MountObservations++;
        if (__instance is null) return;

        if (entityAgent is not EntityPlayer player) return;
        var api = __instance.Api;
        if (api is null) return;

        if (api.Side != EnumAppSide.Server) return;

        string playerUid = player.PlayerUID;
        if (string.IsNullOrEmpty(playerUid)) return;

        // Each mount overwrites the start time, so the min-hours gate counts from the most recent
        // mount only.
        ShipBedRespawnConstants.MountStartByPlayerUid[playerUid] = api.World.Calendar.TotalHours;
    }

    [HarmonyPatch(typeof(Vintagestory.GameContent.BlockEntityBed), nameof(Vintagestory.GameContent.BlockEntityBed.DidUnmount))]
    [HarmonyPostfix]
    // ReSharper disable once UnusedMember.Global — Harmony patch entry point.
    public static void PostUnmount(Vintagestory.GameContent.BlockEntityBed __instance, EntityAgent entityAgent)
    {
        UnmountObservations++;

        if (entityAgent is not EntityPlayer player) return;

        string playerUid = player.PlayerUID;
        if (string.IsNullOrEmpty(playerUid)) return;

        // Removal runs on both sides and for any bed, since TryRemove on a missing key does
        // nothing.
        ShipBedRespawnConstants.MountStartByPlayerUid.TryRemove(playerUid, out _);
    }
}

/// <summary>
/// Harmony Postfix on <c>ServerPlayer.GetSpawnPosition</c>.
/// Reads the <c>"raBedRespawn"</c> snapshot off the player's WatchedAttributes tree
/// and, if the snapshot carries a chunky-ship sub-dim, resolves the ship and transforms
/// the stored ship-local coords to world coords. If the ship cannot be resolved the
/// Postfix falls through to the engine default.
/// </summary>
[HarmonyPatch(typeof(ServerPlayer), nameof(ServerPlayer.GetSpawnPosition))]
public static class ShipBedRespawnApplyPatch
{
    public static long PostfixInvocations;
    public static long Substituted;
    public static long FellThroughShipUnloaded;

    [HarmonyPostfix]
    public static void Postfix(ServerPlayer __instance, ref FuzzyEntityPos? __result)
    {
        PostfixInvocations++;
        // Substitution needs the engine's default result to modify; with a null result the spawn
        // stays as is.
        if (__instance is null || __result is null) return;

        var player = __instance.Entity;
        if (player is null) return;

        var wa = player.WatchedAttributes;
        var snapshot = wa?.GetTreeAttribute("raBedRespawn");
        if (snapshot is null) return;

        int subDimId = snapshot.GetInt("subDimId", 0);
        // Anchors below the ship sub-dimension range, including the 0 read from a missing key, are
        // ignored.
        if (subDimId < 1_000_000) return;

        int localX = snapshot.GetInt("localX", 0);
        int localY = snapshot.GetInt("localY", 0);
        int localZ = snapshot.GetInt("localZ", 0);
        string facingCode = snapshot.GetString("facing", "north");

        var world = player.World;
        if (world is null) return;

        // When the ship is not loaded, the engine default spawn is kept and the anchor stays
        // stored for a later respawn.
        if (!BlockPosShipResolver.TryGetShipBySubDimId(world, subDimId, out EntityChunkyShip? ship)
            || ship is null || ship.Dimension is null)
        {
            FellThroughShipUnloaded++;
            return;
        }

        int rowX = subDimId % 4096;
        int rowZ = subDimId / 4096;
        double regionX = 8192d + rowX * 16384d + localX + 0.5;
        // Region Y uses a base of 40960, while capture subtracted 8192, so the two frames differ
        // by 32768 on Y, the same shift the seat patch applies. The +0.5 offsets centre the spawn
        // in the block.
        double regionY = 40960d + localY + 0.5;
        double regionZ = 8192d + rowZ * 16384d + localZ + 0.5;

        Vec3d worldSpot = MiniDimCoords.OffsetToWorld(regionX, regionY, regionZ, ship.Dimension, ship.Pos);

        var facing = BlockFacing.FromCode(facingCode);
        // Each horizontal facing index adds a quarter turn, plus a further quarter-turn offset;
        // index 2 gives 1.5π.
        float yawFromFacing = facing is not null
            ? (facing.HorizontalAngleIndex * (float)Math.PI * 0.5f) + ((float)Math.PI * 0.5f)
            : 0f;

        var spawn = __result;
        spawn.X = worldSpot.X;
        spawn.Y = worldSpot.Y;
        spawn.Z = worldSpot.Z;
        // Adding the ship's yaw turns the bed facing with the vessel's current heading.
        spawn.Yaw = ship.Pos.Yaw + yawFromFacing;
        // Radius 0 places the player exactly at the bed, and UsesLeft -1 is passed to the engine
        // as the use count.
        spawn.Radius = 0f;
        spawn.UsesLeft = -1;

        Substituted++;
    }
}

/// <summary>
/// Harmony Postfix on <c>ServerPlayer.SetSpawnPosition</c>.
/// Clears the auto-captured bed-anchor attribute when the spawn position is set
/// explicitly, so the explicit spawn is no longer overridden by the bed-respawn
/// substitution.
/// </summary>
[HarmonyPatch(typeof(ServerPlayer), nameof(ServerPlayer.SetSpawnPosition))]
public static class ShipBedRespawnClearOnSpawnSetPatch
{
    public static long PostfixInvocations;
    public static long AnchorsCleared;

    [HarmonyPostfix]
    public static void Postfix(ServerPlayer __instance)
    {
        PostfixInvocations++;
        // A missing config defaults to clearing, so an explicit spawn wins over the bed anchor.
        if (!(RenteVoModSystem.Config?.BedRespawnClearOnExplicitSpawnSet ?? true)) return;
        if (__instance is null) return;

        var player = __instance.Entity;
        if (player is null) return;

        var wa = player.WatchedAttributes;
        if (wa is null) return;

        if (wa.GetTreeAttribute("raBedRespawn") is null) return;

        // Clearing here means the next GetSpawnPosition returns the explicit spawn unchanged.
        wa.RemoveAttribute("raBedRespawn");
        wa.MarkPathDirty("raBedRespawn");
        AnchorsCleared++;

        if (RenteVoModSystem.Config?.BedRespawnAnnouncements ?? true)
        {
            __instance.SendIngameError("", Lang.Get("rentevo:bedrespawn-cleared"));
        }
    }
}

/// <summary>
/// Idempotent install/uninstall pair. Uses a single Harmony instance with a unique ID.
/// </summary>
public static class ShipBedRespawnPatchInstaller
{
    private const string HarmonyId = "rentevo.shipwright.bedrespawn";
    private static Harmony? harmony;

    public static void Install(ICoreServerAPI sapi)
    {
        InstallShared();
    }

    public static void Install(Vintagestory.API.Client.ICoreClientAPI capi)
    {
        InstallShared();
    }

    private static void InstallShared()
    {
        // A second Install, from either side, is a no-op while a Harmony instance exists.
        if (harmony is not null) return;
        harmony = new Harmony(HarmonyId);
        harmony.CreateClassProcessor(typeof(ShipBedRespawnSetPatch)).Patch();
        harmony.CreateClassProcessor(typeof(ShipBedRespawnApplyPatch)).Patch();
        harmony.CreateClassProcessor(typeof(ShipBedRespawnClearOnSpawnSetPatch)).Patch();

        harmony.CreateClassProcessor(typeof(ShipBedRespawnMountTracker)).Patch();
    }

    /// <summary>Undoes all patches on this harmony instance. Safe to call on
    /// dispose; silently no-ops if install was never called.</summary>
    public static void Uninstall()
    {
        // Unpatching by ID removes only this installer's patches, and nulling the field allows a
        // later reinstall.
        harmony?.UnpatchAll(HarmonyId);
        harmony = null;
    }
}
