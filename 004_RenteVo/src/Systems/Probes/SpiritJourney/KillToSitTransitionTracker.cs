/*
 * Runs a three-state machine per player (idle, waiting, sitting) whose state is stored as doubles
 * in ClueProbeState. OnKill starts or restarts the wait. OnTick must then be called every tick
 * with the seated flag and the game time, and it returns true only on ticks where sitting time has
 * reached the requirement. Reset returns to idle, and GetSummary reads the same keys to describe
 * the state.
 */
namespace RenteVo.Systems.Probes.SpiritJourney
{
    /// <summary>
    /// Tracks a kill followed by sitting: after a kill the player has until
    /// a game-hour deadline to sit down, then must stay seated for the
    /// required number of seconds. Standing up before the deadline returns
    /// to waiting; standing up after it resets the tracker.
    /// </summary>
    internal class KillToSitTransitionTracker
    {
        private const string KEY_KILL_TIME = "kst_kill_time";
        private const string KEY_SIT_ELAPSED = "kst_sit_elapsed";
        private const string KEY_STATE = "kst_state";
        private const double STATE_IDLE = 0.0;
        private const double STATE_WAITING = 1.0;
        private const double STATE_SITTING = 2.0;

        /// <summary>
        /// A new kill restarts the deadline and drops any sit time, even if the player is already
        /// sitting.
        /// </summary>
        public void OnKill(double currentGameHours, string playerUid, ClueProbeState state)
        {
            state.Set(playerUid, KEY_KILL_TIME, currentGameHours);
            state.Set(playerUid, KEY_SIT_ELAPSED, 0.0);
            state.Set(playerUid, KEY_STATE, STATE_WAITING);
        }

        public bool OnTick(bool isSitting, double currentGameHours, float deltaSeconds,
            double maxDeadlineGameHours, double requiredSitSeconds,
            string playerUid, ClueProbeState state)
        {
            double current = state.Get(playerUid, KEY_STATE);

            if (current == STATE_WAITING)
            {
                double killTime = state.Get(playerUid, KEY_KILL_TIME);
                // Example: a kill at 10.0 game hours with a 0.5 hour deadline; a waiting tick at
                // 10.6 gives 0.6 > 0.5, so the tracker goes idle.
                if (currentGameHours - killTime > maxDeadlineGameHours)
                {
                    Reset(playerUid, state);
                    return false;
                }
                if (isSitting)
                {
                    state.Set(playerUid, KEY_STATE, STATE_SITTING);
                    // The tick that starts sitting counts its own delta but never returns true,
                    // even if that delta alone meets the requirement.
                    state.Set(playerUid, KEY_SIT_ELAPSED, deltaSeconds);
                }
                return false;
            }

            if (current == STATE_SITTING)
            {
                if (!isSitting)
                {
                    double killTime = state.Get(playerUid, KEY_KILL_TIME);
                    if (currentGameHours - killTime <= maxDeadlineGameHours)
                    {
                        state.Set(playerUid, KEY_STATE, STATE_WAITING);
                        state.Set(playerUid, KEY_SIT_ELAPSED, 0.0);
                    }
                    else
                    {
                        Reset(playerUid, state);
                    }
                    return false;
                }
                // The deadline is not checked while the player stays seated. With 1 s ticks and 3
                // s required, the first seated tick stores 1 and returns false, the next reaches
                // 2, and the third reaches 3 and returns true. Every later seated tick also
                // returns true.
                return state.Add(playerUid, KEY_SIT_ELAPSED, deltaSeconds) >= requiredSitSeconds;
            }

            // Idle, and any unknown state value, never progresses; only OnKill moves the tracker
            // out of it.
            return false;
        }

        public void Reset(string playerUid, ClueProbeState state)
        {
            state.Set(playerUid, KEY_KILL_TIME, 0.0);
            state.Set(playerUid, KEY_SIT_ELAPSED, 0.0);
            state.Set(playerUid, KEY_STATE, STATE_IDLE);
        }

        public string GetSummary(string playerUid, ClueProbeState state)
        {
            double current = state.Get(playerUid, KEY_STATE);
            if (current == STATE_WAITING)
                return "waiting to sit after kill";
            if (current == STATE_SITTING)
            {
                double elapsed = state.Get(playerUid, KEY_SIT_ELAPSED);
                return $"sitting ({elapsed:F1}s)";
            }
            return "idle (awaiting kill)";
        }
    }
}
