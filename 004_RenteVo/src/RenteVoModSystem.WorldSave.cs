using RenteVo.Shipwright;
using RenteVo.Shipwright.Systems;
using RenteVo.Shipwright.Util;
using RenteVo.Systems;
using RenteVo.Util;
using System;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;

namespace RenteVo;

public partial class RenteVoModSystem : ModSystem
{
    // ------------------------------------------------------------------
    // SAVEGAME LIFECYCLE BOOKENDS
    // ------------------------------------------------------------------
    // Emits paired serialize start / end bookends around the world-save
    // path, gated on ShipLifecycleLog.IsActive. Each bookend reports the
    // number of loaded EntityChunkyShip entities and the allocated
    // subdimension count from ShipLaunchCommand.

    private void OnGameWorldSave()
    {
        // Without a server API there is nothing to persist.
        if (sapi == null)
        {
            return;
        }
        // Also fires on the world-destroy path, after the in-memory trackers may have been
        // cleared. Writing them then would overwrite good saved data with empty state, so
        // skip all writes when no load completed this session.
        if (!saveGameLoadedCompleted)
        {
            Mod.Logger.Error(
                "[RenteVo] SKIPPING all RenteVo save-data writes this cycle: OnSaveGameLoaded never completed this session, so in-memory trackers may be unloaded/empty. Writing them would overwrite good saved data with empty state (this exact failure wiped clue progression on 2026-07-20). The rest of the world save is unaffected.");
            return;
        }

        // Serialize-start: the world-save path is about to write the
        // in-memory state into the savegame. Paired with the serialize-end
        // bookend below.
        EmitLifecycleSavegameBookend(isSerialize: true, isStart: true);

        // Scroll-uniqueness records per player.
        var data = ScrollUniqueness.ToSnapshot();
        // TrySave reports failure through its return value and error text rather than throwing, so
        // each tracker is attempted independently and one bad tracker does not block the rest. The
        // 1 passed here is the same for every key in this method.
        if (SaveEnvelopeIO.TrySave(sapi, SCROLL_UNIQUENESS_SAVEKEY, data,
                1, out var size, out var saveError))
        {
            if (Config.VerboseLogging)
            {
                Mod.Logger.Notification($"[RenteVo] Saved scroll-uniqueness for {data.Count} player(s) ({size} bytes).");
            }
        }
        else
        {
            Mod.Logger.Error($"[RenteVo] Failed to save scroll-uniqueness data: {saveError}. World save will continue.");
        }

        // Dimension-clue fragment counts part of the saved tree.
        var clueProgress = ClueProgression.ToSnapshot();
        // Same pattern as above: a failed write is logged and the remaining trackers still save.
        if (SaveEnvelopeIO.TrySave(sapi, CLUE_PROGRESSION_SAVEKEY, clueProgress,
                1, out var clueSize, out var clueSaveError))
        {
            if (Config.VerboseLogging)
            {
                Mod.Logger.Notification($"[RenteVo] Saved clue-progression for {clueProgress.Count} player(s) ({clueSize} bytes).");
            }
        }
        else
        {
            Mod.Logger.Error($"[RenteVo] Failed to save clue-progression data: {clueSaveError}. World save will continue.");
        }

        // Clue-acquisition cooldown clock save: per-player, per-site values.
        var clueCooldown = ClueCooldown.ToSnapshot();
        if (SaveEnvelopeIO.TrySave(sapi, CLUE_COOLDOWN_SAVEKEY, clueCooldown,
                1, out var cooldownSize, out var cooldownSaveError))
        {
            if (Config.VerboseLogging)
            {
                Mod.Logger.Notification($"[RenteVo] Saved clue-acquisition-cooldown for {clueCooldown.Count} player(s) ({cooldownSize} bytes).");
            }
        }
        else
        {
            Mod.Logger.Error($"[RenteVo] Failed to save clue-acquisition-cooldown data: {cooldownSaveError}. World save will continue.");
        }

        // World-GLOBAL ley-line hotspot cooldown save, keyed by hotspot.
        var leyCooldown = LeyLineCooldowns.ToSnapshot();
        // This snapshot is world-wide, so its count is hotspots rather than players.
        if (SaveEnvelopeIO.TrySave(sapi, LEYLINE_COOLDOWN_SAVEKEY, leyCooldown,
                1, out var leySize, out var leySaveError))
        {
            if (Config.VerboseLogging)
            {
                Mod.Logger.Notification($"[RenteVo] Saved ley-line cooldown for {leyCooldown.Count} hotspot(s) ({leySize} bytes).");
            }
        }
        else
        {
            Mod.Logger.Error($"[RenteVo] Failed to save ley-line cooldown data: {leySaveError}. World save will continue.");
        }

        // Zone-reminder save.
        var zoneReminders = ZoneReminders.ToSnapshot();
        // The count here is of (player, zone) pairs, not players.
        if (SaveEnvelopeIO.TrySave(sapi, ZONE_REMINDER_SAVEKEY, zoneReminders,
                1, out var zoneSize, out var zoneSaveError))
        {
            if (Config.VerboseLogging)
            {
                Mod.Logger.Notification($"[RenteVo] Saved zone reminders for {zoneReminders.Count} (player,zone) pair(s) ({zoneSize} bytes).");
            }
        }
        else
        {
            Mod.Logger.Error($"[RenteVo] Failed to save zone reminder data: {zoneSaveError}. World save will continue.");
        }

        // Mark the ships' mini-dim chunks dirty so the save path writes them.
        // Wrapped in try/catch so a failure here doesn't break the world save.
        try
        {
            // This runs before the ship index and fluid queue writes and is wrapped separately, so
            // a throw here never stops ship data from being persisted.
            int dirtyChunks = MiniDimChunkDirtyMarker.MarkAllShipChunksDirty(sapi);
            if (Config.VerboseLogging)
            {
                Mod.Logger.Notification($"[RenteVo] Marked {dirtyChunks} mini-dim " +
                    "chunk(s) dirty for save.");
            }
        }
        catch (Exception ex)
        {
            Mod.Logger.Error($"[RenteVo] MiniDimChunkDirtyMarker failed: " +
                $"{ex.GetType().Name}: {ex.Message}. World save will continue.");
        }

        // Ship position index snapshot. Walk LoadedEntities for EntityChunkyShip,
        // record the current Pos + entityId + dimension, then persist the index.
        try
        {
            // Positions are refreshed from live entities just before the snapshot, so the index
            // reflects where each ship is at save time; ships not currently loaded keep whatever
            // entry they already had.
            foreach (var ship in sapi.World.LoadedEntities.Values.OfType<EntityChunkyShip>())
            {
                var wa = ship.WatchedAttributes;
                // Ships without a "dim" attribute are recorded as dimension 0.
                int dim = wa.GetInt("dim", 0);
                ShipPositionIndex.Record(ship.EntityId, ship.Pos.X, ship.Pos.Y, ship.Pos.Z, dim);
            }
            var shipIndex = ShipPositionIndex.ToSnapshot();
            if (SaveEnvelopeIO.TrySave(sapi, SHIP_POSITION_INDEX_SAVEKEY, shipIndex,
                    1, out var shipIndexSize, out var shipIndexSaveError))
            {
                if (Config.VerboseLogging)
                {
                    Mod.Logger.Notification($"[RenteVo] Saved ship-position index " +
                        $"for {shipIndex.Count} ship(s) ({shipIndexSize} bytes).");
                }
            }
            else
            {
                Mod.Logger.Error($"[RenteVo] Failed to save ship-position index: " +
                    $"{shipIndexSaveError}. World save will continue.");
            }
        }
        catch (Exception ex)
        {
            Mod.Logger.Error($"[RenteVo] Ship-position-index save failed: " +
                $"{ex.GetType().Name}: {ex.Message}. World save will continue.");
        }

        // Deferred-fluid-restore queue save, so pending restores survive save/load.
        try
        {
            var pendingFluids = ShipFluidRestoreQueue.ToSnapshot();
            // Only failure is logged here; a successful write has no verbose notification, unlike
            // the other trackers.
            if (!SaveEnvelopeIO.TrySave(sapi, SHIP_FLUID_RESTORE_QUEUE_SAVEKEY, pendingFluids,
                    1, out _, out var fluidSaveError))
            {
                Mod.Logger.Error($"[RenteVo] Failed to save deferred fluid-restore " +
                    $"queue: {fluidSaveError}. World save will continue.");
            }
        }
        catch (Exception ex)
        {
            Mod.Logger.Error($"[RenteVo] Deferred fluid-restore queue save failed: " +
                $"{ex.GetType().Name}: {ex.Message}. World save will continue.");
        }

        // These managers may be absent, so the null-conditional calls quietly skip any that were
        // never created.
        JourneyManager?.Save();
        ProbeManager?.SaveAll();
        ClueSurvey?.SaveAll();

        // Serialize-end: the world-save path has finished writing
        // savegame state.
        EmitLifecycleSavegameBookend(isSerialize: true, isStart: false);
    }

