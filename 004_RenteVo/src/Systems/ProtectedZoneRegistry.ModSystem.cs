using System;
using System.Collections.Generic;
using RenteVo.Idol;
using RenteVo.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using RenteVo.Shipwright.Util;  // BowDirection enum

namespace RenteVo.Systems
{
    /// <summary>
    /// Server-side singleton registry of protected zones (ward formations + shipyards).
    ///
    /// LIFECYCLE
    /// ---------
    /// - Subscribes to <see cref="RitualFormationEvents.OnFormationCompleted"/>,
    ///   <see cref="RitualIdolEvents.OnIdolActivated"/> and
    ///   <see cref="RitualIdolEvents.OnIdolDeactivated"/> in <c>StartServerSide</c>.
    /// - Runs a once-per-minute grace sweep to tear down ward zones whose grace window has
    ///   elapsed (ShipyardBuild zones are torn down immediately).
    /// - SaveGameLoaded / GameWorldSave envelopes round-trip the ward zones under
    ///   <c>rentevo:protected-zones</c>.
    /// - Registers with <c>SystemTemporalStability.OnGetTemporalStability</c>
    ///   so temporal stability inside a ward zone gets clamped to <c>1f</c>.
    ///
    /// PERFORMANCE
    /// -----------
    /// - Per-block stability call: dictionary lookup by XZ spatial cell.
    /// - Grace sweep: single O(n) pass per minute over the zone registry.
    /// - Load: O(n) over zones.
    ///
    /// SERVER SIDE ONLY.
    /// </summary>
    public class ProtectedZoneRegistry : ModSystem
    {
        private const string SAVEKEY = "rentevo:protected-zones";

        private const int SCHEMA_VERSION = 1;

        // Grace period (in-game hours) before a ward zone with a missing corner is torn down.
        public const double GRACE_PERIOD_HOURS = 12.0;

        private const int GRACE_SWEEP_INTERVAL_MS = 60000;           // 1/minute (in ms for RegisterGameTickListener)

        // Sweep interval for per-player zone enter/exit transitions.
        // 250ms = 4Hz.
        private const int TRANSITION_SWEEP_INTERVAL_MS = 250;

        // Density caps: at most REGION_ZONE_CAP zones within sqrt(REGION_CAP_RADIUS_SQ) blocks
        // of a new centroid, and at most GLOBAL_ZONE_CAP zones overall.
        private const int REGION_ZONE_CAP = 8;
        private const int REGION_CAP_RADIUS_SQ = 1600;
        private const int GLOBAL_ZONE_CAP = 200;

        private ICoreServerAPI sapi;
        private long graceTickListenerId;
        private long transitionTickListenerId;

        // Per-region and global density caps are enforced via a linear scan over the
        // registry (`zonesById` is small in practice — tens of entries). `zonesByCornerKey`
        // stays for O(1) deactivation lookup.
        private readonly Dictionary<long, ProtectedZone> zonesById = new Dictionary<long, ProtectedZone>();
        private readonly Dictionary<long, List<long>> zonesByCornerKey = new Dictionary<long, List<long>>();
        private long nextZoneId = 1L;

        // Transition tracker: player UID -> zone id they are currently inside of (0 = none)
        private readonly Dictionary<string, long> playerCurrentZoneId = new Dictionary<string, long>();

        // Spatial index keyed by XZ cell.
        // Cell key packs (cellX, cellZ) into a single long:
        //   key = ((long)cellX << 32) | (uint)cellZ
        // Each zone is registered under EVERY cell its XZ footprint overlaps, so a lookup
        // only has to inspect zones registered under the query point's single cell.
        private readonly Dictionary<long, List<long>> zonesByCellKey = new Dictionary<long, List<long>>();
        private const int SPATIAL_CELL_SIZE = 64;

        private GetTemporalStabilityDelegate stabilityHookDelegate;

        // Diagnostic counters for ward zone enter/exit transitions.
        public long Diag_WardZoneEnters;
        public long Diag_WardZoneExits;

        public IEnumerable<ProtectedZone> AllZones => zonesById.Values;
        public int ZoneCount => zonesById.Count;

        /// <summary>
        /// Registers a zone under the given overlap policy. With
        /// <see cref="OverlapPolicy.RejectSameKind"/> the zone is rejected when its bounding
        /// box overlaps an existing zone of the same kind.
        ///
        /// `out rejectionReason` carries the formatted rejection message for the caller to
        /// broadcast, or empty string on success.
        /// </summary>
        public bool TryRegisterZone(ProtectedZone zone,
                                    OverlapPolicy policy,
                                    out string rejectionReason)
        {
            rejectionReason = "";

            // With any other policy the zone is registered even if it overlaps an existing zone.
            if (policy == OverlapPolicy.RejectSameKind)
            {
                long collidingZoneId = FindOverlappingSameKindZone(zone);
                if (collidingZoneId != 0)
                {
                    rejectionReason = $"Candidate {zone.Kind} zone at "
                        + $"({zone.CentroidX},{zone.CentroidY},{zone.CentroidZ}) "
                        + $"overlaps existing zone #{collidingZoneId}.";
                    return false;
                }
            }

            // Registration trusts the caller's zone id and overwrites any existing entry with that
            // id, without unindexing the old one.
            RegisterZoneInternal(zone);
            return true;
        }

        /// <summary>Allocate the next zone id without inserting.</summary>
        public long AllocateZoneId()
        {
            // The id is spent even if the caller never registers a zone with it. Ids are never
            // reused.
            return nextZoneId++;
        }

        /// <summary>Remove a zone by id.</summary>
        public bool UnregisterZone(long zoneId)
        {
            // 0 is never a valid id, so it is rejected before the lookup.
            if (zoneId == 0) return false;
            if (!zonesById.TryGetValue(zoneId, out var existing)) return false;
            UnindexZone(existing);
            zonesById.Remove(zoneId);
            return true;
        }

        /// <summary>
        /// Public AABB-intersection query. Returns true when a zone of
        /// <paramref name="kind"/> overlaps the cuboid; <paramref name="collidingZoneId"/>
        /// receives the first colliding zone ID, or 0 if none.
        /// </summary>
        public bool AnyZoneOfKindOverlapsCuboid(int minX, int minY, int minZ,
                                                int maxX, int maxY, int maxZ,
                                                ZoneKind kind, out long collidingZoneId)
        {
            // An empty registry returns at once, and the out value is still set to 0.
            if (zonesById.Count == 0)
            {
                collidingZoneId = 0;
                return false;
            }
            long cid = FindOverlappingZoneOfKindByBounds(
                minX, minY, minZ, maxX, maxY, maxZ, kind);
            collidingZoneId = cid;
            return cid != 0;
        }

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

        public override double ExecuteOrder() => 1.0;

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;

            sapi.Event.SaveGameLoaded += OnSaveGameLoaded;
            sapi.Event.GameWorldSave += OnGameWorldSave;
            RitualFormationEvents.OnFormationCompleted += OnFormationCompletedHandler;
            RitualIdolEvents.OnIdolActivated += OnIdolActivatedHandler;
            RitualIdolEvents.OnIdolDeactivated += OnIdolDeactivatedHandler;
            // The sweep runs once a real-time minute, while grace is measured in game hours, so
            // teardown can come up to a minute late.
            graceTickListenerId = sapi.Event.RegisterGameTickListener(OnGraceSweep, GRACE_SWEEP_INTERVAL_MS);

            // Player zone enter/exit tracker
            transitionTickListenerId = sapi.Event.RegisterGameTickListener(OnPlayerTransitionSweep, TRANSITION_SWEEP_INTERVAL_MS);
            sapi.Event.PlayerDisconnect += OnPlayerDisconnect;

            api.Logger.Notification("[RenteVo] ProtectedZoneRegistry armed "
                + $"(grace={GRACE_PERIOD_HOURS}h, "
                + $"gracesweep={GRACE_SWEEP_INTERVAL_MS}ms, "
                + $"transitionsweep={TRANSITION_SWEEP_INTERVAL_MS}ms).");
        }

