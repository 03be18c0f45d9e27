using System;
using System.Collections.Generic;
using System.Linq;
using RenteVo.Config;
using RenteVo.Systems.Probes;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RenteVo.Systems;

/// <summary>
/// Server-side clue-survey coordinator.
/// Owns the per-(player,clue) evaluation throttle and the persistent
/// per-player opt-in set for the opt-in survey flow.
///
/// Pipeline: resolve the mode for the clue's ritual → evaluate the player's
/// current probe stage and its rows → ask the pure state machine for the
/// outcome → pack the response packet (and record the opt-in when asked to).
///
/// Opt-in persists in its own save blob via SaveEnvelopeIO and never touches
/// <see cref="ClueProgressionTracker"/>.
/// </summary>
public sealed class ClueSurveyService
{
    /// <summary>
    /// Minimum milliseconds between full evaluations per (playerUid, clueId).
    /// </summary>
    public const long MinEvalIntervalMs = 1000;

    /// <summary>
    /// Own save key, separate from tracker data; changing it orphans existing opt-ins.
    /// </summary>
    private const string OptInSaveKey = "rentevo:clue-survey-optin";
    /// <summary>
    /// Passed to both save and load, so a mismatch makes LoadAll start with no opt-ins.
    /// </summary>
    private const int OptInSchemaVersion = 1;

    private readonly ICoreServerAPI sapi;
    private readonly RitualNetwork network;
    private readonly ClueProbeManager probeManager;
    private readonly RitualConfig config;

    private readonly Dictionary<string, SurveyThrottle> throttles = new();
    // uid -> set of "clueId:stage" opt-in baselines
    private readonly Dictionary<string, HashSet<string>> optIns = new();

    private sealed class SurveyThrottle
    {
        /// <summary>
        /// MinValue keeps a new entry from looking fresh on its first check.
        /// </summary>
        public long LastEvalMs = long.MinValue;
        public ClueSurveyResponsePacket? LastResponse;
    }

    public ClueSurveyService(
        ICoreServerAPI sapi,
        RitualNetwork network,
        ClueProbeManager probeManager,
        RitualConfig config)
    {
        this.sapi = sapi ?? throw new ArgumentNullException(nameof(sapi));
        this.network = network ?? throw new ArgumentNullException(nameof(network));
        this.probeManager = probeManager ?? throw new ArgumentNullException(nameof(probeManager));
        this.config = config ?? throw new ArgumentNullException(nameof(config));

        sapi.Event.PlayerDisconnect += OnPlayerDisconnect;
    }

    public void Dispose()
    {
        sapi.Event.PlayerDisconnect -= OnPlayerDisconnect;
    }

    private void OnPlayerDisconnect(IServerPlayer player)
    {
        if (player?.PlayerUID is null) return;
        // Throttle keys are "uid|clueId", matching the key built in HandleRequest. Opt-ins are
        // kept on disconnect; only throttles are dropped.
        var prefix = player.PlayerUID + "|";
        foreach (var k in throttles.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
            throttles.Remove(k);
    }

    // ---- Core pipeline -------------------------------------------------

    /// <summary>
    /// Entry point for a client request. Applies the ~1s throttle, then
    /// builds and sends the response.
    /// </summary>
    public void HandleRequest(IServerPlayer player, ClueSurveyRequestPacket req)
    {
        if (player?.Entity is null || req is null || string.IsNullOrEmpty(req.ClueId)) return;

        var uid = player.PlayerUID;
        var clueId = req.ClueId;
        var key = uid + "|" + clueId;
        var now = sapi.World.ElapsedMilliseconds;

        // Throttle: resend the cached response while it is fresh,
        // unless this is an opt-in press (always re-evaluate then).
        if (!req.OptInPress && throttles.TryGetValue(key, out var cached)
            && now - cached.LastEvalMs < MinEvalIntervalMs
            && cached.LastResponse is not null)
        {
            network.SendClueSurveyTo(player, cached.LastResponse);
            return;
        }

        var response = BuildResponse(player, uid, clueId, req.OptInPress);

        if (!throttles.TryGetValue(key, out var t))
            throttles[key] = t = new SurveyThrottle();
        t.LastEvalMs = now;
        t.LastResponse = response;

        network.SendClueSurveyTo(player, response);
    }

    private ClueSurveyResponsePacket BuildResponse(
        IServerPlayer player, string uid, string clueId, bool optInPress)
    {
        var mode = config.ClueSurvey.ResolveMode(probeManager.GetRitualIdForClue(clueId));

        // Mode off: short-circuit without touching probe instruments.
        if (mode == ClueSurveyMode.Off)
            return new ClueSurveyResponsePacket { ClueId = clueId, State = EnumSurveyState.Hidden };

        // The rows for the player's current survey stage come from the probe manager.
        var stage = probeManager.GetSurveyStage(player, clueId);
        var rows = stage.HasValue
            ? probeManager.GetSurveyRowsForStage(player, clueId, stage.Value)
            : Array.Empty<SurveyReading>();

        var hasStage = rows.Count > 0;
        // Opt-ins are tied to the stage, so a new stage needs a new opt-in. hasStage implies stage
        // has a value here.
        var alreadyOptedIn = hasStage && IsOptedIn(uid, clueId, stage!.Value);

        var decision = ClueSurveyStateMachine.Decide(mode, hasStage, alreadyOptedIn, optInPress);
        // Only an OptIn-mode press records an opt-in, and only once a stage exists.
        if (decision.RecordOptIn && stage.HasValue)
            RecordOptIn(uid, clueId, stage.Value);

        var reply = new ClueSurveyResponsePacket { ClueId = clueId, State = decision.State };
        // Rows are sent only when revealed, so a button or hidden reply carries none.
        if (decision.State == EnumSurveyState.Revealed && hasStage)
        {
            reply.Rows = rows.Select(r => new SurveyRowDto { LangKey = r.LangKey, Value = r.Value })
                             .ToList();
        }
        return reply;
    }

    // ---- Opt-in persistence (own save blob) ------------------------------

    private static string OptInKey(string clueId, int stage) => clueId + ":" + stage;

    private bool IsOptedIn(string uid, string clueId, int stage) =>
        optIns.TryGetValue(uid, out var set) && set.Contains(OptInKey(clueId, stage));

    private void RecordOptIn(string uid, string clueId, int stage)
    {
        if (!optIns.TryGetValue(uid, out var set))
            optIns[uid] = set = new HashSet<string>();
        set.Add(OptInKey(clueId, stage));
    }

    public void SaveAll()
    {
        var snap = new Dictionary<string, List<string>>(optIns.Count);
        foreach (var (uid, set) in optIns)
            snap[uid] = new List<string>(set);
        if (!SaveEnvelopeIO.TrySave(sapi, OptInSaveKey, snap, OptInSchemaVersion, out _, out var err))
            sapi.Logger.Error("[RenteVo] Failed to save clue-survey opt-ins: " + err);
    }

    public void LoadAll()
    {
        optIns.Clear();
        if (SaveEnvelopeIO.TryLoad<Dictionary<string, List<string>>>(
                sapi, OptInSaveKey, OptInSchemaVersion, out var snap, out var err)
            && snap is not null)
        {
            foreach (var (uid, list) in snap)
                optIns[uid] = new HashSet<string>(list);
        }
        else if (!err.StartsWith("no save data"))
        {
            sapi.Logger.Notification("[RenteVo] Clue-survey opt-ins not loaded (" + err + "). Starting fresh.");
        }
    }
}
