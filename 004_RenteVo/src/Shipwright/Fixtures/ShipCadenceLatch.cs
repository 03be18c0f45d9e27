/*
 * Turns changes of a synced epoch value into a local timing base: each new nonzero epoch counts as
 * one beat, and a zero epoch stops the latch.
 */
using System;

namespace RenteVo.Shipwright.Fixtures
{
    public sealed class ShipCadenceLatch
    {
        public const long ResyncToleranceMs = 200L;

        private long _lastSeenEpoch;
        private bool _primed;
        private long _localEpochMs;
        private bool _running;

        public bool IsRunning
        {
            get { return _running; }
        }

        public bool Observe(long syncedEpochMs, long nowMs)
        {
            // The first value seen is only recorded, so a value already present when observing
            // begins never starts the latch.
            if (!_primed)
            {
                _primed = true;
                _lastSeenEpoch = syncedEpochMs;
                return false;
            }

            if (syncedEpochMs == _lastSeenEpoch) return false;
            _lastSeenEpoch = syncedEpochMs;

            if (syncedEpochMs == 0L)
            {
                _running = false;
                return false;
            }

            if (!_running)
            {
                _localEpochMs = nowMs;
                _running = true;
                return true;
            }

            // Assumes 2500 ms between beats. If the local base is 10000 and a beat arrives at
            // 12600, it lands within 200 ms of 12500 and keeps 12500. At 13000 it snaps to 13000.
            long localNow = _localEpochMs + 2500L;
            _localEpochMs = Math.Abs(nowMs - localNow) <= ResyncToleranceMs ? localNow : nowMs;
            return true;
        }

        public double Phase(long nowMs)
        {
            // -1 marks "not running" for callers.
            if (!_running) return -1.0;
            return OarCadence.PhaseFromEpoch(nowMs, _localEpochMs);
        }

        public void Reset()
        {
            _primed = false;
            _running = false;
            _lastSeenEpoch = 0L;
            _localEpochMs = 0L;
        }
    }
}