        public override void Dispose()
        {
            base.Dispose();
            // These are static events, so they have to be unsubscribed here or a reloaded server
            // would keep calling a disposed instance.
            RitualFormationEvents.OnFormationCompleted -= OnFormationCompletedHandler;
            RitualIdolEvents.OnIdolActivated -= OnIdolActivatedHandler;
            RitualIdolEvents.OnIdolDeactivated -= OnIdolDeactivatedHandler;
            // The hook is detached while sapi is still set, because DetachStabilityHook needs it
            // to find the system.
            DetachStabilityHook();
            if (sapi != null && graceTickListenerId != 0)
            {
                sapi.Event.UnregisterGameTickListener(graceTickListenerId);
                graceTickListenerId = 0;
            }
            if (sapi != null && transitionTickListenerId != 0)
            {
                sapi.Event.UnregisterGameTickListener(transitionTickListenerId);
                transitionTickListenerId = 0;
            }
            if (sapi != null)
            {
                sapi.Event.PlayerDisconnect -= OnPlayerDisconnect;
            }
            zonesById.Clear();
            zonesByCornerKey.Clear();
            zonesByCellKey.Clear();
            playerCurrentZoneId.Clear();
            // sapi is cleared last, so any callback still queued after this returns early through
            // its null guard.
            sapi = null;
        }

        // ==================================================================================
        // Lifecycle handlers
        // ==================================================================================

        private void OnSaveGameLoaded()
        {
            if (sapi == null) return;

            if (SaveEnvelopeIO.TryLoad<ProtectedZoneRegistrySnapshot>(
                    sapi, SAVEKEY, SCHEMA_VERSION, out var snapshot, out string error)
                && snapshot != null)
            {
                // The id counter never drops below 1. RehydrateZone further raises it past every
                // loaded id, so a stale NextId cannot reuse an id. Id 0 is kept to mean "none".
                nextZoneId = Math.Max(1L, snapshot.NextId);
                foreach (var zone in snapshot.Zones)
                {
                    RehydrateZone(zone);
                }
                sapi.Logger.Notification($"[RenteVo] Loaded {zonesById.Count} protected zone(s) "
                    + $"(nextId={nextZoneId}).");
                // Zones whose grace ran out while the world was unloaded are dropped before
                // revalidation. That way they are never re-armed with a fresh 12-hour window.
                PurgeExpiredGraceZones();
                // The check is delayed by 5 seconds so corner block entities can load first. A
                // check run too early would arm grace on zones that are still whole.
                sapi.Event.RegisterCallback(RevalidateIntactZones, 5000);
            }
            else
            {
                sapi.Logger.Notification("[RenteVo] Protected zones not loaded ("
                    + error + "). Starting fresh.");
            }

            // The hook attaches whether or not the load worked, so a fresh world still clamps
            // stability for zones formed later.
            AttachStabilityHook(sapi);
        }

        private void OnGameWorldSave()
        {
            if (sapi == null) return;

            // Only Ward zones are persisted; ShipyardBuild zones are transient.
            var persistent = new List<ProtectedZone>(zonesById.Count);
            foreach (var zone in zonesById.Values)
            {
                if (zone.Kind == ZoneKind.Ward) persistent.Add(zone);
            }

            var snapshot = new ProtectedZoneRegistrySnapshot
            {
                NextId = nextZoneId,
                Zones = persistent
            };

            if (SaveEnvelopeIO.TrySave(
                    sapi, SAVEKEY, snapshot, SCHEMA_VERSION,
                    out var bytes, out var saveErr))
            {
                ModLog.Debug(sapi.Logger,
                    $"Saved {snapshot.Zones.Count} protected zone(s) ({bytes} bytes).");
            }
            else
            {
                sapi.Logger.Error("[RenteVo] Failed to save protected zones: " + saveErr
                           + ". World save will continue.");
            }
        }

