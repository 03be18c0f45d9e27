using RenteVo.Config;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.Shipwright;

/// <summary>
/// Detects any alcohol drink by polling the player's `intoxication` watched attribute
/// (entity.WatchedAttributes), which is readable on the server.
///
/// Sticky-latch behaviour. The intoxication value decays over time, so a reading taken
/// on a later tick may already be back near zero. We latch a per-player sticky flag the
/// FIRST tick we see intox above the trigger threshold and keep it set until the
/// progress is reset. The flag is the source of truth for IsThresholdMet, independent
/// of the live (decaying) value.
///
/// The probe stores the last observed intoxication on every tick for the progress summary.
/// </summary>
public class ShipwrightWheelDrinkAlcoholProbe : IClueProbe, IAdvancementCooldownOverride
{
    private const int INTENDED_ACTION_STAGE = 4;
    private const string KEY_DRANK = "drank";
    private const string KEY_LAST_INTOX = "lastIntox";
    private const string INTOXICATION_ATTR = "intoxication";

    /// <summary>
    /// Trigger threshold - any positive intoxication counts.
    /// </summary>
    private const float INTOX_LATCH_THRESHOLD = 0.0001f;

    public string ClueId => "shipwright-wheel";
    public string RitualId => "shipwright-ritual";
    public bool IsInitialTrigger => false;
    public bool RequiresTick => true;
    public float CooldownHoursOverride => 0f;

    public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours)
    {
        // The value is read on every tick whatever the stage, so a drink taken before stage 3 is
        // reached still latches.
        var tree = player.Entity.WatchedAttributes;
        float intox = tree.GetFloat(INTOXICATION_ATTR, 0f);
        // Kept for the progress summary only; completion depends solely on the latch.
        state.Set(player.PlayerUID, KEY_LAST_INTOX, intox);

        // Sticky latch: once intox has ever gone above threshold, leave the
        // KEY_DRANK flag set until the progress is reset, so the decaying
        // intoxication value cannot undo a drink that was already seen.
        if (intox > INTOX_LATCH_THRESHOLD)
        {
            // Stored as 1.0 because the state holds doubles; readers compare against 0.5 rather
            // than testing for equality.
            state.Set(player.PlayerUID, KEY_DRANK, 1.0);
        }
    }

    public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
    {
        // Counts only after the seabed stage, although the latch itself may have been set earlier.
        if (currentActionStages != INTENDED_ACTION_STAGE - 1) return false;
        // KEY_DRANK is the per-player latch set the first time OnTick saw intox above threshold.
        return state.Get(player.PlayerUID, KEY_DRANK, 0.0) > 0.5;
    }

    public void ResetProgress(string playerUid, ClueProbeState state)
    {
        // Wipe the latch so a future ritual attempt requires a fresh drink.
        state.ResetPlayer(playerUid);
    }

    public string GetProgressSummary(string playerUid, ClueProbeState state)
    {
        bool drank = state.Get(playerUid, KEY_DRANK, 0.0) > 0.5;
        double intox = state.Get(playerUid, KEY_LAST_INTOX, 0.0);
        // Four decimals are shown so that small intoxication values just above the threshold are
        // still visible.
        if (!drank) return $"awaiting drink (intox={intox:F4})";
        return $"drank (latched, intox={intox:F4})";
    }
}
