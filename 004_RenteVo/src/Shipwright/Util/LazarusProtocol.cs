using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.Server;

namespace RenteVo.Shipwright.Util
{
    /// <summary>
    /// Three-layer recovery for ships that never appear after restart.
    /// Static utility, no state of its own; reads
    /// <see cref="ShipPositionIndex"/> and walks each connected client's
    /// per-player tracking HashSet via reflection.
    ///
    /// Layers:
    ///   L1 server entity   — must already exist in api.World.
    ///   L2 mini-dim        — chunkyShip.Dimension must be non-null;
    ///                        a rebind is attempted when it is null.
    ///   L3 client tracking — where a client's TrackedEntities HashSet
    ///                        holds the ship ID, the ID is removed so the
    ///                        ship is tracked afresh.
    ///
    /// Targeting:
    ///   targetShipId == null  → walk every entry in ShipPositionIndex.
    ///   targetPlayer == null  → walk every connected client.
    /// </summary>
    public static class LazarusProtocol
    {
        // -- One-time reflection resolution. Cached for the session. --
        // ClientsField    = ServerMain.Clients           (Dictionary<int, ConnectedClient>)
        // TrackedEntities = ConnectedClient.TrackedEntities (HashSet<long>)
        // Resolved at class-init. If either missed we mark the layer
        // unavailable and Run() reports that instead of attempting to
        // operate.
        private static readonly FieldInfo ClientsField;
        /// <summary>
        /// Both fields are needed; if either does not resolve, Run stops before any ship is
        /// touched.
        /// </summary>
        private static readonly FieldInfo TrackedEntitiesField;
        private static readonly bool   _ready;
        private static readonly string _resolutionStatus;

        static LazarusProtocol()
        {
            try
            {
                // Looked up by name through reflection, so a renamed or non-public member in the
                // server assembly leaves this null and is reported as MISSING.
                ClientsField    = typeof(ServerMain).GetField("Clients", BindingFlags.Instance | BindingFlags.Public);
                TrackedEntitiesField =
                    typeof(ServerMain).Assembly.GetType("Vintagestory.Server.ConnectedClient")
                                              ?.GetField("TrackedEntities", BindingFlags.Instance | BindingFlags.Public);
            }
            catch
            {
                ClientsField         = null;
                TrackedEntitiesField = null;
            }
            // Computed once in the static constructor; later changes in the server cannot make the
            // class become available.
            _ready = (ClientsField != null && TrackedEntitiesField != null);
            _resolutionStatus =
                $"ServerMain.Clients={(ClientsField != null ? "OK" : "MISSING")} " +
                $"ConnectedClient.TrackedEntities={(TrackedEntitiesField != null ? "OK" : "MISSING")}";
        }

        public static bool   IsAvailable       => _ready;
        public static string ResolutionStatus  => _resolutionStatus;

        /// <summary>
        /// Run a Lazarus resurrect pass.
        /// </summary>
        /// <param name="sapi">Server API.</param>
        /// <param name="targetShipId">If non-null, only consider this ship id.</param>
        /// <param name="targetPlayer">If non-null, only walk this client's tracking.</param>
        /// <param name="dryRun">If true, do not mutate state — just count what would change.</param>
        public static LazarusReport Run(ICoreServerAPI sapi,
                                         long? targetShipId = null,
                                         IServerPlayer targetPlayer = null,
                                         bool dryRun = false)
        {
            var report = new LazarusReport(dryRun);

            if (!_ready)
            {
                report.RecordReflectionUnavailable(_resolutionStatus);
                return report;
            }

            // The server internals are reached through the concrete world type, so any other world
            // implementation aborts the whole pass.
            ServerMain serverMain = sapi.World as ServerMain;
            if (serverMain == null)
            {
                // Defence in depth: callers should already gate to server side.
                report.RecordWorldTypeMismatch(sapi.World?.GetType().Name ?? "<null>");
                return report;
            }

            // -- Build the work list --
            IList<ShipPositionRecord> targets;
            if (targetShipId.HasValue)
            {
                // An unknown single target is a hard error, not an empty pass, so the reply names
                // the id that was requested.
                var single = ShipPositionIndex.Get(targetShipId.Value);
                if (single == null)
                {
                    report.RecordUnknownShipId(targetShipId.Value);
                    return report;
                }
                targets = new List<ShipPositionRecord> { single };
            }
            else
            {
                targets = ShipPositionIndex.All().ToList();
            }
            // Totals are set before the empty-list return, so a pass over an empty index still
            // reports its client count.
            report.TotalShipsAttempted = targets.Count;

            IList<IServerPlayer> clientTargets;
            if (targetPlayer != null)
            {
                clientTargets = new List<IServerPlayer> { targetPlayer };
            }
            else
            {
                // Clients are taken once per pass; a player who connects during the pass is not
                // included.
                clientTargets = sapi.World.AllOnlinePlayers
                                  .OfType<IServerPlayer>()
                                  .ToList();
            }
            report.TotalClientsChecked = clientTargets.Count;

            if (targets.Count == 0) return report;

            foreach (var rec in targets)
            {
                ClassifyAndAct(sapi, serverMain, rec, clientTargets, dryRun, report);
            }

            return report;
        }