        private void OnFormationCompletedHandler(FormationCompletedEventArgs args)
        {
            if (sapi == null) return;

            var detection = args.Detection;
            // A detection without corners is dropped, because without corners the zone could never
            // be found again on deactivation.
            if (detection.CornerPositions == null || detection.CornerPositions.Count == 0) return;

            // Idempotency check. If a zone already registered with the same corner footprint
            // and is intact (still within grace cycle), update in place rather than creating a duplicate.
            long existingZoneId = FindZoneByCorners(detection.CornerPositions);
            if (existingZoneId != 0)
            {
                // FindZoneByCorners only returns ids that are present in zonesById, so this
                // indexer cannot throw.
                var existing = zonesById[existingZoneId];
                // A zone in grace counts as not intact, so re-completing the same corners clears
                // its grace by replacing it under a fresh id. An intact zone with the same tier is
                // kept as it is.
                if (existing.IsIntact && string.Equals(existing.FormationTier, detection.FormationTier, StringComparison.OrdinalIgnoreCase))
                {
                    // Same zone, same tier, still intact — no-op. Leave the zone alone
                    // rather than spending a new ID.
                    return;
                }
                // Different tier or was in grace — refresh: remove old, register new.
                UnindexZone(existing);
                zonesById.Remove(existingZoneId);
            }

            // Density cap check. Reject the formation if either the per-region cap or
            // the global cap would be exceeded by adding this zone.
            int cx = (int)Math.Floor(detection.Centroid.X);
            int cy = (int)Math.Floor(detection.Centroid.Y);
            int cz = (int)Math.Floor(detection.Centroid.Z);

            // The global cap is tested before the regional one. Both compare with >=, so the 200th
            // zone is still accepted and the 201st is rejected. Zones of every kind count towards
            // both caps.
            if (zonesById.Count >= GLOBAL_ZONE_CAP)
            {
                sapi.Logger.Warning($"[RenteVo] Global zone cap ({GLOBAL_ZONE_CAP}) reached. "
                    + $"Rejecting formation at ({cx},{cy},{cz}).");
                NotifyDensityCapReached(args.TriggeringPlayer);
                return;
            }

            // 1600 is the squared radius, which means a 40-block sphere around the floored
            // centroid, Y included. For example, a zone 30 blocks east and 30 blocks up is at
            // distance squared 1800, so it does not count.
            int nearby = CountZonesNearCentroid(cx, cy, cz, REGION_CAP_RADIUS_SQ);
            if (nearby >= REGION_ZONE_CAP)
            {
                sapi.Logger.Warning($"[RenteVo] Region zone cap ({REGION_ZONE_CAP}) reached "
                    + $"near ({cx},{cy},{cz}): {nearby} zones "
                    + $"within radius. Rejecting formation.");
                NotifyDensityCapReached(args.TriggeringPlayer);
                return;
            }

            // Thread the FormationSpec's declared ZoneKind
            // through to the ProtectedZone instance. Defaults to Ward for
            // specs that don't override.
            var producesZoneKind = args.Template?.FormationSpec?.ProducesZoneKind
                                    ?? ZoneKind.Ward;

            // None is kept for ward zones and whenever no bow can be found. At launch that means
            // +X.
            var bowForRecord = BowDirection.None;
            int halfX, halfZ, halfY, centerY;
            if (producesZoneKind == ZoneKind.ShipyardBuild)
            {
                // Shipyard extents come from the corner bounding box; the Y extent comes
                // from the spec's fixed height, with the frame at the lowest corner.
                int sMinX = Int32.MaxValue, sMaxX = Int32.MinValue;
                int sMinZ = Int32.MaxValue, sMaxZ = Int32.MinValue;
                int sMinY = Int32.MaxValue;
                foreach (var c in detection.CornerPositions)
                {
                    if (c.X < sMinX) sMinX = c.X;
                    if (c.X > sMaxX) sMaxX = c.X;
                    if (c.Y < sMinY) sMinY = c.Y;
                    if (c.Z < sMinZ) sMinZ = c.Z;
                    if (c.Z > sMaxZ) sMaxZ = c.Z;
                }
                int centerX = (int)Math.Floor(detection.Centroid.X);
                int centerZ = (int)Math.Floor(detection.Centroid.Z);
                // The half extent takes the larger side from the floored centroid, so the box
                // always covers every corner. With corners at X 10 and 15 and a centroid of 12.5,
                // centerX is 12 and halfX is max(2,3) = 3, which gives X 9..15.
                halfX = Math.Max(centerX - sMinX, sMaxX - centerX);
                halfZ = Math.Max(centerZ - sMinZ, sMaxZ - centerZ);
                // The height comes from FixedYExtent when the spec is a ShipyardBoxFormationSpec,
                // otherwise from 36. The integer halving drops an odd block: 36 gives halfY 18,
                // and 35 gives 17.
                halfY =
                    ((args.Template?.FormationSpec
                      as Idol.ShipyardBoxFormationSpec)
                     ?.FixedYExtent ?? 36) / 2;
                // The box starts at the lowest corner, so with sMinY 64 and halfY 18 the zone
                // spans Y 64..100 around a center Y of 82.
                centerY = sMinY + halfY;

                // Bow order:
                //   1. shared edge of the last two placed corners
                //   2. diagonal pair -> refuse the formation
                //   3. else deepest-water edge
                //   4. else None (-> +X at launch)
                if (TryComputeBowFromLastTwoPlaced(detection.CornerPositions,
                        sMinX, sMaxX, sMinZ, sMaxZ,
                        out var placedBow, out string bowRefusal))
                {
                    bowForRecord = placedBow;
                    ModLog.Debug(sapi.Logger,
                        $"[RA:shipyard/bow] anchor={args.AnchorPos}, " +
                        $"bow={bowForRecord} (derived from last-2 placed corners).");
                }
                else
                {
                    // Only a diagonal pair refuses the formation. Every other refusal, such as a
                    // missing charge behavior, an unstamped idol or a wrong corner count, falls
                    // through to the deepest-water edge.
                    if (bowRefusal == "diagonal")
                    {
                        ModLog.Debug(sapi.Logger,
                            $"[RA:shipyard/bow-diagonal-refused] " +
                            $"anchor={args.AnchorPos}, corners=" +
                            $"[{string.Join(",", detection.CornerPositions)}], reason={args.Reason}.");
                        // The refusal chat goes only when args.Reason is default. The formation is
                        // refused either way, and no zone is registered.
                        if (args.Reason == default)
                        {
                            var placer = LookupPlacerForAnchor(args.AnchorPos);
                            // This return only skips the chat message. The outer return after it
                            // refuses the formation anyway.
                            if (placer == null) return;
                            placer.SendMessage(
                                GlobalConstants.GeneralChatGroup,
                                "Shipyard formation refused: place the final two corner idols on the SAME EDGE of the rectangle. "
                                + "The shared edge of the last two corners defines the bow (front) of the ship. "
                                + "Break one diagonal corner and re-place it adjacent to the other final corner.",
                                EnumChatType.Notification);
                        }
                        return;
                    }

                    // The frame level sits one block below the zone's bottom, which is sMinY - 1.
                    // The water check further down uses the same level.
                    int frameY = centerY - halfY - 1;
                    try
                    {
                        // The water check can throw. In that case the bow falls back to None
                        // rather than stopping the registration.
                        var edgeMeans = RenteVo.Shipwright.Util.WaterColumnChecker.ComputeBowFacingByDeepestEdge(
                            sapi.World, sMinX, sMaxX, sMinZ, sMaxZ, frameY, 0);
                        bowForRecord = edgeMeans.Bow;
                        ModLog.Debug(sapi.Logger,
                            $"[RA:shipyard/bow-legacy-fallback] " +
                            $"anchor={args.AnchorPos}, bow={bowForRecord}, " +
                            $"reason={bowRefusal}, edge means " +
                            $"(N={edgeMeans.NorthMean:F1}, E={edgeMeans.EastMean:F1}, " +
                            $"S={edgeMeans.SouthMean:F1}, W={edgeMeans.WestMean:F1}).");
                    }
                    catch (Exception bowEx)
                    {
                        sapi.Logger.Error(
                            $"[RenteVo] [RA:shipyard/bow-legacy-fallback] " +
                            $"threw at anchor={args.AnchorPos}: {bowEx.Message}. " +
                            $"Defaulting to None (bow = world +X = East at launch).");
                        bowForRecord = BowDirection.None;
                    }
                }
            }
            else
            {
                // Ward formations: HalfExtent comes directly from the spec-derived
                // output.
                halfX = args.TotalProtectedSide / 2;
                halfZ = args.TotalProtectedSide / 2;
                halfY = args.YExtent;
                centerY = (int)Math.Floor(detection.Centroid.Y);
            }

            var zone = new ProtectedZone
            {
                Id = nextZoneId++,
                TemplateId = args.Template?.TemplateId ?? "",
                Kind = producesZoneKind,
                FormationTier = detection.FormationTier,
                InnerSide = detection.InnerSide,
                TierMaxEdge = detection.TierMaxEdge,
                CentroidX = (int)Math.Floor(detection.Centroid.X),
                CentroidY = centerY,
                CentroidZ = (int)Math.Floor(detection.Centroid.Z),
                HalfExtentXZ = halfX,
                // HalfExtentZ is only stored when it differs from the XZ half extent.
                HalfExtentZ = (halfZ != halfX) ? halfZ : 0,
                HalfExtentY = halfY,
                CornerCoords = FlattenCorners(detection.CornerPositions),
                BowFacing = bowForRecord,
                GracePeriodExpiryHour = null
            };

            RegisterZoneInternal(zone);

            ModLog.Debug(sapi.Logger,
                $"{producesZoneKind} zone #{zone.Id} registered: "
                + $"template={zone.TemplateId}, tier={zone.FormationTier}, "
                + $"inner={zone.InnerSide}, tierMax={zone.TierMaxEdge}, "
                + $"centroid=({zone.CentroidX},{zone.CentroidY},{zone.CentroidZ}), "
                + $"half=(X={zone.HalfExtentXZ},Y={zone.HalfExtentY},"
                + $"Z={zone.EffectiveHalfExtentZ}).");

            // Shipyard advisories: the zone is registered, but the triggering player
            // is told about water problems that will block sanctification.
            if (producesZoneKind == ZoneKind.ShipyardBuild)
            {
                // Water-column check over the zone footprint, one block below the frame.
                int dMinX = zone.CentroidX - zone.HalfExtentXZ;
                int dMaxX = zone.CentroidX + zone.HalfExtentXZ;
                int dMinZ = zone.CentroidZ - zone.EffectiveHalfExtentZ;
                int dMaxZ = zone.CentroidZ + zone.EffectiveHalfExtentZ;
                int frameY = zone.CentroidY - zone.HalfExtentY - 1;

                var player = args.TriggeringPlayer;
                if (player != null)
                {
                    try
                    {
                        // The required depth depends on the full footprint in blocks. A half
                        // extent of 3 gives a side of 7.
                        int requiredDepth = RenteVo.Shipwright.Util.WaterColumnChecker.RequiredDepthForFootprint(
                            2 * zone.HalfExtentXZ + 1, 2 * zone.EffectiveHalfExtentZ + 1);

                        var wcResult = RenteVo.Shipwright.Util.WaterColumnChecker.CheckFootprint(
                            sapi.World, dMinX, dMaxX, dMinZ, dMaxZ,
                            frameY, 0, requiredDepth);

                        if (!wcResult.AllColumnsOk)
                        {
                            RenteVo.Shipwright.Util.ShipyardFailureHighlighter.HighlightWaterFailures(
                                sapi, player, zone, requiredDepth, 0, 0.0, null);

                            player.SendMessage(
                                GlobalConstants.GeneralChatGroup,
                                RenteVo.Shipwright.Util.WaterColumnChecker.FormatFailureMessage(
                                    wcResult, sapi.World)
                                + " Failing columns are briefly marked: red = obstructed, "
                                + "orange = too shallow, purple = your hull below the frame. "
                                + "Sanctification will refuse to fire until this is corrected.",
                                EnumChatType.Notification);
                        }
                    }
                    catch (Exception wcEx)
                    {
                        sapi.Logger.Error(
                            $"[RenteVo] Water-column check at shipyard #{zone.Id} "
                            + $"threw: {wcEx.Message}");
                    }

                    // Corner-totem water scan: any corner totem standing in water is flagged.
                    try
                    {
                        var wetCorners = RenteVo.Shipwright.Util.ShipyardReadinessEvaluator.FindWetCorners(
                            sapi.World, zone);

                        if (wetCorners.Count > 0)
                        {
                            RenteVo.Shipwright.Util.ShipyardFailureHighlighter.HighlightWetCorners(
                                sapi, player, wetCorners, 0.0);

                            player.SendMessage(
                                GlobalConstants.GeneralChatGroup,
                                $"[Shipyard] {wetCorners.Count} corner totem(s) stand in the "
                                + "water -- highlighted yellow. The Shipyard must hang clear "
                                + "above the water, or the sea floods the base of the build. "
                                + "Raise the totem(s) above the waterline; Sanctification will "
                                + "refuse until they are dry.",
                                EnumChatType.Notification);
                        }
                    }
                    catch (Exception wetEx)
                    {
                        sapi.Logger.Error(
                            $"[RenteVo] Corner-totem water check at shipyard "
                            + $"#{zone.Id} threw: {wetEx.Message}");
                    }
                }

                // The bow announcement is skipped when there is a reason set or the bow is None.
                if (args.Reason == default
                    && zone.BowFacing != BowDirection.None)
                {
                    args.TriggeringPlayer?.SendMessage(
                        GlobalConstants.GeneralChatGroup,
                        Lang.Get("rentevo:shipyard-formed-bow",
                                 BowDisplayWord(zone.BowFacing)),
                        EnumChatType.Notification);
                }
            }
        }

