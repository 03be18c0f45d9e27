using RenteVo.Systems.Probes;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Systems;

/// <summary>
/// Auto-grants the Shipwright's Rules entry the moment the
/// player crosses the full clue-chain prerequisite (all
/// four lore chapters discovered and complete).
///
/// <list type="bullet">
///   <item>Each gating clue must be discovered and reach its
///         final stage.</item>
///   <item>Each gating clue must hit its required
///         action-stage count, not just reach the discovery
///         floor — clue-only stage advancement does not
///         unlock the Rules.</item>
/// </list>
/// </summary>
public static class ShipwrightRulesAutoGrant
{
    /// <summary>The clue id whose acceptance unlocks the Rules.</summary>
    public const string RULES_CLUE_ID = "shipwright-rules";

    /// <summary>
    /// The four clue ids that must be complete before the
    /// Rules are granted.
    /// </summary>
    private static readonly string[] GATING_CLUE_IDS =
    [
        "shipwright-wheel",
        "shipwright-sails",
        "shipwright-oars",
        "shipwright-sanctification",
    ];

    private static ICoreServerAPI? sapi;
    private static bool installed;

    /// <summary>
    /// Wire the auto-grant. Subscribes to
    /// <see cref="ClueProbeManager.OnClueAdvanced"/> plus
    /// <see cref="IServerEventAPI.PlayerNowPlaying"/> for
    /// late-login backfill.
    /// </summary>
    public static void Install(ICoreServerAPI api)
    {
        // A second Install while installed is ignored, so the handlers are never subscribed twice
        // and the first API reference is kept.
        if (installed)
        {
            return;
        }
        sapi = api;
        ClueProbeManager.OnClueAdvanced
            += OnClueAdvancedHandler;
        api.Event.PlayerNowPlaying
            += OnPlayerNowPlaying;
        installed = true;
    }

    /// <summary>Unregister the wiring.</summary>
    public static void Uninstall()
    {
        if (!installed)
        {
            return;
        }
        ClueProbeManager.OnClueAdvanced
            -= OnClueAdvancedHandler;
        // The null check guards the PlayerNowPlaying removal; the static OnClueAdvanced removal
        // needs no API.
        if (sapi != null)
        {
            sapi.Event.PlayerNowPlaying
                -= OnPlayerNowPlaying;
        }
        sapi = null;
        installed = false;
    }

    private static void OnClueAdvancedHandler(
        IServerPlayer player,
        string clueId,
        int newActionStage,
        double currentGameHours)
    {
        // Only advances on one of the four gating clues can change eligibility, so every other
        // clue id returns before the full check.
        var isGatingClue = false;
        for (var i = 0; i < GATING_CLUE_IDS.Length; i++)
        {
            if (GATING_CLUE_IDS[i] == clueId)
            {
                isGatingClue = true;
                break;
            }
        }
        if (!isGatingClue)
        {
            return;
        }
        // No push on this path; the caller of the advance is left to sync the client.
        CheckAndGrantIfEligible(
            player, currentGameHours, pushSync: false);
    }

    private static void OnPlayerNowPlaying(
        IServerPlayer player)
    {
        if (sapi == null)
        {
            return;
        }
        var currentGameHours =
            sapi.World.Calendar.TotalHours;
        CheckAndGrantIfEligible(
            player, currentGameHours, pushSync: true);
    }

    /// <summary>
    /// Test-friendly predicate. Returns true if the player
    /// has all four gating chapters complete and the
    /// Rules were granted now (they aren't already in their
    /// dictionary), false otherwise. Idempotent.
    /// </summary>
    /// <param name="player">Eligibility target.</param>
    /// <param name="currentGameHours">Current world hours; passed
    /// to <c>RecordDiscovery</c> so the Rules's stage clock starts
    /// at the grant time.</param>
    /// <param name="pushSync">Push packet to the player on grant
    /// — true on login path, false on the cascade path.</param>
    public static bool CheckAndGrantIfEligible(
        IServerPlayer player,
        double currentGameHours,
        bool pushSync)
    {
        if (sapi == null)
        {
            return false;
        }
        if (player == null)
        {
            return false;
        }
        var uid = player.PlayerUID;
        var progression =
            RenteVoModSystem.ClueProgression;
        var registry =
            RenteVoModSystem.ScrollClues;
        if (progression == null || registry == null)
        {
            return false;
        }

        // Already holding the Rules makes this a no-op, which keeps repeated logins and advances
        // from re-stamping the discovery time.
        if (progression.HasDiscovered(
            uid, RULES_CLUE_ID))
        {
            return false;
        }

        // A missing config falls back to 24 decode hours.
        var decodeHours = (double)(
            RenteVoModSystem.Config
                ?.PassiveDecodeHours ?? 24f);

        for (var i = 0;
             i < GATING_CLUE_IDS.Length;
             i++)
        {
            var clueId = GATING_CLUE_IDS[i];
            if (!progression.HasDiscovered(
                uid, clueId))
            {
                return false;
            }
            var def = registry.Get(clueId);
            if (def == null)
            {
                ModLog.Warn(
                    sapi!.Logger,
                    "ShipwrightRulesAutoGrant: gating clue '" +
                    clueId + "' " +
                    "is not in the ScrollClueRegistry. The " +
                    "rules entry " +
                    "will not auto-grant. Check the clue " +
                    "JSON file.");
                return false;
            }
            // A clue with zero stages gives finalIdx of -1 and imposes no stage or action
            // requirement; it only has to be discovered.
            var finalIdx = def.Stages.Count - 1;
            if (finalIdx < 0)
            {
                continue;
            }
            // The stage is derived from elapsed hours, so a clue can cross its final stage between
            // events and be caught on the next login.
            var gatingStage =
                progression.ComputeCurrentStage(
                    uid, clueId, currentGameHours,
                    decodeHours, finalIdx);
            if (gatingStage < finalIdx)
            {
                return false;
            }
            // Passive decoding to the final stage is not enough when RequiredActionStages is
            // positive; for example 3 required with 2 recorded fails.
            if (def.RequiredActionStages > 0)
            {
                if (!progression.TryGetProgress(
                        uid, clueId,
                        out var gatingProgress))
                {
                    // A discovered clue with no progress record counts as zero action stages and
                    // fails the gate.
                    return false;
                }
                if (gatingProgress.ActionStages
                    < def.RequiredActionStages)
                {
                    return false;
                }
            }
        }

        // This is the completion point, not the discovery
        // point: the Rules' clock starts now, however long
        // ago the gating clues were completed.
        progression.RecordDiscovery(
            uid, RULES_CLUE_ID, currentGameHours);
        ModLog.Debug(
            sapi!.Logger,
            "ShipwrightRulesAutoGrant: revealed " +
            "'" + RULES_CLUE_ID + "' to " +
            player.PlayerName + " " +
            "(all four Shipwright trees complete).");

        if (pushSync)
        {
            // Sync failure is logged and swallowed: the grant is already recorded, so true is
            // still returned.
            try
            {
                var net =
                    RenteVoModSystem.RitualNet;
                if (net != null)
                {
                    var packet =
                        RenteVoModSystem
                            .BuildClueStateSyncPacket(
                                uid, currentGameHours);
                    net.SendClueStateTo(player, packet);
                }
            }
            catch (System.Exception ex)
            {
                ModLog.Warn(
                    sapi!.Logger,
                    "ShipwrightRulesAutoGrant: post-grant sync failed " +
                    "for " + player.PlayerName + ": " +
                    ex.Message);
            }
        }
        return true;
    }
}
