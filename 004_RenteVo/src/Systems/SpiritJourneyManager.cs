using System.Collections.Generic;
using RenteVo.Config;
using RenteVo.Systems.Probes;
using RenteVo.Totem;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Systems
{
    /// <summary>
    /// Manages the spirit-journey progression for RenteVo.
    /// Coordinates the tracker, factory, and world save.
    /// </summary>
    public class SpiritJourneyManager
    {
        private readonly ICoreServerAPI sapi;
        private readonly RitualConfig config;

        /// <summary>Per-player, per-totem spirit journey progression tracker.</summary>
        public SpiritJourneyProgressionTracker Progression { get; }

        /// <summary>Each totem type's vertex activation order for this world, revealed by its journey.</summary>
        public TotemSequenceRegistry Sequences { get; }

        /// <summary>
        /// This key and SCHEMA_VERSION must match between Save and Load; changing either makes
        /// existing saves load as fresh state.
        /// </summary>
        private const string SAVE_KEY = "rentevo:spirit-journey-progression";
        // v1: numeric schema-tagged envelope (SaveEnvelopeIO). Payload
        // unchanged (Dictionary<string, Dictionary<string,double[]>>).
        private const int SCHEMA_VERSION = 1;

        /// <summary>The spirit-journey manager. Holds the progression
        /// tracker and the server API, and initializes the journey
        /// definition factory with the world seed.</summary>
        public SpiritJourneyManager(
            ICoreServerAPI sapi,
            RitualConfig config)
        {
            this.sapi = sapi;
            this.config = config;
            Progression =
                new SpiritJourneyProgressionTracker();
            // The factory is seeded from the world seed so journey definitions are the same for a
            // given world across restarts.
            SpiritJourneyDefinitionFactory.Initialize(
                sapi.World.Seed);
            Sequences = new TotemSequenceRegistry(sapi.World.Seed);
            foreach (var totemType in SpiritJourneyDefinitionFactory.TotemTypes)
                Sequences.Register(totemType);
            Sequences.Resolve();
            sapi.Logger.Notification(
                "[RenteVo] " +
                "SpiritJourneyManager created. " +
                "Definition factory initialized with seed " +
                $"{sapi.World.Seed}.");
        }

        /// <summary>Current stage this player has reached on this totem journey.</summary>
        public int GetCurrentStage(
            string playerUid,
            string totemType)
        {
            return Progression.GetCurrentStage(
                playerUid, totemType);
        }

        /// <summary>True iff the player has discovered this journey.</summary>
        public bool HasDiscovered(
            string playerUid,
            string totemType)
        {
            return Progression.HasDiscovered(
                playerUid, totemType);
        }

        /// <summary>True iff the player has finished all stages of this journey.</summary>
        public bool IsJourneyComplete(
            string playerUid,
            string totemType)
        {
            return Progression.IsJourneyComplete(
                playerUid, totemType);
        }

        /// <summary>
        /// Compute the hint tier unlocked at current
        /// world time for the given player+totem.
        /// </summary>
        public int GetUnlockedHintTier(
            string playerUid,
            string totemType,
            double currentGameHours)
        {
            var history =
                Progression.GetStageReachedTime(
                    playerUid, totemType);
            // The hint tier depends on both the stage-reached times and the current hour, so it
            // can rise with time alone without any stage change.
            return DecodeStageProgression
                .ComputeUnlockedHintTier(
                    history,
                    currentGameHours,
                    config.SpiritJourney);
        }

        /// <summary>Stamp the game time when a player first discovered a journey.</summary>
        public void RecordDiscovery(
            string playerUid,
            string totemType,
            double currentGameHours)
        {
            Progression.RecordDiscovery(
                playerUid, totemType,
                currentGameHours);
            ModLog.Debug(sapi.Logger,
                "Spirit journey discovered: " +
                $"player={playerUid}, " +
                $"totem={totemType}.");
        }

        /// <summary>
        /// Advance a player's journey to the next stage.
        /// Returns 0-indexed stage advanced to, or -1 if
        /// journey already complete or never discovered.
        /// </summary>
        public int AdvanceStage(
            string playerUid,
            string totemType,
            double currentGameHours)
        {
            var newStage =
                Progression.AdvanceStage(
                    playerUid, totemType,
                    currentGameHours);
            // A negative result means the journey was already complete or never discovered;
            // nothing is logged or pushed then.
            if (newStage >= 0)
            {
                // The log shows a 1-based stage out of a fixed 5, so a stage of 0 is reported as
                // 1/5.
                ModLog.Debug(sapi.Logger,
                    "Spirit journey advanced: " +
                    $"player={playerUid}, " +
                    $"totem={totemType}, " +
                    $"newStage={newStage + 1}/5.");

                // Push the state update so the client
                // sees the new stage without waiting
                // for the next login.
                var serverPlayer =
                    sapi.World.PlayerByUid(playerUid)
                        as IServerPlayer;
                // An offline player gets no push; the new stage is still held in the tracker and
                // saved with it.
                if (serverPlayer != null)
                {
                    RenteVoModSystem
                        .PushJourneyStateToPlayer(
                            serverPlayer);
                }
            }
            return newStage;
        }

        // ==========================================
        // Reset
        // ==========================================

        /// <summary>Debug: pin a player's journey to a specific stage,
        /// bypassing the time gate.</summary>
        public void ForceStage(
            string playerUid,
            string totemType,
            int stage,
            double currentGameHours)
        {
            // Skips the time gate entirely, so hint tiers computed afterwards are measured from
            // the given hour.
            Progression.ForceStage(
                playerUid, totemType,
                stage, currentGameHours);
        }

        /// <summary>Remove a player's entire journey state for
        /// a totem type. Useful when a totem is destroyed
        /// and a new one generated of the same type — the
        /// player must start that journey over entirely.
        /// </summary>
        public void ResetJourney(
            string playerUid,
            string totemType)
        {
            Progression.ResetJourney(
                playerUid, totemType);
        }

        // ==========================================
        // World savegame persistence
        // ==========================================

        /// <summary>Serialize the tracker to the world savegame under the v1 envelope.</summary>
        public void Save()
        {
            var snapshot =
                Progression.ToSnapshot();
            // Only the schema-tagged envelope is written; the payload is the tracker snapshot
            // as-is.
            if (!SaveEnvelopeIO.TrySave(
                    sapi,
                    SAVE_KEY,
                    snapshot,
                    SCHEMA_VERSION,
                    out _,
                    out var err))
            {
                sapi.Logger.Error(
                    "[RenteVo] Failed to save spirit journey progression: "
                    + err);
            }
        }

        /// <summary>Load the tracker from the world savegame; missing or
        /// unenveloped data is treated as fresh state.</summary>
        public void Load()
        {
            // A null payload is handled like a failed load, leaving the tracker empty.
            if (SaveEnvelopeIO.TryLoad(
                    sapi,
                    SAVE_KEY,
                    SCHEMA_VERSION,
                    out Dictionary<string,
                        Dictionary<string, double[]>>
                        data,
                    out var err)
                && data != null)
            {
                Progression.LoadSnapshot(data);
                sapi.Logger.Notification(
                    "[RenteVo] Spirit journey progression loaded.");
            }
            else if (
                !err.StartsWith("no save data"))
            {
                sapi.Logger.Notification(
                    "[RenteVo] Spirit journey progression not loaded (" +
                    err + "). Starting fresh.");
            }
        }

        // ==========================================
        // Business logic methods
        // ==========================================

        /// <summary>
        /// Get the journey hint text for a player at
        /// their current stage. Returns a formatted
        /// lang key string suitable for the client to
        /// resolve.
        /// 
        /// Format: "rentevo:spiritjourney-{totemType}-stage{N}-{textType}"
        /// textType: "mystery" or "reward"
        /// </summary>
        public static string BuildLangKey(
            string totemType,
            int stageNumber,
            string textType)
        {
            // The client resolves this key, so its format must match the lang file entries
            // exactly; stageNumber is inserted as passed, without conversion.
            return
                $"rentevo:spiritjourney-" +
                $"{totemType}-" +
                $"stage{stageNumber}-" +
                $"{textType}";
        }
    }
}