        // BowDirection -> human display word.
        private static string BowDisplayWord(BowDirection bow)
        {
            switch (bow)
            {
                case BowDirection.North: return Lang.Get("rentevo:bow-dir-north", "north");
                case BowDirection.East:  return Lang.Get("rentevo:bow-dir-east", "east");
                case BowDirection.South: return Lang.Get("rentevo:bow-dir-south", "south");
                case BowDirection.West:  return Lang.Get("rentevo:bow-dir-west", "west");
                // None and any unlisted value give an empty word.
                default:                 return "";
            }
        }

        /// <summary>
        /// Derive bow direction from the two most-recently
        /// placed corner idols (by PlacementGameHours).
        /// If both share the same edge of the rectangle, the bow is
        /// (-Z, +Z, -X, +X) -> (North, South, West, East) respectively.
        /// A diagonal pair returns false with refusal reason "diagonal".
        /// </summary>
        private bool TryComputeBowFromLastTwoPlaced(
            List<BlockPos> corners,
            int cMinX, int cMaxX, int cMinZ, int cMaxZ,
            out BowDirection bow, out string refusalReason)
        {
            bow = BowDirection.None;
            refusalReason = "";

            // Exactly four corners are required. The stamps array and the loop below are sized for
            // that.
            if (corners == null || corners.Count != 4)
            {
                refusalReason = "corner-count";
                return false;
            }
            if (sapi == null)
            {
                refusalReason = "no-sapi";
                return false;
            }

            // Build (pos, placementHours) pairs from each corner's
            // BEBehaviorShipwrightIdolCharge. -1 marks an un-stamped block.
            var stamps = new (BlockPos pos, double hours)[4];
            for (int i = 0; i < 4; i++)
            {
                var p = corners[i];
                var beStamp = sapi.World.BlockAccessor.GetBlockEntity(p);
                var behavior = beStamp?.GetBehavior<Idol.BEBehaviorShipwrightIdolCharge>();
                if (behavior == null)
                {
                    refusalReason = "no-charge-be";
                    return false;
                }
                // -1 is the marker for a corner that was never stamped, and it is compared
                // exactly. Any other negative value would pass as a real timestamp.
                if (behavior.PlacementGameHours == -1.0)
                {
                    refusalReason = "unstamped";
                    return false;
                }
                stamps[i] = (p, behavior.PlacementGameHours);
            }

            // Sort by hours DESC: latest two win.
            Array.Sort(stamps, (a, b) =>
            {
                int c = b.hours.CompareTo(a.hours);
                if (c != 0) return c;
                // Tie-break: prefer corners with larger X+Z sum (deterministic).
                return (b.pos.X + b.pos.Z).CompareTo(a.pos.X + a.pos.Z);
            });

            var first = stamps[0].pos;
            var second = stamps[1].pos;

            // Both share Z (N or S edge) OR both share X (W or E edge).
            // Refuse to fire on diagonal pair.
            bool sameZNorth = first.Z == cMinZ && second.Z == cMinZ;
            bool sameZSouth = first.Z == cMaxZ && second.Z == cMaxZ;
            bool sameXWest  = first.X == cMinX && second.X == cMinX;
            bool sameXEast  = first.X == cMaxX && second.X == cMaxX;

            if (sameZNorth) { bow = BowDirection.North; return true; }
            if (sameZSouth) { bow = BowDirection.South; return true; }
            if (sameXWest)  { bow = BowDirection.West;  return true; }
            if (sameXEast)  { bow = BowDirection.East;  return true; }

            refusalReason = "diagonal";
            return false;
        }

        /// <summary>
        /// Look up the player who placed the totem at the given anchor
        /// position. Returns null if no BE / no placer UID /
        /// no matching server player. Used by the diagonal-refusal chat path.
        /// </summary>
        private IServerPlayer LookupPlacerForAnchor(BlockPos anchorPos)
        {
            if (sapi == null) return null;
            var anchorBE = sapi.World.BlockAccessor.GetBlockEntity(anchorPos);
            var behavior = anchorBE?.GetBehavior<Idol.BEBehaviorShipwrightIdolCharge>();
            if (behavior == null || string.IsNullOrEmpty(behavior.PlacerUid)) return null;
            return sapi.World.PlayerByUid(behavior.PlacerUid) as IServerPlayer;
        }

        /// <summary>
        /// When an idol pops off, run its template's formation spec
        /// (FormationSpec.DetectFromPlacement) and raise OnFormationCompleted
        /// for every completed formation found.
        /// </summary>
        private void OnIdolActivatedHandler(IdolActivatedEventArgs args)
        {
            if (sapi == null) return;
            if (args.Behavior == null) return;
            if (string.IsNullOrEmpty(args.Behavior.TemplateId)) return;

            var template = RenteVoModSystem.IdolTemplates?.Get(args.Behavior.TemplateId);
            if (template == null) return;
            if (template.IsBattleTotem) return;

            var spec = template.GetEffectiveFormationSpec();
            if (spec == null) return;

            // Without a pop-off tier there is nothing to detect, so nothing happens.
            var tier = args.Behavior.LastPopOffTier ?? "";
            if (string.IsNullOrEmpty(tier)) return;

            List<FormationDetectionResult> results = null;
            try
            {
                // A throwing spec is logged and dropped so one bad template cannot break idol
                // activation.
                results = spec.DetectFromPlacement(sapi.World, args.Pos, tier, template);
            }
            catch (Exception ex)
            {
                sapi.Logger.Warning($"[RenteVo] FormationSpec.DetectFromPlacement threw at {args.Pos}: {ex.Message}");
                return;
            }

            if (results == null || results.Count == 0) return;

            // One idol can complete several formations, and each one is raised separately. The
            // handler above is also subscribed to these events.
            foreach (var result in results)
            {
                // Thread args.Reason through.
                RitualFormationEvents.RaiseCompleted(new FormationCompletedEventArgs(
                    sapi,
                    template,
                    result,
                    args.Pos,   // anchor pos
                    null,
                    args.Reason
                ));
            }
        }

