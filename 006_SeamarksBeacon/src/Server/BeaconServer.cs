/*
 * Keeps each connected player's client in step with the server's beacon registry, and saves the
 * registry in the world save so it survives a restart. On login a player gets the tuning values
 * and one full sync of the burning beacons within range of their eye. A tick re-checks visibility
 * every two seconds for players who moved 16 or more blocks, sending new beacons one by one and
 * dropped ones in a single remove packet. Registry add, change and remove events save the registry
 * and push the change to players who can see it, or take it away from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Seamarks.Beacon.Server;

/// <summary>
/// Server bootstrap for beacon networking. Syncs visible beacons to connecting players,
/// re-syncs when break/relight/fuel-out changes a beacon, and tracks which beacons each player has been shown.
/// </summary>
public sealed class BeaconServer : IDisposable
{
    private readonly ICoreServerAPI sapi;
    private readonly IServerNetworkChannel channel;
    public BeaconRegistry Registry => registry;

    private readonly BeaconRegistry registry = new BeaconRegistry();
    /// <summary>
    /// Keyed by PlayerUID; each entry holds the set of beacon positions that player's client has
    /// been sent.
    /// </summary>
    private readonly Dictionary<string, TrackedPlayer> trackedPlayers = new Dictionary<string, TrackedPlayer>();

    /// <summary>
    /// For example, an eye that moved 10 blocks since the last check is skipped; one that moved 20
    /// blocks is checked again.
    /// </summary>
    private const double RecheckMoveThreshold = 16.0; // blocks
    private const string SaveDataKey = "seamarks:beaconregistry";

    public BeaconServer(ICoreServerAPI sapi)
    {
        this.sapi = sapi;
        this.channel = sapi.Network.GetChannel("seamarks");

        sapi.Event.PlayerNowPlaying += OnPlayerNowPlaying;
        sapi.Event.PlayerDisconnect += OnPlayerDisconnect;
        // These handlers do all the saving and pushing, so any Upsert or Remove on the registry
        // reaches both the save data and the players.
        registry.BeaconAddedOrChanged += NotifyBeaconChanged;
        registry.BeaconRemoved += NotifyBeaconRemoved;
        sapi.Event.SaveGameLoaded += OnSaveGameLoaded;

        sapi.Event.RegisterGameTickListener(OnTick, 2000); // Re-check visible sets every two seconds.
    }

    /// <summary>When a world loads, the registry starts empty. Rehydrate it from the snapshot persisted by the
    /// last run so beacons that were still lit across a restart are still known and can be sent to players.</summary>
    private void OnSaveGameLoaded()
    {
        // A new, empty packet is used when the save has no entry for this key.
        BeaconFullSyncPacket snapshot = sapi.WorldManager.SaveGame
            .GetData(SaveDataKey, new BeaconFullSyncPacket());
        foreach (BeaconInfo info in snapshot.Beacons)
        {
            // Each Upsert fires NotifyBeaconChanged, so the snapshot is saved again once for every
            // beacon loaded.
            registry.Upsert(info);
        }
    }

    /// <summary>Persist the current registry so it survives a restart. Called after every
    /// add/change/remove from <see cref="NotifyBeaconChanged"/>/<see cref="NotifyBeaconRemoved"/>.</summary>
    private void PersistSnapshot()
    {
        // The snapshot holds the registry's current values as an array.
        var snapshot = new BeaconFullSyncPacket { Beacons = registry.All.Values.ToArray() };
        sapi.WorldManager.SaveGame.StoreData(SaveDataKey, snapshot);
    }

    private void OnPlayerNowPlaying(IServerPlayer player)
    {
        var tracked = new TrackedPlayer { Player = player };
        // A second login with the same UID replaces the earlier entry and its visible set.
        trackedPlayers[player.PlayerUID] = tracked;

        channel.SendPacket(BeaconTuningPacket.FromCurrent(), player); // Push tuning on login.

        EntityPlayer entity = player.Entity;
        // With no entity the set is empty, so an empty full sync is still sent. LastCheckedEyePos
        // stays null, so the first tick that finds an entity computes the set.
        HashSet<BlockPos> visible = entity != null
            ? ComputeVisibleSet(entity.Pos.XYZ.Add(entity.LocalEyePos))
            : new HashSet<BlockPos>();

        BeaconInfo[] initial = visible
            .Select(pos => registry.TryGet(pos, out BeaconInfo info) ? info : null)
            .Where(info => info != null)
            .ToArray();
        channel.SendPacket(new BeaconFullSyncPacket { Beacons = initial }, player);

        // The positions are recorded only after the full sync, so they match what the client was
        // sent.
        foreach (BlockPos pos in visible)
        {
            tracked.VisibleBeacons.Add(pos);
        }
    }

    private void OnPlayerDisconnect(IServerPlayer player) => trackedPlayers.Remove(player.PlayerUID);

    private HashSet<BlockPos> ComputeVisibleSet(Vec3d eyePos)
    {
        // The time is read once so every beacon in this pass is judged at the same moment.
        double nowHours = sapi.World.Calendar.TotalHours;
        var result = new HashSet<BlockPos>();
        foreach (BeaconInfo info in registry.All.Values)
        {
            if (IsVisible(info, eyePos, nowHours))
            {
                result.Add(info.Pos);
            }
        }
        return result;
    }

    private bool IsVisible(BeaconInfo info, Vec3d eyePos, double nowHours)
    {
        if (!info.IsBurning(nowHours))
        {
            return false;
        }
        // The range depends on how high the eye is above sea level. For example, an eye at Y 120
        // with sea level 110 gives a height of 10.
        float observerHeightAboveSea = (float)eyePos.Y - sapi.World.SeaLevel;
        float maxRange = BeaconVisibility.MaxRange(info, sapi.World.SeaLevel, observerHeightAboveSea);
        return info.Pos.DistanceTo(eyePos) <= maxRange;
    }

    private void OnTick(float dt)
    {
        foreach (TrackedPlayer tracked in trackedPlayers.Values)
        {
            UpdateVisibleSetForPlayer(tracked);
        }
    }

    private void UpdateVisibleSetForPlayer(TrackedPlayer tracked)
    {
        EntityPlayer entity = tracked.Player.Entity;
        if (entity == null)
        {
            return;
        }

        Vec3d eyePos = entity.Pos.XYZ.Add(entity.LocalEyePos);
        // A null last position means the player has never been checked, so the check always runs.
        if (tracked.LastCheckedEyePos != null && tracked.LastCheckedEyePos.DistanceTo(eyePos) < RecheckMoveThreshold)
        {
            return; // Player hasn't moved far enough since the last check.
        }
        // The position is stored as its own copy, which the next tick measures the movement
        // against.
        tracked.LastCheckedEyePos = eyePos.Clone();

        HashSet<BlockPos> nowVisible = ComputeVisibleSet(eyePos);

        // Both differences are turned into arrays before VisibleBeacons changes below, because the
        // second one is built by going through that same set.
        BlockPos[] newlyVisible = nowVisible.Where(p => !tracked.VisibleBeacons.Contains(p)).ToArray();
        BlockPos[] noLongerVisible = tracked.VisibleBeacons.Where(p => !nowVisible.Contains(p)).ToArray();

        if (newlyVisible.Length == 0 && noLongerVisible.Length == 0)
        {
            return;
        }

        foreach (BlockPos pos in newlyVisible)
        {
            if (registry.TryGet(pos, out BeaconInfo info))
            {
                channel.SendPacket(info, tracked.Player);
            }
            // The position is marked as shown even if the registry no longer has it.
            tracked.VisibleBeacons.Add(pos);
        }

        if (noLongerVisible.Length > 0)
        {
            // All dropped beacons go out in one packet.
            channel.SendPacket(new BeaconRemovePacket { Positions = noLongerVisible.Select(BeaconPosRef.From).ToArray() }, tracked.Player);
            foreach (BlockPos pos in noLongerVisible)
            {
                tracked.VisibleBeacons.Remove(pos);
            }
        }
    }

    /// <summary>Called when a beacon is added or its state changes.</summary>
    public void NotifyBeaconChanged(BeaconInfo info)
    {
        // The save happens before the players are notified, once per change.
        PersistSnapshot();
        double nowHours = sapi.World.Calendar.TotalHours;
        foreach (TrackedPlayer tracked in trackedPlayers.Values)
        {
            EntityPlayer entity = tracked.Player.Entity;
            if (entity == null)
            {
                continue;
            }
            Vec3d eyePos = entity.Pos.XYZ.Add(entity.LocalEyePos);
            // If the beacon is no longer visible to this player, a remove is sent only when their
            // client had been shown it.
            if (!IsVisible(info, eyePos, nowHours))
            {
                if (tracked.VisibleBeacons.Remove(info.Pos))
                {
                    channel.SendPacket(new BeaconRemovePacket { Positions = new[] { BeaconPosRef.From(info.Pos) } }, tracked.Player);
                }
                continue;
            }

            // The beacon is sent again even if it was already shown, so the client gets its new
            // state.
            channel.SendPacket(info, tracked.Player);
            tracked.VisibleBeacons.Add(info.Pos);
        }
    }

    public void NotifyBeaconRemoved(BlockPos pos)
    {
        PersistSnapshot();
        foreach (TrackedPlayer tracked in trackedPlayers.Values)
        {
            // Only players whose client had this beacon get a remove packet.
            if (tracked.VisibleBeacons.Remove(pos))
            {
                channel.SendPacket(new BeaconRemovePacket { Positions = new[] { BeaconPosRef.From(pos) } }, tracked.Player);
            }
        }
    }

    public void Dispose()
    {
        // This undoes the event subscriptions made in the constructor.
        sapi.Event.PlayerNowPlaying -= OnPlayerNowPlaying;
        sapi.Event.PlayerDisconnect -= OnPlayerDisconnect;
        registry.BeaconAddedOrChanged -= NotifyBeaconChanged;
        registry.BeaconRemoved -= NotifyBeaconRemoved;
        sapi.Event.SaveGameLoaded -= OnSaveGameLoaded;
    }

    /// <summary>
    /// One per connected player. VisibleBeacons is what that client has been sent;
    /// LastCheckedEyePos gates the tick's re-check.
    /// </summary>
    private sealed class TrackedPlayer
    {
        public required IServerPlayer Player { get; init; }
        public readonly HashSet<BlockPos> VisibleBeacons = new HashSet<BlockPos>();
        public Vec3d LastCheckedEyePos;
    }
}
