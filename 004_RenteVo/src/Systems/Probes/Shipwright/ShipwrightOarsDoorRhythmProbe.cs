using RenteVo.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes.Shipwright
{
    /// <summary>
    /// Stage 1 → Stage 2 (Clue "the rhythm"): player opens the SAME door <OarsDoorTogglesPerStep> times
    /// within <OarsDoorRhythmWindowSeconds>. The ring buffer semantics: each open-event appends;
    /// we keep a sliding window and check the span of the last N timestamps.
    /// </summary>
    public class ShipwrightOarsDoorRhythmProbe : IClueProbe, IDoorInteractProbe, IAdvancementCooldownOverride
    {
        private const int INTENDED_ACTION_STAGE = 2;
        private const string KEY_DOOR_X = "doorX";
        private const string KEY_DOOR_Y = "doorY";
        private const string KEY_DOOR_Z = "doorZ";
        private const string KEY_RING_COUNT = "ringCount";
        private const string KEY_RING_PREFIX = "ringTs";

        private readonly RitualConfig config;
        public ShipwrightOarsDoorRhythmProbe(RitualConfig config) => this.config = config;

        public string ClueId => "shipwright-oars";
        public string RitualId => "shipwright-ritual";
        public bool IsInitialTrigger => false;
        public bool RequiresTick => false;
        public float CooldownHoursOverride => 0f;

        public void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours) { }

        public void OnDoorToggle(IServerPlayer player, BlockPos doorPos, ClueProbeState state)
        {
            // A toggle with no position cannot be compared against the tracked door.
            if (doorPos == null) return;
            var playerUid = player.PlayerUID;

            var prevX = (int)state.Get(playerUid, KEY_DOOR_X, 0);
            var prevY = (int)state.Get(playerUid, KEY_DOOR_Y, 0);
            var prevZ = (int)state.Get(playerUid, KEY_DOOR_Z, 0);

            // If no door is tracked yet or a different door was tracked, track this one and reset the ring buffer
            var ringCount = (int)state.Get(playerUid, KEY_RING_COUNT, 0);
            // The ringCount check covers the first toggle. Without it, a door at 0,0,0 would look
            // like it was already tracked, because the coordinate reads default to 0.
            if (ringCount <= 0 || prevX != doorPos.X || prevY != doorPos.Y || prevZ != doorPos.Z)
            {
                state.Set(playerUid, KEY_DOOR_X, doorPos.X);
                state.Set(playerUid, KEY_DOOR_Y, doorPos.Y);
                state.Set(playerUid, KEY_DOOR_Z, doorPos.Z);
                // Switching doors starts over. Timestamps from the old door are overwritten slot
                // by slot as the ring refills.
                ringCount = 0;
            }

            var nowStamp = player.Entity.World.ElapsedMilliseconds / 1000.0;
            var needed = config.OarsDoorTogglesPerStep;

            // Slots hold ringTs0 through ringTs(needed-1), oldest first. Slot 0 is always the
            // earliest of the last N toggles.
            if (ringCount < needed)
            {
                // Slot still filling — record and advance
                state.Set(playerUid, KEY_RING_PREFIX + ringCount.ToString(), nowStamp);
                ringCount++;
                state.Set(playerUid, KEY_RING_COUNT, ringCount);
            }
            else
            {
                // Ring full — shift down one, append the new arrival at the end
                for (int i = 0; i < needed - 1; i++)
                {
                    var src = state.Get(playerUid, KEY_RING_PREFIX + (i + 1).ToString(), 0.0);
                    state.Set(playerUid, KEY_RING_PREFIX + i.ToString(), src);
                }
                state.Set(playerUid, KEY_RING_PREFIX + (needed - 1).ToString(), nowStamp);
            }
        }

        public bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages)
        {
            if (currentActionStages != INTENDED_ACTION_STAGE - 1) return false;
            var playerUid = player.PlayerUID;
            var ringCount = (int)state.Get(playerUid, KEY_RING_COUNT, 0);
            var needed = config.OarsDoorTogglesPerStep;

            // Fewer than N toggles on this door can never meet the threshold.
            if (ringCount < needed) return false;

            // All N slots filled — check span between first and last timestamp
            var firstTs = state.Get(playerUid, KEY_RING_PREFIX + 0.ToString(), 0.0);
            var lastTs  = state.Get(playerUid, KEY_RING_PREFIX + (needed - 1).ToString(), 0.0);
            // Example: with N=4, toggles at 10, 11, 12 and 13.5 s give a span of 3.5 s. That
            // passes a 4 s window and fails a 3 s one.
            var span = lastTs - firstTs;

            // The comparison is inclusive, so a span exactly equal to the window passes.
            return span <= config.OarsDoorRhythmWindowSeconds;
        }

        public void ResetProgress(string playerUid, ClueProbeState state) { state.ResetPlayer(playerUid); }

        public string GetProgressSummary(string playerUid, ClueProbeState state)
        {
            var n = (int)state.Get(playerUid, KEY_RING_COUNT, 0);
            return $"{n}/{config.OarsDoorTogglesPerStep} toggles";
        }
    }
}