        /// <summary>
        /// Arm the grace timer on all zones with a
        /// corner within 5 blocks vertically of <paramref name="args.Pos"/>.
        /// ShipyardBuild zones are removed immediately. The grace sweep will
        /// tear down expired zones once a minute.
        /// </summary>
        private void OnIdolDeactivatedHandler(IdolDeactivatedEventArgs args)
        {
            if (sapi == null) return;

            const int CORNER_SCAN_RADIUS = 5;
            HashSet<long> candidateZoneIds = null;

            // Corner keys contain Y, so every Y within 5 blocks above and below is probed. This
            // catches a pop-off that moved the idol up or down its column. Eleven keys are
            // checked, and a HashSet keeps a zone that matches several of them from being handled
            // twice.
            for (int dy = -CORNER_SCAN_RADIUS; dy <= CORNER_SCAN_RADIUS; dy++)
            {
                long key = PackBlockPos(args.Pos.X, args.Pos.Y + dy, args.Pos.Z);
                if (zonesByCornerKey.TryGetValue(key, out var ids))
                {
                    if (candidateZoneIds == null) candidateZoneIds = new HashSet<long>();
                    foreach (var id in ids) candidateZoneIds.Add(id);
                }
            }

            if (candidateZoneIds == null || candidateZoneIds.Count == 0) return;

            // The expiry is measured in in-game calendar hours rather than real time, so 12.0
            // means twelve game hours from the moment of deactivation.
            double graceExpiry = sapi.World.Calendar.TotalHours + GRACE_PERIOD_HOURS;

            foreach (var zoneId in candidateZoneIds)
            {
                if (!zonesById.TryGetValue(zoneId, out var zone)) continue;

                // ShipyardBuild zones must NOT enter the
                // ward grace-sweep window. Tear ShipyardBuild zones down immediately
                // on deactivation.
                if (zone.Kind == ZoneKind.ShipyardBuild)
                {
                    UnindexZone(zone);
                    zonesById.Remove(zoneId);
                    // Player-driven state, logged at Debug.
                    ModLog.Debug(sapi.Logger,
                        $"ShipyardBuild zone #{zone.Id} "
                        + $"removed immediately (no grace) — trigger: {args.Reason} "
                        + $"at {args.Pos}. The formation is "
                        + $"no longer registered.");
                    continue;
                }

                // An existing expiry is never pushed later. Breaking a second corner does not
                // extend the grace that the first one started.
                if (!zone.GracePeriodExpiryHour.HasValue)
                {
                    zone.GracePeriodExpiryHour = graceExpiry;
                    ModLog.Debug(sapi.Logger,
                        $"Ward zone #{zone.Id} entering grace "
                        + $"({GRACE_PERIOD_HOURS}h) -- trigger: {args.Reason} at {args.Pos}.");
                }
            }
        }

        // ------------------------------------------------------------------------------
        // Density cap notification.
        // ------------------------------------------------------------------------------

        /// <summary>
        /// Broadcast the "ward zone density cap reached" chat line to the player
        /// who completed the formation. No-op on a null player (server-side
        /// formations with no human trigger).
        /// </summary>
        private static void NotifyDensityCapReached(IServerPlayer player)
        {
            if (player == null) return;
            player.SendMessage(
                GlobalConstants.GeneralChatGroup,
                Lang.Get("rentevo:ward-density-cap"),
                EnumChatType.Notification);
        }

        // ==================================================================================
        // Registration internals
        // ==================================================================================

        private void RegisterZoneInternal(ProtectedZone zone)
        {
            zonesById[zone.Id] = zone;
            IndexZone(zone);
        }

        /// <summary>Used when loading a save - preserves persisted zone IDs.</summary>
        private void RehydrateZone(ProtectedZone zone)
        {
            // Ids of 0 or below are skipped, because 0 means "none" throughout the registry.
            if (zone.Id <= 0) return;
            zonesById[zone.Id] = zone;
            IndexZone(zone);
            if (zone.Id >= nextZoneId) nextZoneId = zone.Id + 1;
        }

        private void IndexZone(ProtectedZone zone)
        {
            // The step of 3 walks X,Y,Z triples, and any trailing partial triple is ignored.
            for (int i = 0; i + 2 < zone.CornerCoords.Count; i += 3)
            {
                long key = PackBlockPos(zone.CornerCoords[i], zone.CornerCoords[i + 1], zone.CornerCoords[i + 2]);
                if (!zonesByCornerKey.TryGetValue(key, out var list))
                {
                    list = new List<long>(1);
                    zonesByCornerKey[key] = list;
                }
                // The Contains check stops a zone with a repeated corner from being listed twice
                // under one key.
                if (!list.Contains(zone.Id)) list.Add(zone.Id);
            }

            // Register into the spatial XZ cell index
            IndexZoneSpatial(zone);
        }

        private void UnindexZone(ProtectedZone zone)
        {
            for (int i = 0; i + 2 < zone.CornerCoords.Count; i += 3)
            {
                long key = PackBlockPos(zone.CornerCoords[i], zone.CornerCoords[i + 1], zone.CornerCoords[i + 2]);
                if (zonesByCornerKey.TryGetValue(key, out var list))
                {
                    list.Remove(zone.Id);
                    // Empty lists are dropped so the dictionary only holds keys that are in use.
                    if (list.Count == 0) zonesByCornerKey.Remove(key);
                }
            }

            UnindexZoneSpatial(zone);
        }

        // ==================================================================================
        // Spatial cell index helpers
        // ==================================================================================

        /// <summary>Register the zone under every XZ cell its footprint overlaps.</summary>
        private void IndexZoneSpatial(ProtectedZone zone)
        {
            // The cell span must be computed the same way here and in UnindexZoneSpatial, from the
            // same centroid and extents. If a zone's extents changed while it was indexed, removal
            // would miss cells and leave stale ids behind. Lookups skip such stale ids only when
            // they are gone from zonesById.
            int cellMinX = SpatialCellCoord(zone.CentroidX - zone.HalfExtentXZ);
            int cellMaxX = SpatialCellCoord(zone.CentroidX + zone.HalfExtentXZ);
            int cellMinZ = SpatialCellCoord(zone.CentroidZ - zone.EffectiveHalfExtentZ);
            int cellMaxZ = SpatialCellCoord(zone.CentroidZ + zone.EffectiveHalfExtentZ);

            for (int cellX = cellMinX; cellX <= cellMaxX; cellX++)
            {
                for (int cellZ = cellMinZ; cellZ <= cellMaxZ; cellZ++)
                {
                    long key = PackSpatialCellKey(cellX, cellZ);
                    if (!zonesByCellKey.TryGetValue(key, out var cell))
                    {
                        cell = new List<long>(1);
                        zonesByCellKey[key] = cell;
                    }
                    if (!cell.Contains(zone.Id)) cell.Add(zone.Id);
                }
            }
        }

        /// <summary>Remove the zone from every XZ cell its footprint overlaps.</summary>
        private void UnindexZoneSpatial(ProtectedZone zone)
        {
            int cellMinX = SpatialCellCoord(zone.CentroidX - zone.HalfExtentXZ);
            int cellMaxX = SpatialCellCoord(zone.CentroidX + zone.HalfExtentXZ);
            int cellMinZ = SpatialCellCoord(zone.CentroidZ - zone.EffectiveHalfExtentZ);
            int cellMaxZ = SpatialCellCoord(zone.CentroidZ + zone.EffectiveHalfExtentZ);

            for (int cellX = cellMinX; cellX <= cellMaxX; cellX++)
            {
                for (int cellZ = cellMinZ; cellZ <= cellMaxZ; cellZ++)
                {
                    long key = PackSpatialCellKey(cellX, cellZ);
                    if (zonesByCellKey.TryGetValue(key, out var cell))
                    {
                        cell.Remove(zone.Id);
                        if (cell.Count == 0) zonesByCellKey.Remove(key);
                    }
                }
            }
        }