    // Paired serialize/deserialize bookend emitter. Reads the loaded
    // ship count and the allocated-subdim counter and emits the bookend
    // through ShipLifecycleLog. Failures are caught and logged as a
    // warning so they cannot break the save path.
    private void EmitLifecycleSavegameBookend(bool isSerialize, bool isStart)
    {
        // The save path already checks sapi, but this method is also used for deserialize
        // bookends, so it keeps its own check.
        if (sapi == null)
        {
            return;
        }
        // Counting loaded ships walks every loaded entity, so the check comes first and skips that
        // cost when lifecycle logging is off.
        if (!ShipLifecycleLog.IsActive)
        {
            return;
        }
        try
        {
            // This is the same filtered walk the ship index uses, and it counts only ships loaded
            // at this moment.
            int currentlyLoaded = sapi.World.LoadedEntities.Values.OfType<EntityChunkyShip>().Count();
            int allocated = RenteVo.Shipwright.Commands.ShipLaunchCommand.GetCurrentAllocatedSubdimCount();
            // isSerialize picks the save or the load log event; isStart picks the opening or
            // closing half of the pair.
            if (isSerialize)
            {
                ShipLifecycleLog.EmitSavegameSerialize(sapi, isStart, currentlyLoaded, allocated);
            }
            else
            {
                ShipLifecycleLog.EmitSavegameDeserialize(sapi, isStart, currentlyLoaded, allocated);
            }
        }
        catch (Exception ex)
        {
            // Bookend emit is forensic only; fail-soft with a single-
            // line warning rather than a throw.
            Mod.Logger.Warning("[RenteVo] Lifecycle bookend emit failed: {0}: {1}",
                ex.GetType().Name, ex.Message);
        }
    }

    /// <summary>Budgeted handler-throw log for server-side handlers. Logs
    /// each throw while the budget allows, announces once when the budget
    /// is spent, and stays silent afterwards. <c>tag</c> identifies the
    /// handler in the log line.</summary>
    private void LogHandlerThrow(RenteVo.Util.LogBudget budget, string tag, Exception ex)
    {
        // Any verdict other than Emit or Announce falls through with no log line, which keeps the
        // logger quiet once the budget is spent.
        switch (budget.Next())
        {
            case RenteVo.Util.LogVerdict.Emit:
                // Only the message is logged, with no stack trace, which keeps each budgeted line
                // to a single line.
                Mod.Logger.Error("[RenteVo][RA:server/" + tag + "] handler threw: " + ex.Message);
                break;
            case RenteVo.Util.LogVerdict.Announce:
                // This is written once, at the moment the budget runs out, so the log shows why
                // later throws no longer appear.
                Mod.Logger.Error(
                    "[RenteVo][RA:server/" + tag + "] handler-throw budget of " + budget.Budget
                    + " lines spent. This handler rides a world-global event, so a systematic throw would "
                    + "repeat once per event; further throws are counted only in the matching Diag_* field.");
                break;
        }
    }
}
