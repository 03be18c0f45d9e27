/*
 * Two server-side services help with shipyard building. ShipyardReadinessMonitor polls every two
 * seconds over each ShipyardBuild zone that has online players inside its volume. It re-evaluates
 * the zone when it is marked dirty or a recheck interval has passed. It sends chat lines when the
 * set of faults changes and as reminders, repaints fault highlights, and tracks which players
 * should get a nudge toward the grimoire survey. ShipyardSurveyService answers one player's survey
 * request with a packet built from the nearest charged shipyard within reach, at most one
 * evaluation per second per player. Both resolve ProtectedZoneRegistry lazily on first use and
 * need Dispose to detach their event handlers.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using RenteVo.Config;
using RenteVo.Shipwright.Util;
using RenteVo.Systems;
using RenteVo.Util;

namespace RenteVo.Shipwright
{
    /// <summary>
    /// Proactive shipmaking guidance: while builders occupy a charged assigned Shipyard,
    /// mark likely hull faults in world and repaint/clear as blocks change. Triggers send
    /// one short chat guidance when a new blocker class appears, then re-remind patiently.
    /// </summary>
    public sealed class ShipyardReadinessMonitor
    {
        /// <summary>
        /// Tick interval for OnPoll. The recheck, reminder and nudge timings are compared against
        /// world elapsed milliseconds only when a poll runs, so in practice they resolve to
        /// multiples of this interval.
        /// </summary>
        private const int PollMs = 2000;

        /// <summary>
        /// The nudge's single chat line, sent to a builder who was recently standing in a charged
        /// yard that is not ready. Names the grimoire field (SHIPWRIGHT'S SURVEY) and the action.
        /// </summary>
        private const string SurveyNudgeLine =
            "[Shipyard] A shipyard you are working in is NOT ready for the Sanctification. " +
            "Open your Grimoire and read the SHIPWRIGHT'S SURVEY (under the Shipwright ritual, " +
            "beside the scrolls) while standing in the yard -- it lists exactly what is wrong " +
            "and how to fix each part.";

        private readonly ICoreServerAPI sapi;
        private readonly RitualConfig config;
        private readonly long tickListenerId;
        /// <summary>
        /// Stays null until the first enabled poll resolves it. Until then MarkDirtyAt ignores
        /// block events.
        /// </summary>
        private ProtectedZoneRegistry registry;

        /// <summary>
        /// Per-zone watch state keyed by zone Id. It is created on the first block change in a
        /// zone, or on the first poll that finds players inside. It is pruned at the end of a poll
        /// once its Id no longer belongs to a ShipyardBuild zone in the registry.
        /// </summary>
        private readonly Dictionary<long, ZoneWatchState> states = new Dictionary<long, ZoneWatchState>();

        /// <summary>Survey-nudge state per player UID (charged yard only).</summary>
        private readonly Dictionary<string, PlayerYardNudge> surveyNudges =
            new Dictionary<string, PlayerYardNudge>();

        /// <summary>
        /// Subscribes to block place/break events and the poll timer. The registry is not looked up
        /// here, so construction does not depend on mod load order.
        /// </summary>
        public ShipyardReadinessMonitor(ICoreServerAPI sapi, RitualConfig config)
        {
            this.sapi = sapi;
            this.config = config;

            sapi.Event.DidPlaceBlock += OnBlockPlaced;
            sapi.Event.DidBreakBlock += OnBlockBroken;
            tickListenerId = sapi.Event.RegisterGameTickListener(OnPoll, PollMs);
        }

        /// <summary>
        /// Must be called to detach the block handlers and stop the tick listener. Otherwise they
        /// keep firing.
        /// </summary>
        public void Dispose()
        {
            sapi.Event.DidPlaceBlock -= OnBlockPlaced;
            sapi.Event.DidBreakBlock -= OnBlockBroken;
            sapi.Event.UnregisterGameTickListener(tickListenerId);
        }

        private void OnBlockPlaced(IServerPlayer byPlayer, int oldblockId, BlockSelection blockSel, ItemStack withItemStack)
            => MarkDirtyAt(blockSel?.Position);

        private void OnBlockBroken(IServerPlayer byPlayer, int oldblockId, BlockSelection blockSel)
            => MarkDirtyAt(blockSel?.Position);

        /// <summary>
        /// Marks every ShipyardBuild zone whose volume contains the changed block, so overlapping
        /// zones are all flagged. A new ZoneWatchState starts with Dirty set, so both branches lead
        /// to an evaluation on the next poll that finds players inside.
        /// </summary>
        private void MarkDirtyAt(BlockPos pos)
        {
            if (pos == null || registry == null) return;
            foreach (ProtectedZone z in registry.AllZones)
            {
                if (z.Kind != ZoneKind.ShipyardBuild) continue;
                if (!InZoneVolume(z, pos.X, pos.Y, pos.Z)) continue;
                if (states.TryGetValue(z.Id, out var st)) st.Dirty = true;
                else states[z.Id] = new ZoneWatchState();
            }
        }

        /// <summary>Player inside horizontal footprint, or below down to the theoretical water-column floor.</summary>
        internal static bool InZoneVolume(ProtectedZone zone, double x, double y, double z)
        {
            // Footprint size is inclusive of both ends: BuildMinX 10 and BuildMaxX 19 give sizeX
            // 10.
            int sizeX = zone.BuildMaxX - zone.BuildMinX + 1;
            int sizeZ = zone.BuildMaxZ - zone.BuildMinZ + 1;
            // The volume extends downward by the depth the water column must have, so a builder
            // standing below the hull in that column still counts as inside.
            int theoreticalRequiredDepth = WaterColumnChecker.RequiredDepthForFootprint(sizeX, sizeZ);
            // The edges are asymmetric (−0.5, +1.5) because a block at integer coordinate N spans
            // N to N+1. With CentroidX 100 and HalfExtentXZ 5, x is accepted from 94.5 to 106.5. X
            // uses HalfExtentXZ while Z uses EffectiveHalfExtentZ. Vertically, the range runs from
            // one block below the zone minus the required depth up to three blocks above its top.
            return x >= zone.CentroidX - zone.HalfExtentXZ - 0.5
                && x <= zone.CentroidX + zone.HalfExtentXZ + 1.5
                && z >= zone.CentroidZ - zone.EffectiveHalfExtentZ - 0.5
                && z <= zone.CentroidZ + zone.EffectiveHalfExtentZ + 1.5
                && y >= zone.CentroidY - zone.HalfExtentY - 1 - theoreticalRequiredDepth
                && y <= zone.CentroidY + zone.HalfExtentY + 3;
        }

        /// <summary>
        /// Per poll: resolve the registry, then for each shipyard find the players inside, decide
        /// between full evaluation, a reminder, or nothing, and record nudge state. Nudges are
        /// dispatched after all zones, and stale zone states are dropped last.
        /// </summary>
        private void OnPoll(float dt)
        {
            // When disabled, nothing runs: no evaluation, no nudges and no pruning of stored
            // state.
            if (!config.ShipyardReadinessMonitorEnabled) return;

            if (registry == null)
                registry = sapi.ModLoader.GetModSystem<ProtectedZoneRegistry>(true);
            if (registry == null) return;

            long now = sapi.World.ElapsedMilliseconds;
            IPlayer[] players = sapi.World.AllOnlinePlayers;
            // Returning here also skips nudge dispatch and state pruning, so states survive while
            // the server is empty.
            if (players.Length == 0) return;   // nobody to guide

            // Ids of every ShipyardBuild zone seen this poll. Used afterwards to prune states
            // whose zone is gone.
            List<long> shipyards = null;
            foreach (ProtectedZone zone in registry.AllZones)
            {
                if (zone.Kind != ZoneKind.ShipyardBuild) continue;
                (shipyards ??= new List<long>()).Add(zone.Id);

                // Only server players can receive messages and highlights. Entities whose position
                // lies outside the volume are skipped.
                var inside = new List<IServerPlayer>();
                foreach (IPlayer p in players)
                {
                    if (p?.Entity == null) continue;
                    EntityPos ep = p.Entity.Pos;
                    if (!InZoneVolume(zone, ep.X, ep.Y, ep.Z)) continue;
                    if (p is IServerPlayer sp) inside.Add(sp);
                }

                // Clearing the remembered occupants means a builder who returns later counts as a
                // new arrival. That can force a fresh evaluation of a still-failing yard.
                if (inside.Count == 0)
                {
                    if (states.TryGetValue(zone.Id, out var idleSt))
                        idleSt.LastInsideUids.Clear();
                    continue;
                }

                // A zone first seen with players inside gets a state with Dirty set, so it is
                // evaluated in this same pass.
                if (!states.TryGetValue(zone.Id, out var st))
                    states[zone.Id] = st = new ZoneWatchState();

                // Only arrivals count: {A,B} becoming {A} leaves this false, while {A} becoming
                // {A,C} sets it true.
                bool playerSetChanged = false;
                foreach (IServerPlayer sp in inside)
                {
                    if (!st.LastInsideUids.Contains(sp.PlayerUID))
                    {
                        playerSetChanged = true;
                        break;
                    }
                }
                st.LastInsideUids.Clear();
                foreach (var sp in inside)
                    st.LastInsideUids.Add(sp.PlayerUID);
                // A newcomer to a yard with known faults forces re-evaluation, which at least
                // repaints highlights for everyone inside. Chat goes out only if the fault
                // signature changed or the reminder is due.
                if (playerSetChanged && st.FailSignature.Length > 0)
                    st.Dirty = true;

                // Config values are in seconds and truncated to whole milliseconds, for example
                // 2.5 becomes 2500.
                long recheckMs = (long)(config.ShipyardReadinessRecheckSeconds * 1000);
                long reminderMs = (long)(config.ShipyardReadinessReminderSeconds * 1000);

                bool due = now - st.LastEvalMs > recheckMs;
                // A full evaluation takes priority. Otherwise only a boat-like yard with faults
                // gets the periodic reminder, which resends the cached lines without re-running
                // the scan.
                if (st.Dirty || due)
                    EvaluateZone(zone, st, inside, now);
                else if (st.BoatLike && st.FailSignature.Length > 0 && now - st.LastWarnMs > reminderMs)
                    // Hull hasn't changed but still isn't clear -- patient reminder cadence.
                    Deliver(zone, st, inside, now, withChat: true, refreshHighlights: true);

                // Remember which players stand in a charged yard that is not ready,
                // so the survey nudge can point them to the grimoire.
                if (st.Active)
                {
                    // Counted as not ready if any fault class is recorded, or the hull is
                    // boat-like but the last report did not pass all checks. A yard that is not
                    // boat-like and has no fault class counts as complete here.
                    bool setupIncomplete = st.FailSignature.Length > 0
                        || (st.BoatLike && !st.LastReady);
                    foreach (var sp in inside)
                    {
                        // Players in a not-ready yard have their timestamp refreshed every poll.
                        // Players in a ready yard are set to long.MinValue, which makes the next
                        // dispatch drop their entry.
                        if (setupIncomplete)
                        {
                            if (!surveyNudges.TryGetValue(sp.PlayerUID, out var ns))
                                surveyNudges[sp.PlayerUID] = ns = new PlayerYardNudge();
                            ns.LastInvalidYardMs = now;
                        }
                        else if (surveyNudges.TryGetValue(sp.PlayerUID, out var ns))
                            ns.LastInvalidYardMs = long.MinValue;
                    }
                }
            }

            // Runs once per poll across all tracked players, independent of which zone they were
            // seen in.
            DispatchSurveyNudges(players, now);

            if (states.Count > 0)
            {
                List<long> removeIds = null;
                foreach (long id in states.Keys)
                {
                    // If no shipyards exist at all, shipyards stays null and every stored state is
                    // removed.
                    if (shipyards == null || !shipyards.Contains(id))
                        (removeIds ??= new List<long>()).Add(id);
                }
                if (removeIds != null)
                    foreach (long id in removeIds) states.Remove(id);
            }
        }

        /// <summary>
        /// An entry expires once it is quieted or the player has not stood in a not-ready yard
        /// within the recent window. Otherwise the nudge is sent at most once per repeat gap. With
        /// a 30 s window and 120 s gap, a builder gets a line at once, another two minutes later if
        /// still there, and the entry is dropped 30 s after leaving.
        /// </summary>
        private void DispatchSurveyNudges(IPlayer[] players, long now)
        {
            if (surveyNudges.Count == 0) return;

            long recentWindowMs = (long)(config.ShipyardSurveyNudgeRecentSeconds * 1000);
            long repeatGapMs = (long)(config.ShipyardSurveyNudgeSeconds * 1000);
            List<string> expired = null;

            foreach (var kvp in surveyNudges)
            {
                PlayerYardNudge ns = kvp.Value;
                if (ns.LastInvalidYardMs == long.MinValue || now - ns.LastInvalidYardMs > recentWindowMs)
                {
                    (expired ??= new List<string>()).Add(kvp.Key);
                    continue;
                }
                // long.MinValue means never nudged, so the first nudge skips the gap check.
                if (ns.LastNudgeMs != long.MinValue && now - ns.LastNudgeMs < repeatGapMs) continue;

                // Linear search of the online players for this UID. No match means the player is
                // offline and nothing is sent.
                IServerPlayer target = null;
                foreach (IPlayer p in players)
                {
                    if (p is IServerPlayer sp && sp.PlayerUID == kvp.Key) { target = sp; break; }
                }
                if (target == null) continue;   // went offline; kept until quieted or expired

                Send(target, SurveyNudgeLine);
                ns.LastNudgeMs = now;
            }

            // Expired UIDs are collected first and removed after the loop, because the dictionary
            // cannot change while it is being enumerated.
            if (expired != null)
                foreach (string uid in expired) surveyNudges.Remove(uid);
        }

        /// <summary>
        /// Clears Dirty and stamps the evaluation time first. An uncharged yard is reset to a
        /// neutral state. Otherwise one report yields a fault signature and cached warning lines,
        /// and the method picks between chat plus highlights, highlights only, or a one-time ready
        /// message.
        /// </summary>
        private void EvaluateZone(ProtectedZone zone, ZoneWatchState st, List<IServerPlayer> inside, long now)
        {
            // Evaluate exactly once per pass -- the report's water scan is the
            // expensive part.
            st.Dirty = false;
            st.LastEvalMs = now;

            // An uncharged yard is reset: no faults, not boat-like, inactive and marked ready.
            // Active false stops the caller from touching nudge state for its players, and no
            // highlights are cleared here.
            if (!ShipyardReadinessEvaluator.AreCornersCharged(sapi.World, zone))
            {
                st.FailSignature = "";
                st.CachedWarnLines.Clear();
                st.BoatLike = false;
                st.Active = false;
                st.LastReady = true;
                return;
            }

            ShipyardReadinessEvaluator.ReadinessReport report = ShipyardReadinessEvaluator.Evaluate(sapi.World, zone);

            // The previous value is kept so the ready message can also fire when a fault-free hull
            // first becomes boat-like.
            bool wasBoatLike = st.BoatLike;
            st.BoatLike = report.BoatLike;
            st.Active = true;
            st.LastReady = report.AllChecksPass;

            // Buoyancy counts as a failure only for a boat-like hull. Smaller builds are never
            // reported as sinking.
            bool sinkFail = report.BoatLike && !report.Buoyancy.WillFloat;
            bool waterFail = !report.Water.AllColumnsOk;
            bool orphanFail = report.OrphanBlocks > 0;
            bool outOfBoundsFail = report.OutOfBoundsBlocks > 0;
            bool wetCornerFail = report.WetCornerCount > 0;

            // Fixed key order keeps the signature stable between passes. Sink plus water is always
            // "sink+water", so unchanged faults compare equal and Deliver can test for "water".
            var failedKeys = new List<string>(5);
            if (sinkFail) failedKeys.Add("sink");
            if (waterFail) failedKeys.Add("water");
            if (orphanFail) failedKeys.Add("orphan");
            if (outOfBoundsFail) failedKeys.Add("belowframe");
            if (wetCornerFail) failedKeys.Add("wetcorner");
            string sig = string.Join("+", failedKeys);

            // No fault class failed.
            if (sig.Length == 0)
            {
                // Highlights are cleared only for players inside now, and only if the yard was
                // failing before.
                if (st.FailSignature.Length > 0)
                    foreach (var sp in inside)
                        ShipyardFailureHighlighter.Clear(sapi, sp);

                if (report.BoatLike)
                {
                    // The ready message goes out once, on the pass where faults disappear or the
                    // hull first becomes boat-like, not on every recheck.
                    bool transition = st.FailSignature.Length > 0 || !wasBoatLike;
                    if (transition)
                    {
                        const string okMsg = "[Shipyard] Hull and waters both pass -- this vessel is ready for the Sanctification.";
                        foreach (var sp in inside) Send(sp, okMsg);
                        ModLog.Debug(sapi.Logger, $"[RA:shipyard/readiness] zone #{zone.Id} READY " +
                            $"(hull {report.HullBlocks} blocks)");
                    }
                }

                st.FailSignature = "";
                st.CachedWarnLines.Clear();
                return;
            }

            // Lines are rebuilt on every failing pass in the order water, sink, orphan,
            // below-frame, wet-corner, which differs from the signature order. Reminders reuse
            // this cache.
            st.CachedWarnLines.Clear();
            if (waterFail)
                st.CachedWarnLines.Add("[Shipyard] " + WaterColumnChecker.FormatFailureMessage(report.Water, sapi.World)
                    + " Failing columns are marked: red = obstructed, orange = too shallow, purple = your hull below the frame.");
            if (sinkFail)
                st.CachedWarnLines.Add("[Shipyard] " + BuoyancyProjector.FormatFailureMessage(report.Buoyancy));
            if (orphanFail)
                st.CachedWarnLines.Add("[Shipyard] " + report.OrphanBlocks
                    + " block(s) are disconnected from your main hull -- highlighted amber; connect or remove them. Everything else is your main hull.");
            if (outOfBoundsFail)
                st.CachedWarnLines.Add("[Shipyard] " + report.OutOfBoundsBlocks
                    + " block(s) sit below the shipyard frame, out of bounds -- highlighted purple. The launch will refuse until you raise them to at or above the frame floor.");
            if (wetCornerFail)
                st.CachedWarnLines.Add("[Shipyard] " + report.WetCornerCount
                    + " corner totem(s) stand in the water -- highlighted yellow. The Shipyard must hang clear above the water, or the sea floods the base of the build. Raise the totem(s) above the waterline. The launch will refuse until they are dry.");

            // Any change of fault set, including from none to some, triggers chat. For example, ""
            // becoming "water", or "water" becoming "water+orphan".
            bool faultChanged = sig != st.FailSignature;
            st.FailSignature = sig;

            long reminderMs = (long)(config.ShipyardReadinessReminderSeconds * 1000);
            // False only when sinking is the sole failure, since buoyancy has no block position to
            // mark.
            bool refreshHighlights = waterFail || orphanFail || outOfBoundsFail || wetCornerFail;

            // Chat goes out on a new fault set, or for a boat-like hull once the reminder interval
            // since the last chat has passed.
            if (faultChanged || (report.BoatLike && now - st.LastWarnMs > reminderMs))
            {
                Deliver(zone, st, inside, now, withChat: true, refreshHighlights: refreshHighlights);
                ModLog.Debug(sapi.Logger, $"[RA:shipyard/readiness] zone #{zone.Id} fault '{sig}' " +
                    $"(hull {report.HullBlocks}, requiredDepth {report.RequiredDepth}, " +
                    $"failedCols {report.Water.ColumnsFailed}, " +
                    $"orphans {report.OrphanBlocks}, outOfBounds {report.OutOfBoundsBlocks})");
            }
            else if (refreshHighlights)
            {
                // Unchanged faults with no reminder due: highlights are repainted silently so the
                // marks do not lapse between evaluations.
                Deliver(zone, st, inside, now, withChat: false, refreshHighlights: true);
            }
        }

        /// <summary>
        /// Sends the cached lines if asked, then repaints water, wet-corner and structure
        /// highlights for each player inside. It reads the fault signature already stored by
        /// EvaluateZone.
        /// </summary>
        private void Deliver(ProtectedZone zone, ZoneWatchState st, List<IServerPlayer> inside, long now, bool withChat, bool refreshHighlights)
        {
            // Only chat deliveries move the reminder clock, so silent repaints do not delay the
            // next reminder.
            if (withChat) st.LastWarnMs = now;

            bool waterFail = st.FailSignature.Contains("water");
            int hullX = zone.BuildMaxX - zone.BuildMinX + 1;
            int hullZ = zone.BuildMaxZ - zone.BuildMinZ + 1;
            // Same depth formula as InZoneVolume, derived from the inclusive footprint size.
            int requiredDepth = WaterColumnChecker.RequiredDepthForFootprint(hullX, hullZ);

            double highlightSeconds = config.ShipyardReadinessHighlightSeconds;
            // Highlights last at least three seconds longer than the recheck interval. With
            // recheck 10 s and configured 5 s, marks last 13 s and are repainted before they fade.
            double minHighlightSeconds = config.ShipyardReadinessRecheckSeconds + 3d;
            if (highlightSeconds < minHighlightSeconds)
                highlightSeconds = minHighlightSeconds;

            // Looked up once per delivery and shared by every player inside.
            List<BlockPos> wetCorners = ShipyardReadinessEvaluator.FindWetCorners(sapi.World, zone);

            foreach (var sp in inside)
            {
                if (withChat)
                    foreach (string line in st.CachedWarnLines) Send(sp, line);

                // Chat-only deliveries stop here.
                if (!refreshHighlights) continue;

                // Water marks are painted when water fails and cleared otherwise, so columns fixed
                // since the last pass lose their marks.
                if (waterFail)
                    ShipyardFailureHighlighter.HighlightWaterFailures(sapi, sp, zone, requiredDepth,
                        config.ShipyardReadinessMaxHighlightCells, highlightSeconds);
                else
                    ShipyardFailureHighlighter.ClearWater(sapi, sp);

                // Wet corners and structure are repainted on every refresh, whichever fault
                // triggered it.
                ShipyardFailureHighlighter.HighlightWetCorners(sapi, sp, wetCorners, highlightSeconds);
                ShipyardFailureHighlighter.HighlightStructure(sapi, sp, zone,
                    config.ShipyardReadinessMaxHighlightCells, highlightSeconds);
            }
        }

        /// <summary>
        /// Sends to the general chat group as a notification.
        /// </summary>
        private static void Send(IServerPlayer p, string message)
            => p.SendMessage(GlobalConstants.GeneralChatGroup, message, EnumChatType.Notification);

        /// <summary>
        /// Per-zone memory between polls: timing, the last fault set, cached warning lines,
        /// readiness and who was inside.
        /// </summary>
        private sealed class ZoneWatchState
        {
            public bool BoatLike;
            /// <summary>True while this yard is charged and actively evaluated.</summary>
            public bool Active;
            /// <summary>
            /// Starts dirty so a new state is evaluated on the first poll that finds players
            /// inside.
            /// </summary>
            public bool Dirty = true;
            /// <summary>
            /// long.MinValue marks never evaluated or never warned.
            /// </summary>
            public long LastEvalMs = long.MinValue;
            public long LastWarnMs = long.MinValue;
            /// <summary>Last fault class, e.g. "", "sink", "sink+water". Empty = valid / unknown.</summary>
            public string FailSignature = "";
            /// <summary>
            /// Reused by reminder deliveries so they can resend without re-running the scan.
            /// </summary>
            public List<string> CachedWarnLines = new List<string>();
            /// <summary>
            /// Defaults to ready so an unevaluated state does not mark its players as needing a
            /// nudge.
            /// </summary>
            public bool LastReady = true;
            /// <summary>
            /// UIDs inside at the last poll, used only to detect arrivals.
            /// </summary>
            public readonly HashSet<string> LastInsideUids = new HashSet<string>();
        }

        /// <summary>
        /// Per-player nudge timing. long.MinValue in LastInvalidYardMs means quieted; in
        /// LastNudgeMs it means never nudged.
        /// </summary>
        private sealed class PlayerYardNudge
        {
            public long LastInvalidYardMs = long.MinValue;
            public long LastNudgeMs = long.MinValue;
        }
    }

    /// <summary>
    /// Server half of the shipmaking survey: answers a player's survey request with a snapshot of
    /// THEIR nearest assigned shipyard -- hull count, the single-wheel/4-fixture caps, the buoyancy
    /// figures, the water columns, and the first failing column to fix, all from
    /// <see cref="ShipyardReadinessEvaluator"/>.
    ///
    /// Deliberately CHEAP to poll: the evaluation is re-run at most once per
    /// <see cref="MinEvalIntervalMs"/> per player -- inside that window the cached snapshot goes back
    /// out.
    /// </summary>
    public sealed class ShipyardSurveyService
    {
        /// <summary>How close a builder must be to an assigned shipyard to survey it.</summary>
        public const int MaxZoneDistanceBlocks = 16;

        /// <summary>Minimum gap between re-evaluations of one player's survey (ms).</summary>
        public const long MinEvalIntervalMs = 1000;

        private readonly ICoreServerAPI sapi;
        private readonly RitualNetwork network;
        /// <summary>
        /// Resolved lazily on the first request, as in the monitor.
        /// </summary>
        private ProtectedZoneRegistry registry;

        /// <summary>
        /// Per-player throttle cache keyed by UID and dropped on disconnect.
        /// </summary>
        private readonly Dictionary<string, PlayerSurveyState> states =
            new Dictionary<string, PlayerSurveyState>();

        /// <summary>
        /// Rejects a null API or network up front, then hooks disconnects to clear cached state.
        /// </summary>
        public ShipyardSurveyService(ICoreServerAPI sapi, RitualNetwork network)
        {
            this.sapi = sapi ?? throw new ArgumentNullException(nameof(sapi));
            this.network = network ?? throw new ArgumentNullException(nameof(network));
            sapi.Event.PlayerDisconnect += OnPlayerDisconnect;
        }

        public void Dispose()
        {
            sapi.Event.PlayerDisconnect -= OnPlayerDisconnect;
        }

        /// <summary>
        /// Dropping the cache means a reconnecting player gets a fresh evaluation on the first
        /// request.
        /// </summary>
        private void OnPlayerDisconnect(IServerPlayer player)
        {
            if (player?.PlayerUID != null) states.Remove(player.PlayerUID);
        }

        /// <summary>Answers one player's survey request. Bounded and best-effort: a player who
        /// isn't near an assigned shipyard gets <c>HasZone = false</c>, not an error.</summary>
        public void HandleRequest(IServerPlayer player)
        {
            // A player without an entity, or a missing registry, gets no reply at all.
            if (player?.Entity == null) return;

            if (registry == null)
                registry = sapi.ModLoader.GetModSystem<ProtectedZoneRegistry>(true);
            if (registry == null) return;

            if (!states.TryGetValue(player.PlayerUID, out PlayerSurveyState state))
                states[player.PlayerUID] = state = new PlayerSurveyState();

            long now = sapi.World.ElapsedMilliseconds;

            // Throttle the real work. Inside the window, hand back the cached answer -- the
            // hull/water scan runs at most once a second.
            if (now - state.LastEvalMs < MinEvalIntervalMs && state.LastResponse != null)
            {
                network.SendShipyardSurveyTo(player, state.LastResponse);
                return;
            }

            EntityPos ep = player.Entity.Pos;
            // Players too far from any charged shipyard get a HasZone = false packet, and that
            // answer is also cached for the window.
            ProtectedZone zone = FindNearestActiveZone(sapi.World, registry, ep.X, ep.Y, ep.Z);

            ShipyardSurveyResponsePacket response;
            if (zone == null)
            {
                response = new ShipyardSurveyResponsePacket { HasZone = false };
            }
            else
            {
                ShipyardReadinessEvaluator.CornerChargeStatus charge =
                    ShipyardReadinessEvaluator.CountChargedCorners(sapi.World, zone);

                // Evaluate once and hand the report to BuildPacket -- the hull + water
                // flood-fills are the expensive parts.
                ShipyardReadinessEvaluator.ReadinessReport report =
                    ShipyardReadinessEvaluator.Evaluate(sapi.World, zone);

                // First failure coordinates go to the Grimoire in PLAYER space.
                (int spawnOffsetX, int spawnOffsetZ) = PlayerCoords.SpawnOffset(sapi.World);

                response = BuildPacket(zone.Id, charge, in report, spawnOffsetX, spawnOffsetZ);

                ModLog.Debug(sapi.Logger, $"[RA:shipyard/survey] zone #{zone.Id} for {player.PlayerName}: " +
                    $"hull {response.HullBlocks}, fixtures W{response.WheelCount}/S{response.SailCount}/O{response.OarCount}, " +
                    $"water {response.ColumnsFailed} failed, ready={response.Ready}");
            }

            // The timestamp and cache are updated for both zone and no-zone answers.
            state.LastEvalMs = now;
            state.LastResponse = response;
            network.SendShipyardSurveyTo(player, response);
        }

        /// <summary>The nearest charged Shipyard the (x,y,z) position can meaningfully
        /// work on, or null if there isn't one within range.
        /// <para>
        /// <b>Distance is measured to the BUILD VOLUME, not the zone's centroid.</b>
        /// The centroid can sit above the hull, so measuring to the build box's footprint plus
        /// its reach column means "where you build" is what counts, at any deck height.
        /// </para></summary>
        internal static ProtectedZone FindNearestActiveZone(
            IWorldAccessor world, ProtectedZoneRegistry registry, double x, double y, double z)
        {
            // Checks are ordered cheapest first: range, then nearer than the best so far, and only
            // then the corner charge query against the world. On equal distance the earlier zone
            // in registry order wins.
            ProtectedZone best = null;
            double bestDistSq = double.MaxValue;
            // 16 blocks gives a squared limit of 256.
            double maxSq = MaxZoneDistanceBlocks * (double)MaxZoneDistanceBlocks;

            foreach (ProtectedZone zone in registry.AllZones)
            {
                if (zone.Kind != ZoneKind.ShipyardBuild) continue;

                double distSq = DistanceSqToBuildBox(zone, x, y, z);

                if (distSq > maxSq) continue;
                if (distSq >= bestDistSq) continue;
                if (!ShipyardReadinessEvaluator.AreCornersCharged(world, zone)) continue;
                best = zone;
                bestDistSq = distSq;
            }
            return best;
        }

        /// <summary>Squared distance from a point to a zone's build volume: the NEAREST point of an
        /// axis-aligned box spanning the build footprint (inclusive maxima) and the zone's vertical
        /// extent plus one block up. Standing on or beside the hull measures 0.</summary>
        internal static double DistanceSqToBuildBox(ProtectedZone zone, double x, double y, double z)
        {
            // Each axis is clamped to the box, extended by +1 on the maxima because blocks span N
            // to N+1. With BuildMinX 10 and BuildMaxX 19, x 25 clamps to 20 for a gap of 5. With y
            // and z inside, the result is 25, within range.
            double dx = Clamp(x, zone.BuildMinX, zone.BuildMaxX + 1);
            double dy = Clamp(y, zone.CentroidY - zone.HalfExtentY, zone.CentroidY + zone.HalfExtentY + 1);
            double dz = Clamp(z, zone.BuildMinZ, zone.BuildMaxZ + 1);
            double a = x - dx, b = y - dy, c = z - dz;
            return a * a + b * b + c * c;
        }

        /// <summary>
        /// Returns min below the range, max above it, and v otherwise.
        /// </summary>
        private static double Clamp(double v, double min, double max) => v < min ? min : (v > max ? max : v);

        /// <summary>Assembles the survey packet from a charged zone's evaluated state.</summary>
        internal static ShipyardSurveyResponsePacket BuildPacket(
            long zoneId,
            ShipyardReadinessEvaluator.CornerChargeStatus charge,
            in ShipyardReadinessEvaluator.ReadinessReport report,
            int spawnOffsetX = 0, int spawnOffsetZ = 0)
        {
            // Copies the report into a packet, adding the fixed caps (20 hull blocks, 1 wheel, 4
            // sails, 4 oars) that the client shows beside the counts.
            WaterColumnChecker.WaterColumnResult water = report.Water;
            ShipyardReadinessEvaluator.FixtureCounts fix = report.Fixtures;

            // Optional spatial highlight: only when there is a failing water column to point at.
            bool hasHot = water.FirstFailurePos != null;
            // X and Z are shifted by the spawn offset and Y is left as is. A failure at X 512010
            // with offset 512000 is shown as 10. Without a failing column all three are 0 and
            // HasFirstFailurePos is false.
            int hotStructured = hasHot ? water.FirstFailurePos.X - spawnOffsetX : 0;
            int hotY = hasHot ? water.FirstFailurePos.Y : 0;
            int hotStructuredZ = hasHot ? water.FirstFailurePos.Z - spawnOffsetZ : 0;

            // Ready requires both a passing report and every corner charged.
            return new ShipyardSurveyResponsePacket
            {
                HasZone = true,
                ZoneId = zoneId,

                ChargedCorners = charge.Charged,
                CornerCount = charge.Total,

                HullBlocks = report.HullBlocks,
                BoatLike = report.BoatLike,
                MinHullBlocks = 20,

                Contiguous = report.Contiguous,
                OrphanBlocks = report.OrphanBlocks,

                WheelCount = fix.Wheels,
                SailCount = fix.Sails,
                OarCount = fix.Oars,
                WheelOk = fix.WheelOk,
                PropulsionOk = fix.HasPropulsion,
                SailsWithinCap = fix.SailsWithinCap,
                OarsWithinCap = fix.OarsWithinCap,
                FixturesOk = fix.AllOk,
                MaxWheels = 1,
                MaxSails = 4,
                MaxOars = 4,

                BuoyancyComputed = report.BoatLike,
                WillFloat = report.Buoyancy.WillFloat,
                MaxLiftKg = report.Buoyancy.MaxLiftKg,
                TotalMassKg = report.Buoyancy.TotalMassKg,

                WaterOk = water.AllColumnsOk,
                ColumnsChecked = water.ColumnsChecked,
                ColumnsFailed = water.ColumnsFailed,
                RequiredDepth = report.RequiredDepth,

                HasFirstFailurePos = hasHot,
                FirstFailX = hotStructured,
                FirstFailY = hotY,
                FirstFailZ = hotStructuredZ,

                WetCorners = report.WetCornerCount,

                Ready = report.AllChecksPass && charge.AllCharged,
            };
        }

        /// <summary>
        /// Holds the last packet and when it was built, for the one-second throttle.
        /// </summary>
        private sealed class PlayerSurveyState
        {
            public ShipyardSurveyResponsePacket LastResponse;
            public long LastEvalMs = long.MinValue;
        }
    }
}