        /// <summary>
        /// Map a world-space XZ coord to its signed cell coord using floor-division
        /// semantics so negative coords index cell -1 (not 0) — important for
        /// protecting zones centred near the origin.
        /// </summary>
        private static int SpatialCellCoord(int worldCoord)
        {
            int q = worldCoord / SPATIAL_CELL_SIZE;
            // Match floor division for negatives.
            if ((worldCoord ^ SPATIAL_CELL_SIZE) < 0 && q * SPATIAL_CELL_SIZE != worldCoord)
            {
                q -= 1;
            }
            return q;
        }

        /// <summary>Compute the i64 cell key for a world-space (x, z) coordinate pair.</summary>
        private static long SpatialCellKeyFor(int xWorld, int zWorld)
        {
            return PackSpatialCellKey(SpatialCellCoord(xWorld), SpatialCellCoord(zWorld));
        }

        /// <summary>
        /// Pack a (cellX, cellZ) signed cell pair into a single i64.
        /// <code>key = ((long)cellX &lt;&lt; 32) | (uint)cellZ</code>
        /// </summary>
        private static long PackSpatialCellKey(int cellX, int cellZ)
        {
            // The Z cell is cast to uint so a negative cellZ fills only the low 32 bits. Without
            // the cast, sign extension would overwrite the X half. For example, (0,-1) packs to
            // 0x00000000FFFFFFFF and (-1,0) packs to 0xFFFFFFFF00000000.
            return ((long)cellX << 32) | (uint)cellZ;
        }

        /// <summary>
        /// Spatial point query: hash (x,z) to its cell, then AABB-check only the
        /// Ward zones registered under that cell.
        ///
        /// Returns 0 if no zone contains the point.
        /// </summary>
        private long GetContainingZoneId(int x, int y, int z)
        {
            if (zonesById.Count == 0) return 0;

            long key = SpatialCellKeyFor(x, z);
            if (!zonesByCellKey.TryGetValue(key, out var cell)) return 0;

            foreach (long zoneId in cell)
            {
                // Ids with no zone in the registry are skipped rather than trusted.
                if (!zonesById.TryGetValue(zoneId, out var zone)) continue;
                if (zone.Kind != ZoneKind.Ward) continue;
                // Ids are returned in cell-list order, so where ward zones overlap the first
                // registered one wins. Zones in grace still count here.
                if (IsInsideZone(zone, x, y, z)) return zone.Id;
            }

            return 0;
        }

        /// <summary>
        /// Find an existing zone of the candidate's kind whose bounding volume overlaps
        /// the candidate's. Returns 0 if none found.
        /// Delegates to <see cref="FindOverlappingZoneOfKindByBounds"/>.
        /// </summary>
        private long FindOverlappingSameKindZone(ProtectedZone candidate)
        {
            return FindOverlappingZoneOfKindByBounds(
                candidate.CentroidX - candidate.HalfExtentXZ,
                candidate.CentroidY - candidate.HalfExtentY,
                candidate.CentroidZ - candidate.EffectiveHalfExtentZ,
                candidate.CentroidX + candidate.HalfExtentXZ,
                candidate.CentroidY + candidate.HalfExtentY,
                candidate.CentroidZ + candidate.EffectiveHalfExtentZ,
                candidate.Kind);
        }

        /// <summary>
        /// Bounding-box overlap check with inclusive bounds: sharing a block on a face
        /// or corner counts as overlap. Only the spatial cells the query AABB
        /// intersects are inspected.
        ///
        /// Returns the id of the first colliding zone of <paramref name="kind"/>, or 0.
        /// </summary>
        private long FindOverlappingZoneOfKindByBounds(
            int minX, int minY, int minZ,
            int maxX, int maxY, int maxZ,
            ZoneKind kind)
        {
            if (zonesById.Count == 0) return 0;

            int cellMinX = SpatialCellCoord(minX);
            int cellMaxX = SpatialCellCoord(maxX);
            int cellMinZ = SpatialCellCoord(minZ);
            int cellMaxZ = SpatialCellCoord(maxZ);

            for (int cellX = cellMinX; cellX <= cellMaxX; cellX++)
            {
                for (int cellZ = cellMinZ; cellZ <= cellMaxZ; cellZ++)
                {
                    long key = PackSpatialCellKey(cellX, cellZ);
                    // Only the cells the query box covers are visited. The same zone can appear in
                    // several of them, and the first hit returns.
                    if (!zonesByCellKey.TryGetValue(key, out var cell)) continue;

                    foreach (long zoneId in cell)
                    {
                        if (!zonesById.TryGetValue(zoneId, out var z)) continue;
                        if (z.Kind != kind) continue;
                        if (AabbBoundsIntersectZone(
                                minX, minY, minZ,
                                maxX, maxY, maxZ,
                                z))
                        {
                            return z.Id;
                        }
                    }
                }
            }

            return 0;
        }

        private static bool AabbBoundsIntersectZone(
            int minX, int minY, int minZ,
            int maxX, int maxY, int maxZ,
            ProtectedZone zone)
        {
            int zMinX = zone.CentroidX - zone.HalfExtentXZ;
            int zMaxX = zone.CentroidX + zone.HalfExtentXZ;
            int zMinY = zone.CentroidY - zone.HalfExtentY;
            int zMaxY = zone.CentroidY + zone.HalfExtentY;
            int zMinZ = zone.CentroidZ - zone.EffectiveHalfExtentZ;
            int zMaxZ = zone.CentroidZ + zone.EffectiveHalfExtentZ;

            // The bounds are inclusive on both ends, so boxes that touch, such as maxX 10 against
            // minX 10, count as overlapping.
            return !(zMinX > maxX || zMaxX < minX ||
                     zMinY > maxY || zMaxY < minY ||
                     zMinZ > maxZ || zMaxZ < minZ);
        }

        /// <summary>
        /// Find a registered zone whose corner positions match the given set exactly
        /// (X, Y and Z). Returns 0 if no match.
        /// </summary>
        private long FindZoneByCorners(List<BlockPos> corners)
        {
            // An empty corner list matches nothing.
            if (corners.Count == 0) return 0;

            // Any corner is enough for the lookup, because a matching zone has to be indexed under
            // every one of its corners, including the first.
            long key = PackBlockPos(corners[0].X, corners[0].Y, corners[0].Z);
            if (!zonesByCornerKey.TryGetValue(key, out var matches)) return 0;

            foreach (long zoneId in matches)
            {
                if (!zonesById.TryGetValue(zoneId, out var z)) continue;
                if (CornerSetsMatch(z.CornerCoords, corners)) return zoneId;
            }

            return 0;
        }

        private static bool CornerSetsMatch(List<int> flat, List<BlockPos> other)
        {
            // The counts must match, as one flat triple per corner. Together with every new corner
            // appearing in the stored set, this proves the two sets are equal, provided neither
            // holds duplicates.
            if (flat.Count != other.Count * 3) return false;

            // Build a set from the persisted zone corners
            var persisted = new HashSet<long>();
            for (int i = 0; i + 2 < flat.Count; i += 3)
            {
                persisted.Add(PackBlockPos(flat[i], flat[i + 1], flat[i + 2]));
            }
            // Every new corner must be in the persisted set
            foreach (var c in other)
            {
                if (!persisted.Contains(PackBlockPos(c.X, c.Y, c.Z))) return false;
            }
            return true;
        }

