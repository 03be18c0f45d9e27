/*
 * Runs only on the server and, every 2000 ms, sends each online player box highlights for the
 * shipyard build zones near them. Each tick first reduces the registry's zones to intact
 * ShipyardBuild zones whose corner idols pass IsZoneRenderable. It then refreshes, against that
 * shared list, every online player that is an IServerPlayer with an entity. For each player, a map
 * from zone id to slot index (0 to 31, sent as highlight slot 7100 plus the index) lets a zone
 * keep its slot while it stays in range. The same map lets the slot be blanked once the zone
 * leaves range. A player's map is dropped when they disconnect.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using RenteVo.Idol;
using RenteVo.Systems;
using System.Runtime.CompilerServices;

namespace RenteVo.Shipwright
{
    public class ShipyardZoneOverlaySystem : ModSystem
    {
        /// <summary>
        /// Tick period in milliseconds, which is also the longest a change in zone state or player
        /// position waits before the highlights follow it.
        /// </summary>
        private const int TICK_INTERVAL_MS = 2000;
        /// <summary>
        /// Extra Chebyshev distance, in blocks, added to a zone's shape radius when deciding
        /// whether a player is close enough to be shown the zone.
        /// </summary>
        private const int ProximityRadius = 128;
        
        /// <summary>
        /// Slot ids sent to the client are this value plus a per-player index, so each player's
        /// overlay uses slots 7100 to 7131.
        /// </summary>
        private const int BaseHighlightSlot = 7100;
        /// <summary>
        /// Number of slot indices available per player; zones in range beyond this count get no
        /// highlight on that tick.
        /// </summary>
        private const int MaxConcurrentZones = 32;

        private ICoreServerAPI sapi = null!;
        private long tickListenerId;

        /// <summary>
        /// Looked up on the first tick that finds the registry and reused after that; it is null
        /// before then and again after Dispose.
        /// </summary>
        private ProtectedZoneRegistry? cachedRegistry;

        /// <summary>
        /// Player UID to (zone id to slot index). Entries survive across ticks, so a zone that
        /// stays in range keeps its slot, and an entry whose zone is no longer selected marks a
        /// slot that must be blanked.
        /// </summary>
        private readonly Dictionary<string, Dictionary<long, int>> perPlayerSlots
            = new Dictionary<string, Dictionary<long, int>>();

        /// <summary>
        /// Corner buffers reused for every box; they are copied before sending because the next
        /// iteration overwrites them.
        /// </summary>
        private readonly BlockPos scratchMin = new BlockPos(0, 0, 0);
        private readonly BlockPos scratchMax = new BlockPos(0, 0, 0);

        public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Server;

        public override void StartServerSide(ICoreServerAPI api)
        {
            this.sapi = api;

            // The returned id is kept so that Dispose can remove this listener.
            this.tickListenerId = api.Event.RegisterGameTickListener(OnTick, TICK_INTERVAL_MS);

            api.Event.PlayerDisconnect += OnPlayerDisconnect;

            api.Logger.Notification(
                $"[RenteVo] ShipyardZoneOverlaySystem started " +
                $"(tick={TICK_INTERVAL_MS} ms, proximity={ProximityRadius} blocks, " +
                $"slots {BaseHighlightSlot}..{BaseHighlightSlot + MaxConcurrentZones - 1}).");
        }

        /// <summary>
        /// The listener id is zeroed after unregistering, so a second Dispose does not unregister
        /// again; the null check covers a Dispose that runs without a prior start.
        /// </summary>
        public override void Dispose()
        {
            if (this.sapi != null)
            {
                if (this.tickListenerId != 0)
                {
                    this.sapi.Event.UnregisterGameTickListener(this.tickListenerId);
                    this.tickListenerId = 0;
                }
                this.sapi.Event.PlayerDisconnect -= OnPlayerDisconnect;
            }

            this.perPlayerSlots.Clear();
            this.cachedRegistry = null;
            this.sapi = null!;
        }

        private void OnPlayerDisconnect(IServerPlayer player)
        {
            // Only the server-side slot records are removed here; no blank highlight is sent to
            // the player who is leaving.
            if (player == null || player.PlayerUID == null) return;
            this.perPlayerSlots.Remove(player.PlayerUID);
        }

        private void OnTick(float dt)
        {
            if (this.sapi == null) return;

            if (this.cachedRegistry == null)
            {
                // If the registry is not yet available, the tick is skipped and the lookup is
                // tried again on the next tick.
                this.cachedRegistry = this.sapi.ModLoader.GetModSystem<ProtectedZoneRegistry>(true);
                if (this.cachedRegistry == null) return;
            }

            // Built once per tick and shared by all players, so the block-entity corner checks in
            // IsZoneRenderable run once per zone rather than once per player.
            List<ProtectedZone> allRenderableZones = new List<ProtectedZone>();
            foreach (ProtectedZone zone in this.cachedRegistry.AllZones)
            {
                if (zone.Kind == ZoneKind.ShipyardBuild && zone.IsIntact && IsZoneRenderable(zone))
                {
                    allRenderableZones.Add(zone);
                }
            }

            foreach (IPlayer player in this.sapi.World.AllOnlinePlayers)
            {
                if (!(player is IServerPlayer srvPlayer)) continue;
                if (player.Entity == null) continue;

                RefreshHighlightsForPlayer(srvPlayer, allRenderableZones);
            }
        }

        /// <summary>
        /// Brings one player's highlights in line with the zones near them in four steps. It
        /// selects the zones in range, blanks the slots of zones that are no longer selected, gives
        /// the lowest free slots to newly selected zones, and then resends a box for every selected
        /// zone that holds a slot.
        /// </summary>
        private void RefreshHighlightsForPlayer(IServerPlayer player, List<ProtectedZone> allZones)
        {
            if (this.sapi == null) return;
            EntityPos playerPos = player.Entity.Pos;
            
            List<ProtectedZone> zonesToRender = new List<ProtectedZone>(allZones.Count);
            
            // The player position is truncated to whole blocks, so every distance below is an
            // integer.
            int pCx = (int)playerPos.X;
            int pCy = (int)playerPos.Y;
            int pCz = (int)playerPos.Z;
            
            foreach (ProtectedZone z in allZones)
            {
                // Worked example: a player at (100, 64, 200) and a zone centroid at (240, 70, 210)
                // with shape radius 20 give dx=140, dy=6 and dz=10. That is a Chebyshev distance
                // of 140, within 128+20=148, so the zone is selected; at centroid X 250 the
                // distance would be 150 and the zone skipped.
                int dx = Math.Abs(z.CentroidX - pCx);
                int dy = Math.Abs(z.CentroidY - pCy);
                int dz = Math.Abs(z.CentroidZ - pCz);
                int chebyshev = Math.Max(dx, Math.Max(dy, dz));
                
                // The larger half-extent widens the allowed range by the zone's size, so a large
                // zone is selected before its centroid comes within 128 blocks.
                int shapeRadius = Math.Max(z.HalfExtentXZ, z.EffectiveHalfExtentZ);
                
                if (chebyshev <= ProximityRadius + shapeRadius)
                {
                    zonesToRender.Add(z);
                }
            }

            if (!perPlayerSlots.TryGetValue(player.PlayerUID, out Dictionary<long, int>? playerSlot))
            {
                playerSlot = new Dictionary<long, int>();
                perPlayerSlots[player.PlayerUID] = playerSlot;
            }

            HashSet<long> currentlyActiveIds = new HashSet<long>(zonesToRender.Count);
            foreach (ProtectedZone z in zonesToRender) currentlyActiveIds.Add(z.Id);

            // Stale ids are collected first because the dictionary cannot be changed while it is
            // being enumerated.
            List<long> tombstone = new List<long>();
            foreach (KeyValuePair<long, int> kvp in playerSlot)
            {
                if (!currentlyActiveIds.Contains(kvp.Key)) tombstone.Add(kvp.Key);
            }
            
            foreach (long zoneId in tombstone)
            {
                int slotIdx = playerSlot[zoneId];
                // Sending an empty position list to the slot clears the box the client was showing
                // there.
                this.sapi.World.HighlightBlocks(player,
                    BaseHighlightSlot + slotIdx,
                    new List<BlockPos>(),
                    EnumHighlightBlocksMode.Absolute,
                    EnumHighlightShape.Cube);
                playerSlot.Remove(zoneId);
            }

            // Slots still held by zones that stayed in range; a new zone may only take an index
            // that is not in this set.
            HashSet<int> usedSlots = new HashSet<int>(playerSlot.Values);
            
            foreach (ProtectedZone z in zonesToRender)
            {
                // A zone that already holds a slot keeps it, so its box is redrawn in the same
                // slot.
                if (playerSlot.ContainsKey(z.Id)) continue;
                
                int freeSlot = -1;
                for (int s = 0; s < MaxConcurrentZones; s++)
                {
                    if (!usedSlots.Contains(s))
                    {
                        freeSlot = s;
                        usedSlots.Add(s);
                        break;
                    }
                }
                
                // When all 32 indices are taken, the remaining new zones stay without a slot and
                // are skipped by the drawing loop below until a slot frees up on a later tick.
                if (freeSlot < 0)
                {
                    break;
                }

                playerSlot[z.Id] = freeSlot;
            }

            foreach (ProtectedZone z in zonesToRender)
            {
                if (!playerSlot.TryGetValue(z.Id, out int slot)) continue;

                // The Cube shape draws a box between two corners. X and Z maxima get +1 so the
                // last build block lies inside the box, while Y spans from centroid minus
                // HalfExtentY to centroid plus HalfExtentY.
                scratchMin.Set(z.BuildMinX, z.CentroidY - z.HalfExtentY, z.BuildMinZ);
                scratchMax.Set(z.BuildMaxX + 1, z.CentroidY + z.HalfExtentY, z.BuildMaxZ + 1);

                this.sapi.World.HighlightBlocks(player,
                    BaseHighlightSlot + slot,
                    new List<BlockPos>() { scratchMin.Copy(), scratchMax.Copy() },
                    EnumHighlightBlocksMode.Absolute,
                    EnumHighlightShape.Cube);
            }
        }
        
        /// <summary>
        /// A zone with no corner list, or with fewer than 12 values (four x, y, z triples), counts
        /// as renderable. Otherwise every triple must point at a block entity whose shipwright idol
        /// charge behavior exists and is charged. One missing or uncharged corner hides the zone,
        /// and values past the last full triple are ignored.
        /// </summary>
        private bool IsZoneRenderable(ProtectedZone zone)
        {
            if (this.sapi == null) return false;

            if (zone.CornerCoords == null || zone.CornerCoords.Count < 12) return true;

            BlockPos corner = new BlockPos(0, 0, 0);
            for (int i = 0; i < zone.CornerCoords.Count / 3; i++)
            {
                corner.Set(zone.CornerCoords[i * 3], zone.CornerCoords[i * 3 + 1], zone.CornerCoords[i * 3 + 2]);
                
                BlockEntity? be = this.sapi.World.BlockAccessor.GetBlockEntity(corner);
                
                BEBehaviorShipwrightIdolCharge? charge = be?.GetBehavior<BEBehaviorShipwrightIdolCharge>();
                if (charge == null || !charge.IsCharged)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