        private static void ClassifyAndAct(ICoreServerAPI sapi,
                                            ServerMain serverMain,
                                            ShipPositionRecord rec,
                                            IList<IServerPlayer> clientTargets,
                                            bool dryRun,
                                            LazarusReport report)
        {
            // L1 — server entity exists?
            Entity ent = sapi.World.GetEntityById(rec.ShipId);
            if (ent == null)
            {
                report.RecordL1Miss(rec.ShipId);
                return;
            }
            // An entity with this id that is not a ship is counted as an id reuse and skipped.
            EntityChunkyShip cs = ent as EntityChunkyShip;
            if (cs == null)
            {
                report.RecordTypeMismatch(rec.ShipId, ent.GetType().Name);
                return;
            }

            // L2 — mini-dim ready? Try a rebind if the ship's Dimension is null.
            if (cs.Dimension == null)
            {
                // Only a real run attempts the rebind, because the rebind changes the ship.
                if (!dryRun)
                {
                    bool recovered = false;
                    // An exception from the rebind is treated the same as a false result, so one
                    // bad ship cannot stop the loop.
                    try { recovered = cs.TryLazarusRebind(); }
                    catch { recovered = false; }
                    if (!recovered)
                    {
                        report.RecordL2Miss(rec.ShipId);
                        return;
                    }
                    report.RecordL2Recovery(rec.ShipId);
                }
                else
                {
                    // Dry-run can't actually allocate the dim — count it as a
                    // miss to keep the report counts honest.
                    report.RecordL2Miss(rec.ShipId);
                    return;
                }
            }

            // L3 — re-track for every online client that tracks this ship.
            int alreadyTracked = 0;
            int forcedRetrack  = 0;
            int reflFails      = 0;
            foreach (var p in clientTargets)
            {
                HashSet<long> tracked;
                // An unreadable client is counted as a failure for this ship and does not stop the
                // check of the other clients.
                if (!TryGetTrackedEntities(serverMain, p, out tracked))
                {
                    reflFails++;
                    continue;
                }
                // In a dry run the ship is only counted as already tracked, and forcedRetrack
                // stays 0.
                if (tracked.Contains(rec.ShipId))
                {
                    alreadyTracked++;
                    if (!dryRun)
                    {
                        // Dropping the id from the per-client tracking set makes
                        // the server treat the ship as untracked for this client.
                        tracked.Remove(rec.ShipId);
                        forcedRetrack++;
                    }
                }
            }

            // Read only for the report line; 0 is printed when the attribute is absent.
            int dim = cs.WatchedAttributes.GetInt("dim", 0);
            report.RecordShip(rec.ShipId, dim,
                              clientsChecked: clientTargets.Count,
                              alreadyTracked: alreadyTracked,
                              forcedRetrack:  forcedRetrack,
                              reflectionFailures: reflFails);
        }

        /// <summary>Single-client tracking-set lookup. Returns false on any failure.</summary>
        private static bool TryGetTrackedEntities(ServerMain serverMain, IServerPlayer serverPlayer, out HashSet<long> trackedIds)
        {
            // Set first so the out parameter is defined on every early return.
            trackedIds = null;
            if (ClientsField == null || TrackedEntitiesField == null) return false;

            object clientsObj = ClientsField.GetValue(serverMain);
            // Matched on the non-generic interface, so the exact generic type of the dictionary
            // does not need to be known.
            if (!(clientsObj is IDictionary dict)) return false;

            // Dictionary<int, ConnectedClient>, keyed by the client id that
            // IServerPlayer.ClientId exposes.
            object connectedClient = dict[serverPlayer.ClientId];
            if (connectedClient == null) return false;

            trackedIds = TrackedEntitiesField.GetValue(connectedClient) as HashSet<long>;
            // The set returned is the live one held by the server, so removing from it changes
            // that client's state directly.
            return trackedIds != null;
        }
    }

    public class LazarusReport
    {
        public readonly bool DryRun;

        public int  TotalShipsAttempted;
        public int  TotalClientsChecked;

        public int  L1Misses;            // server entity missing — unrecoverable in v1
        public int  L2Misses;            // mini-dim binding missing or unrebindable
        public int  L2Recoveries;        // rebind recovered before re-track
        public int  TypeMismatches;      // entity id reused by a non-chunkyship
        public int  ShipsHealthy;        // no client tracking it, no failures
        /// <summary>
        /// A ship that only had reflection failures is still counted here, not as healthy.
        /// </summary>
        public int  ShipsActedOn;        // tracked by a client or a reflection failure
        public int  TotalForcedRetracks; // sum of L3 actions across all clients
        public int  TotalReflectionFailures;