        private static bool IsInsideZone(ProtectedZone z, int x, int y, int z_)
        {
            int dx = x - z.CentroidX;
            int dy = y - z.CentroidY;
            int dz = z_ - z.CentroidZ;
            if (dx < 0) dx = -dx;
            if (dy < 0) dy = -dy;
            if (dz < 0) dz = -dz;
            // The box is inclusive. A half extent of 3 around 12 covers 9..15, which is 7 blocks.
            return dx <= z.HalfExtentXZ && dy <= z.HalfExtentY && dz <= z.EffectiveHalfExtentZ;
        }

        private void PurgeExpiredGraceZones()
        {
            if (sapi == null || zonesById.Count == 0) return;
            double now = sapi.World.Calendar.TotalHours;
            List<long> toRemove = null;
            foreach (var zone in zonesById.Values)
            {
                // The test is <= now, so a zone expires on the very tick its expiry hour is
                // reached.
                if (zone.GracePeriodExpiryHour.HasValue && zone.GracePeriodExpiryHour.Value <= now)
                {
                    if (toRemove == null) toRemove = new List<long>();
                    toRemove.Add(zone.Id);
                }
            }
            // No list is allocated when nothing has expired.
            if (toRemove == null) return;
            foreach (var id in toRemove)
            {
                if (zonesById.TryGetValue(id, out var z))
                {
                    UnindexZone(z);
                    zonesById.Remove(id);
                    sapi.Logger.Notification($"[RenteVo] Purged stale ward zone #{id} on load "
                        + $"(grace expired {now - z.GracePeriodExpiryHour.Value:F1}h ago).");
                }
            }
        }

        /// <summary>
        /// After Load, scan all non-grace zone corners for idol presence.
        /// If any corner lacks a valid Idol BE, arm grace.
        /// Runs once via a post-load callback so the world is fully hydrated.
        /// </summary>
        private void RevalidateIntactZones(float _dt)
        {
            if (sapi == null || zonesById.Count == 0) return;
            double graceExpiry = sapi.World.Calendar.TotalHours + GRACE_PERIOD_HOURS;
            int invalidated = 0;
            foreach (var zone in zonesById.Values)
            {
                // Zones that are already in grace are skipped, so this pass never resets an expiry
                // that is already running.
                if (!zone.IsIntact) continue;
                bool allPresent = true;
                for (int i = 0; i + 2 < zone.CornerCoords.Count; i += 3)
                {
                    int cx = zone.CornerCoords[i];
                    int cy = zone.CornerCoords[i + 1];
                    int cz = zone.CornerCoords[i + 2];
                    // The search requires the same template id, compared case-sensitively. The
                    // idol must not be ruined and must have popped off at least once.
                    if (!IsIdolPresentInColumn(cx, cy, cz, zone.TemplateId))
                    {
                        allPresent = false;
                        sapi.Logger.Notification($"[RenteVo] Revalidation: zone #{zone.Id} "
                            + $"missing corner near ({cx},{cy},{cz}).");
                        break;
                    }
                }
                if (!allPresent)
                {
                    zone.GracePeriodExpiryHour = graceExpiry;
                    invalidated++;
                    sapi.Logger.Notification($"[RenteVo] Revalidation: zone #{zone.Id} "
                        + $"entering grace ({GRACE_PERIOD_HOURS}h) -- missing corner on load.");
                }
            }
            if (invalidated > 0)
            {
                sapi.Logger.Notification($"[RenteVo] Revalidation complete: {invalidated} zone(s) "
                    + $"invalidated out of {zonesById.Count} total.");
            }
        }

        /// <summary>
        /// Scan for a Ritual Idol at (x, y, z) OR within RADIUS vertical blocks.
        /// The radius accommodates stacking and pop-off column Y drift.
        /// </summary>
        private bool IsIdolPresentInColumn(int x, int y, int z, string templateId)
        {
            if (sapi == null) return false;
            const int RADIUS = 5;
            var ba = sapi.World.BlockAccessor;
            // The search moves outward from the stored Y, alternating above and below, up to 5
            // blocks each way. The nearest matching idol ends it early, and dy 0 is tested only
            // once.
            for (int dy = 0; dy <= RADIUS; dy++)
            {
                if (CheckIdolAt(ba, x, y + dy, z, templateId)) return true;
                if (dy > 0 && CheckIdolAt(ba, x, y - dy, z, templateId)) return true;
            }
            return false;
        }

        private static bool CheckIdolAt(IBlockAccessor ba, int x, int y, int z, string templateId)
        {
            var pos = new BlockPos(x, y, z);
            var be = ba.GetBlockEntity(pos);
            if (be == null) return false;

            var behavior = be.GetBehavior<BEBehaviorIdolTier>();
            if (behavior == null) return false;
            if (!behavior.IsRitualIdol) return false;
            if (behavior.IsRuined) return false;
            if (!string.Equals(behavior.TemplateId, templateId, StringComparison.Ordinal)) return false;
            if (string.IsNullOrEmpty(behavior.LastPopOffTier)) return false;  // must have popped off once
            return true;
        }

        private int CountZonesNearCentroid(int cx, int cy, int cz, int radiusSq)
        {
            int count = 0;
            foreach (var z in zonesById.Values)
            {
                // The distance is widened to long so squaring large world coordinates cannot
                // overflow int. For example, a difference of 50000 squares to 2.5e9.
                long dx = (long)cx - z.CentroidX;
                long dy = (long)cy - z.CentroidY;
                long dz = (long)cz - z.CentroidZ;
                if (dx * dx + dy * dy + dz * dz <= radiusSq) count++;
            }
            return count;
        }

        private static List<int> FlattenCorners(List<BlockPos> corners)
        {
            var flat = new List<int>(corners.Count * 3);
            foreach (var p in corners)
            {
                flat.Add(p.X);
                flat.Add(p.Y);
                flat.Add(p.Z);
            }
            return flat;
        }

        private static long PackBlockPos(int x, int y, int z)
            => Util.BlockPosUtil.PackBlockPos(x, y, z);

        // ==================================================================================
        // Public point-query API
        // ==================================================================================

        /// <summary>
        /// Returns true if <paramref name="pos"/> falls inside any intact
        /// <see cref="ZoneKind.Ward"/> zone's full-extent box.
        /// </summary>
        public bool IsInsideWardZone(BlockPos pos)
        {
            // Fetch candidates from the same spatial cell only.
            long key = SpatialCellKeyFor(pos.X, pos.Z);
            // A cell with no zones means no zone can contain the point, because every zone is
            // indexed under every cell it covers.
            if (!zonesByCellKey.TryGetValue(key, out var cell)) return false;

            foreach (var zoneId in cell)
            {
                if (!zonesById.TryGetValue(zoneId, out var zone)) continue;
                if (zone.Kind != ZoneKind.Ward) continue;
                // Zones in grace are left out here, unlike in the stability hook.
                if (!zone.IsIntact) continue;
                if (IsInsideZone(zone, pos.X, pos.Y, pos.Z)) return true;
            }
            return false;
        }

        // ==================================================================================
        // Vanilla stability hook
        // ==================================================================================

        private void AttachStabilityHook(ICoreServerAPI api)
        {
            // The delegate returns 1f when (x,y,z) is inside any registered ward-zone AABB;
            // otherwise passes `stability` through.
            var ets = api.ModLoader.GetModSystem<global::Vintagestory.GameContent.SystemTemporalStability>(true);
            if (ets != null)
            {
                stabilityHookDelegate = HandleGetTemporalStability;
                ets.OnGetTemporalStability += stabilityHookDelegate;
                api.Logger.Notification("[RenteVo] Ward-zone vanilla-stability hook attached.");
            }
            else
            {
                api.Logger.Warning("[RenteVo] SystemTemporalStability missing; ward zones will NOT suppress vanilla stability loss.");
            }
        }

