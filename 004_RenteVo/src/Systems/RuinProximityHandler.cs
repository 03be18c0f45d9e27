using System;
using System.Collections.Generic;
using System.Text;
using RenteVo.Config;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Systems
{
    /// <summary>
    /// Rolls a per-player random chance to grant a clue-pool scroll each time the player is
    /// observed within <see cref="RitualConfig.RuinProximityRadius"/> blocks of a generated
    /// world structure.
    ///
    /// Generated structure entries persist for the lifetime of the world, so a naive design
    /// would award a clue every time the player walked past the same structure. This handler
    /// guards against that by tracking which structure instances each player has been near via
    /// a per-player world-data modData blob, with an in-memory cache layered on top so the
    /// per-tick proximity scan is a hashset probe rather than a deserialization per tick per
    /// player.
    ///
    /// Three layers of defense:
    ///
    ///   1. Radius gate. A structure only qualifies once the player approaches within
    ///      <see cref="RitualConfig.RuinProximityRadius"/> blocks of its center.
    ///
    ///   2. Per-player visited cache. Once a player has rolled for a given structure, they
    ///      never roll for that same structure again (or until the player's modData blob is
    ///      wiped). Keyed on a composite "code@X,Z" string rather than the structure's
    ///      positional index, because the index within a region's structure list can shift;
    ///      the (code, centerX, centerZ) triple is stable for the structure's lifetime.
    ///
    ///   3. Per-tick scope. Each tick walks every online player once and only iterates
    ///      <see cref="IMapRegion.GeneratedStructures"/> for the map region the player is
    ///      standing in, so the cost per tick scales with player count rather than with the
    ///      total number of structures across the world.
    ///
    /// Polls every 3000 ms of real time.
    /// </summary>
    public class RuinProximityHandler
    {
        private readonly ICoreServerAPI sapi;
        private readonly RitualConfig config;
        private readonly ClueAcquisitionService acquisitionService;
        private readonly Random rng;
        private long tickListenerId;

        private const string MODDATA_KEY = "ra_visitedStructures";

        /// <summary>
        /// Per-player visited-structure cache. The outer key is the player UID; the inner
        /// set holds composite structure keys (see <see cref="StructureKey"/>). Loaded on
        /// player join and persisted to the player's WorldData modData every time a new
        /// structure is entered.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> visitedCache
            = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// Cap on trace lines emitted by this handler's diagnostic paths.
        /// </summary>
        private const int RuinDiagBudget = 40;

        /// <summary>
        /// Trace-line budget for this handler's diagnostic paths. One instance per
        /// handler, so each handler starts with a fresh budget.
        /// </summary>
        private readonly LogBudget diagBudget = new LogBudget(RuinDiagBudget, 250L);

        public RuinProximityHandler(
            ICoreServerAPI sapi,
            RitualConfig config,
            ClueAcquisitionService acquisitionService)
        {
            this.sapi = sapi;
            this.config = config;
            this.acquisitionService = acquisitionService;
            // Shares the world's random source when one exists, so rolls follow the server's
            // generator; a fresh Random is only the fallback.
            this.rng = sapi.World.Rand ?? new Random();

            // Tick every 3 seconds (3000 ms) of real time.
            this.tickListenerId = sapi.Event.RegisterGameTickListener(this.OnTick, 3000);

            // Subscribe to player join/leave so we can populate and flush the per-player
            // visited cache. Populating on join keeps the per-tick path free of the
            // modData decode cost.
            sapi.Event.PlayerJoin += this.OnPlayerJoin;
            sapi.Event.PlayerLeave += this.OnPlayerLeave;

            // Eagerly cache any players that were already online when this handler was
            // registered.
            foreach (var player in sapi.World.AllOnlinePlayers)
            {
                // Players already online get no PlayerJoin event for this handler, so without this
                // loop their first tick would start from an empty set and re-roll structures they
                // had already visited.
                if (player is IServerPlayer sp) this.CacheVisitedStructures(sp);
            }
        }

        public void Dispose()
        {
            // Dispose must undo every registration made in the constructor, or a disposed handler
            // would still receive ticks and join/leave events.
            this.sapi.Event.UnregisterGameTickListener(this.tickListenerId);
            this.sapi.Event.PlayerJoin -= this.OnPlayerJoin;
            this.sapi.Event.PlayerLeave -= this.OnPlayerLeave;
            this.visitedCache.Clear();
        }

        // ------------------------------------------------------------------
        // Cache management
        // ------------------------------------------------------------------

        private void OnPlayerJoin(IServerPlayer player)
        {
            this.CacheVisitedStructures(player);
        }

        private void OnPlayerLeave(IServerPlayer player)
        {
            // Only the in-memory copy is dropped here; the modData blob was already written on
            // each new visit, so nothing is lost on leave.
            this.visitedCache.Remove(player.PlayerUID);
        }

        /// <summary>
        /// Decodes the player's previously-visited set from the world-data modData and
        /// installs it (or an empty set, if no data exists) into <see cref="visitedCache"/>,
        /// replacing any existing entry.
        /// </summary>
        private void CacheVisitedStructures(IServerPlayer player)
        {
            // A missing key yields an empty set, so a player with no saved data rolls for every
            // structure once.
            byte[] data = player.WorldData.GetModdata(MODDATA_KEY);
            HashSet<string> visited = new HashSet<string>();

            if (data != null)
            {
                string csv = Encoding.UTF8.GetString(data);
                if (!string.IsNullOrEmpty(csv))
                {
                    // RemoveEmptyEntries drops the empty piece an empty or trailing-separator blob
                    // would produce, so "" is never stored as a visited key.
                    foreach (var code in csv.Split(';', StringSplitOptions.RemoveEmptyEntries))
                    {
                        visited.Add(code);
                    }
                }
            }

            // Indexer assignment replaces any existing entry, so a repeated join reloads from
            // modData instead of merging.
            this.visitedCache[player.PlayerUID] = visited;
        }

        /// <summary>
        /// Flushes the in-memory visited set for <paramref name="player"/> to the player's
        /// world-data modData as a semicolon-separated list with no positional meaning.
        /// </summary>
        private void PersistVisitedStructures(IServerPlayer player)
        {
            // No cache entry means nothing to write; the existing modData is left untouched rather
            // than overwritten with an empty list.
            if (!this.visitedCache.TryGetValue(player.PlayerUID, out HashSet<string> visited)) return;

            // The whole set is rewritten on every call, so the blob grows with the number of
            // structures the player has visited.
            string csv = string.Join(";", visited);
            player.WorldData.SetModdata(MODDATA_KEY, Encoding.UTF8.GetBytes(csv));
        }

        // ------------------------------------------------------------------
        // Per-tick scan
        // ------------------------------------------------------------------

        /// <summary>
        /// Composite key used to identify a specific structure-instance in
        /// a player's visited set. (code, centerX, centerZ) is stable for the lifetime of
        /// the structure, and the same code at a different center is treated as a distinct
        /// entry.
        /// </summary>
        private static string StructureKey(string code, int centerX, int centerZ)
        {
            // Example: code "ruin" centred at (1000, -250) gives "ruin@1000,-250". A code
            // containing ';' would be split into two entries on reload.
            return $"{code}@{centerX},{centerZ}";
        }

        private void OnTick(float dt)
        {
            // A zero or negative chance or radius turns the feature off entirely, before any
            // player or region work is done.
            if (this.config.RuinProximityDropChance <= 0f) return;
            if (this.config.RuinProximityRadius <= 0) return;

            // Pre-compute the squared radius once per tick. Comparing squared distances is
            // cheaper than taking a sqrt for every (structure, player) pair and the relative
            // ordering (closer than radius vs. outside radius) is preserved by monotonicity.
            double radiusSquared = (double)this.config.RuinProximityRadius
                                 * (double)this.config.RuinProximityRadius;

            // Block coordinates divided by this size give the map-region coordinates used below.
            int regionSize = this.sapi.WorldManager.RegionSize;

            foreach (var playerEntry in this.sapi.World.AllOnlinePlayers)
            {
                if (playerEntry is not IServerPlayer player) continue;
                // Dead players and players without an entity are skipped, so nobody rolls while
                // dead.
                if (player.Entity == null || !player.Entity.Alive) continue;

                double px = player.Entity.Pos.X;
                double pz = player.Entity.Pos.Z;

                // Convert block-space X/Z to region-space X/Z. Only structures registered
                // in the region the player is standing in are examined.
                int regionX = (int)px / regionSize;
                // The int cast and integer division truncate toward zero, so negative coordinates
                // do not floor. Example with region size 512: X = -100 gives region 0, not -1.
                int regionZ = (int)pz / regionSize;

                IMapRegion mapRegion = this.sapi.WorldManager.GetMapRegion(regionX, regionZ);
                // The region may not be loaded or generated yet; that player is skipped for this
                // tick.
                if (mapRegion == null) continue;

                List<GeneratedStructure> structures = mapRegion.GeneratedStructures;
                if (structures == null || structures.Count == 0) continue;

                // Normally filled on join; this creates a set if the player was never cached, so
                // the per-player path always has one.
                if (!this.visitedCache.TryGetValue(player.PlayerUID, out HashSet<string> visited))
                {
                    visited = new HashSet<string>();
                    this.visitedCache[player.PlayerUID] = visited;
                }

                for (int i = 0; i < structures.Count; i++)
                {
                    GeneratedStructure gs = structures[i];
                    if (gs.Location == null) continue;
                    if (string.IsNullOrEmpty(gs.Code)) continue;

                    // The integer midpoint of the bounding box is the structure centre. Example:
                    // X1 = 100 and X2 = 131 give cX = 115.
                    int cX = (gs.Location.X1 + gs.Location.X2) / 2;
                    int cZ = (gs.Location.Z1 + gs.Location.Z2) / 2;

                    string key = StructureKey(gs.Code, cX, cZ);
                    // The visited check comes before the distance test, so structures already
                    // rolled for cost only a set lookup.
                    if (visited.Contains(key)) continue;

                    double dx = px - cX;
                    double dz = pz - cZ;
                    double distSq = dx * dx + dz * dz;
                    // The radius gate only compares X and Z; height difference is ignored.
                    if (distSq > radiusSquared) continue;

                    // Mark this structure as visited BEFORE rolling. A roll-failure does not
                    // re-roll on the next tick; a successful roll likewise grants exactly once
                    // per entry. (Without this pre-flag, a player who repeatedly stepped in and
                    // out of the radius could brute-force the RNG by re-rolling on every entry.)
                    visited.Add(key);
                    // Writes the key to modData at once, so the structure stays visited even if
                    // the server stops before the player leaves.
                    this.PersistVisitedStructures(player);

                    // Verbose logging carries the roll value on the failure trace too, not
                    // just the entry line, so missing drops can be diagnosed.
                    bool verbose = this.config.VerboseLogging;
                    if (verbose)
                    {
                        this.Trace($"[RA:clue/ruinproximity] {player.PlayerName} entered proximity of "
                                  + $"structure '{gs.Code}' at "
                                  + $"({cX}, {cZ}). Rolling drop...");
                    }

                    double roll = this.rng.NextDouble();
                    // Example: a chance of 0.05 grants when the roll is below 0.05, about one
                    // structure in twenty. A chance of 1 or more always passes.
                    if (roll >= this.config.RuinProximityDropChance)
                    {
                        if (verbose)
                        {
                            this.Trace(
                                $"[RA:clue/ruinproximity] {player.PlayerName} roll {roll:F4} >= "
                              + $"chance {this.config.RuinProximityDropChance}.");
                        }
                        continue;
                    }

                    Vec3d spawnPos = player.Entity.Pos.XYZ;
                    // A null return means no clue was granted. The structure is still marked
                    // visited, so that visit is used up.
                    string grantedClueId = this.acquisitionService.TryGrantClue(
                        player,
                        this.config.RuinProximityDropClueTag,
                        spawnPos);

                    if (grantedClueId != null)
                    {
                        player.SendMessage(GlobalConstants.GeneralChatGroup,
                            Lang.Get("rentevo:ruin-proximity-drop"),
                            EnumChatType.Notification);

                        if (this.config.LogDropRolls)
                        {
                            this.sapi.Logger.Notification(
                                $"[RenteVo] Ruin proximity drop: {player.PlayerName} near '{gs.Code}' "
                              + $"-- spawned clue '{grantedClueId}'.");
                        }

                        // Stop examining this player's other structures for the rest of
                        // this tick.
                        break;
                    }

                    if (verbose)
                    {
                        this.Trace(
                            $"[RA:clue/ruinproximity] "
                          + $"TryGrantClue returned null for "
                          + $"'{player.PlayerName}' "
                          + $"(pool='{this.config.RuinProximityDropClueTag}'). "
                          + $"Pool exhausted or on cooldown.");
                    }
                    // A failed grant also ends this player's scan for the tick; other structures
                    // nearby wait for the next tick.
                    break;
                }
            }
        }

        /// <summary>
        /// Gates a Debug line through <see cref="diagBudget"/> and, when the budget is
        /// spent, logs a one-shot Debug notice instead so a reader sees that further
        /// traces were suppressed rather than silently dropped.
        /// </summary>
        private void Trace(string message)
        {
            // Verdicts other than Emit and Announce log nothing.
            switch (diagBudget.Next())
            {
                case LogVerdict.Emit:
                    ModLog.Debug(sapi.Logger, message);
                    break;
                case LogVerdict.Announce:
                    ModLog.Debug(sapi.Logger,
                        $"[RA:clue/ruinproximity] diagnostic budget of {RuinDiagBudget} lines "
                      + "spent for this session; further proximity traces suppressed.");
                    break;
            }
        }
    }
}