        /// <summary>
        /// Any hard error makes Format print only the abort reason and nothing gathered before it.
        /// </summary>
        private string _hardError;        // aborts the whole pass
        private readonly List<string> _perShipLines = new List<string>();

        public LazarusReport(bool dryRun) { DryRun = dryRun; }

        public bool HardError => _hardError != null;
        public string HardErrorReason => _hardError;

        public void RecordReflectionUnavailable(string status)
        {
            _hardError = "Lazarus reflection unavailable: " + status;
        }
        public void RecordWorldTypeMismatch(string actualType)
        {
            _hardError = "World is not a ServerMain (got " + actualType +
                          "); Lazarus requires server-side execution.";
        }
        public void RecordUnknownShipId(long shipId)
        {
            _hardError = $"Ship #{shipId} is not in ShipPositionIndex.";
        }

        public void RecordL1Miss(long shipId)
        {
            L1Misses++;
            _perShipLines.Add(
                $"  #{shipId}: L1 (server entity missing) -- skipped (v1 doesn't reconstruct)."
            );
        }
        public void RecordTypeMismatch(long shipId, string actualType)
        {
            TypeMismatches++;
            _perShipLines.Add(
                $"  #{shipId}: id reuse -- entity is {actualType}, not EntityChunkyShip. Skipped."
            );
        }
        public void RecordL2Miss(long shipId)
        {
            L2Misses++;
            _perShipLines.Add(
                $"  #{shipId}: L2 (mini-dim binding null) -- rebind failed (subDimId<=0 or threw); skipped."
            );
        }
        public void RecordL2Recovery(long shipId)
        {
            // No line is added for a recovery; the same ship gets its line later from RecordShip.
            L2Recoveries++;
        }

        public void RecordShip(long shipId,
                                int subDimId,
                                int clientsChecked,
                                int alreadyTracked,
                                int forcedRetrack,
                                int reflectionFailures)
        {
            // Healthy = no client held the ship in its tracking set and there
            // were no reflection failures.
            if (alreadyTracked == 0 && forcedRetrack == 0 && reflectionFailures == 0)
            {
                ShipsHealthy++;
                _perShipLines.Add(
                    $"  #{shipId} (subDim {subDimId}): healthy -- no clients had stale-tracking.");
                return;
            }

            ShipsActedOn++;
            TotalForcedRetracks  += forcedRetrack;
            TotalReflectionFailures += reflectionFailures;

            // A dry run reports the clients that would be re-tracked, and a real run reports the
            // removals made.
            string actionDesc = DryRun
                ? $"DRY-RUN: would force re-track for {alreadyTracked}/{clientsChecked} client(s)"
                : $"forced re-track for {forcedRetrack}/{clientsChecked} client(s)";
            if (reflectionFailures > 0)
            {
                actionDesc += $", {reflectionFailures} reflection failures";
            }
            _perShipLines.Add($"  #{shipId} (subDim {subDimId}): L3 {actionDesc}.");
        }

        public string Format()
        {
            if (_hardError != null)
                return "Lazarus aborted: " + _hardError;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine(DryRun
                ? $"Lazarus DRY-RUN over {TotalShipsAttempted} ship(s), {TotalClientsChecked} client(s):"
                : $"Lazarus resurrect over {TotalShipsAttempted} ship(s), {TotalClientsChecked} client(s):");

            foreach (var line in _perShipLines) sb.AppendLine(line);

            sb.AppendLine();
            sb.AppendLine(
                $"  Summary: {ShipsActedOn} acted on (L3), {ShipsHealthy} healthy, " +
                $"{L2Recoveries} L2 recoveries, {L1Misses} L1 misses, " +
                $"{L2Misses} L2 misses, {TypeMismatches} type mismatches.");

            // Hidden in a dry run, where the total is always 0.
            if (!DryRun)
            {
                sb.AppendLine($"  Total forced re-tracks: {TotalForcedRetracks}.");
            }

            if (TotalReflectionFailures > 0)
            {
                sb.AppendLine(
                    $"  WARNING: {TotalReflectionFailures} reflection failures " +
                    "(some clients couldn't be inspected).");
            }

            // The trim removes the final line break so a chat reply does not end in an empty line.
            return sb.ToString().TrimEnd();
        }

        /// <summary>One-line variant for chat replies.</summary>
        public string FormatOneLine()
        {
            if (_hardError != null)
                return "Lazarus aborted: " + _hardError;

            return
                $"Lazarus: {TotalShipsAttempted} ships scanned across {TotalClientsChecked} client(s); " +
                $"{ShipsActedOn} acted on ({TotalForcedRetracks} re-tracks total), " +
                $"{ShipsHealthy} healthy, {L2Recoveries} L2 recovered, " +
                $"{L1Misses} L1, {L2Misses} L2, {TypeMismatches} mismatches" +
                (TotalReflectionFailures > 0 ? $", {TotalReflectionFailures} reflection failures" : "") +
                ".";
        }
    }
}