        private void DetachStabilityHook()
        {
            // Detaching is skipped when nothing was attached, which keeps repeated disposal
            // harmless.
            if (sapi == null || stabilityHookDelegate == null) return;
            var ets = sapi.ModLoader.GetModSystem<global::Vintagestory.GameContent.SystemTemporalStability>(true);
            if (ets != null) ets.OnGetTemporalStability -= stabilityHookDelegate;
            stabilityHookDelegate = null;
        }

        /// <summary>
        /// Return 1f when (x,y,z) lies inside a registered ward zone;
        /// otherwise pass `stability` through.
        /// </summary>
        private float HandleGetTemporalStability(float stability, double x, double y, double z)
        {
            // This runs for every stability query, so an empty registry returns straight away.
            // Coordinates are floored, so -0.5 belongs to block -1, matching how blocks are
            // indexed.
            if (zonesById.Count == 0) return stability;
            int xi = (int)System.Math.Floor(x);
            int yi = (int)System.Math.Floor(y);
            int zi = (int)System.Math.Floor(z);

            // Only zones registered under this XZ cell are checked.
            long key = SpatialCellKeyFor(xi, zi);
            if (!zonesByCellKey.TryGetValue(key, out var cell)) return stability;

            foreach (var zoneId in cell)
            {
                if (!zonesById.TryGetValue(zoneId, out var zone)) continue;
                if (zone.Kind != ZoneKind.Ward) continue;
                // Ward zones still in grace keep clamping stability to 1 until the sweep removes
                // them. IsInsideWardZone, by contrast, also requires the zone to be intact.
                if (IsInsideZone(zone, xi, yi, zi)) return 1f;
            }
            return stability;
        }

        // ==================================================================================
        // Grace period sweep
        // ==================================================================================

        private void OnGraceSweep(float _dt)
        {
            if (sapi == null) return;
            if (zonesById.Count == 0) return;   // degraded-world guard

            double now = sapi.World.Calendar.TotalHours;
            List<long> expired = null;

            foreach (var zone in zonesById.Values)
            {
                if (zone.GracePeriodExpiryHour.HasValue && zone.GracePeriodExpiryHour.Value <= now)
                {
                    if (expired == null) expired = new List<long>();
                    expired.Add(zone.Id);
                }
            }

            if (expired == null) return;

            // Removal happens in a second pass because the values collection cannot change while
            // it is being iterated.
            foreach (var id in expired)
            {
                if (zonesById.TryGetValue(id, out var zone))
                {
                    UnindexZone(zone);
                    zonesById.Remove(id);
                    sapi.Logger.Notification($"[RenteVo] Ward zone #{id} torn down (grace expired).");
                }
            }
        }

        // ==================================================================================
        // Player transition sweep (enter/exit events)
        // ==================================================================================

        private void OnPlayerTransitionSweep(float _dt)
        {
            if (sapi == null) return;
            // The sweep keeps running while players are still tracked even after the last zone is
            // gone, so their exits can be cleared.
            if (zonesById.Count == 0 && playerCurrentZoneId.Count == 0) return;

            var onlinePlayers = sapi.World.AllOnlinePlayers;   // IPlayer[]
            if (onlinePlayers == null || onlinePlayers.Length == 0) return;

            foreach (var rawPlayer in onlinePlayers)
            {
                if (!(rawPlayer is IServerPlayer player)) continue;
                // Players who are not fully in game are skipped, and their tracker entry is left
                // as it is until they come back or disconnect.
                if (player.ConnectionState != EnumClientState.Playing) continue;

                var entity = player.Entity;
                if (entity == null) continue;   // player in loading/limbo state

                int x = (int)Math.Floor(entity.Pos.X);
                int y = (int)Math.Floor(entity.Pos.Y);
                int z = (int)Math.Floor(entity.Pos.Z);

                long newZoneId = GetContainingZoneId(x, y, z);
                long oldZoneId = playerCurrentZoneId.TryGetValue(player.PlayerUID, out long prev) ? prev : 0;

                if (newZoneId != oldZoneId)
                {
                    var bp = new BlockPos(x, y, z);

                    // Counters always increment; log lines are gated by
                    // RenteVoModSystem.Config.VerboseLogging AND by a shared
                    // budget of 20 lines per 1000 ms for enter and exit together.
                    bool verbose = RenteVoModSystem.Config.VerboseLogging;

                    // Exit old zone first (if any)
                    if (oldZoneId != 0 && zonesById.TryGetValue(oldZoneId, out var oldZone))
                    {
                        Diag_WardZoneExits++;
                        if (verbose)
                        {
                            // One shared budget is spent by both enter and exit lines. Announce is
                            // returned once, when the budget runs out, and any other verdict
                            // prints nothing.
                            switch (_zoneTransitionLogBudget.Next())
                            {
                                case LogVerdict.Emit:
                                    ModLog.Debug(sapi.Logger,
                                        $"[RA:ward/transition] zone #{oldZone.Id} EXIT: "
                                        + $"player={player.PlayerName} ({player.PlayerUID}) at "
                                        + $"({x},{y},{z}) (template={oldZone.TemplateId}, "
                                        + $"tier={oldZone.FormationTier}).");
                                    break;
                                case LogVerdict.Announce:
                                    ModLog.Debug(sapi.Logger,
                                        $"[RA:ward/transition] budget of {_zoneTransitionLogBudget.Budget} "
                                        + $"crossing lines spent (a player standing on a zone "
                                        + $"boundary generates ENTER/EXIT pairs at the 4 Hz "
                                        + $"sweep rate); further crossings counted only in "
                                        + $"Diag_WardZoneEnters / Diag_WardZoneExits.");
                                    break;
                            }
                        }
                        RitualWardZoneEvents.RaiseExited(
                            new PlayerWardZoneTransitionEventArgs(player, bp, oldZone, sapi));
                    }

                    // Then enter new zone
                    if (newZoneId != 0 && zonesById.TryGetValue(newZoneId, out var newZone))
                    {
                        Diag_WardZoneEnters++;
                        if (verbose)
                        {
                            switch (_zoneTransitionLogBudget.Next())
                            {
                                case LogVerdict.Emit:
                                    ModLog.Debug(sapi.Logger,
                                        $"[RA:ward/transition] zone #{newZone.Id} ENTER: "
                                        + $"player={player.PlayerName} ({player.PlayerUID}) at "
                                        + $"({x},{y},{z}) (template={newZone.TemplateId}, "
                                        + $"tier={newZone.FormationTier}).");
                                    break;
                                case LogVerdict.Announce:
                                    ModLog.Debug(sapi.Logger,
                                        $"[RA:ward/transition] budget of {_zoneTransitionLogBudget.Budget} "
                                        + $"crossing lines spent; further crossings counted only in "
                                        + $"Diag_WardZoneEnters / Diag_WardZoneExits.");
                                    break;
                            }
                        }
                        RitualWardZoneEvents.RaiseEntered(
                            new PlayerWardZoneTransitionEventArgs(player, bp, newZone, sapi));
                    }

                    // Update tracker: if newZoneId is 0 (player left all zones), remove the entry.
                    if (newZoneId == 0)
                        playerCurrentZoneId.Remove(player.PlayerUID);
                    else
                        playerCurrentZoneId[player.PlayerUID] = newZoneId;
                }
            }
        }

        private void OnPlayerDisconnect(IServerPlayer byPlayer)
        {
            // Guarded: player or PlayerUID may be null on some disconnect paths.
            if (byPlayer == null || byPlayer.PlayerUID == null) return;
            // The entry is dropped so a reconnecting player gets a fresh enter event rather than a
            // stale comparison.
            playerCurrentZoneId.Remove(byPlayer.PlayerUID);
        }

        // Per-event log budget for the zone-transition sweep: 20 lines per 1000 ms.
        // Counters (Diag_WardZoneEnters / Diag_WardZoneExits) are always updated.
        private readonly LogBudget _zoneTransitionLogBudget = new LogBudget(20, 1000L);
    }
}
