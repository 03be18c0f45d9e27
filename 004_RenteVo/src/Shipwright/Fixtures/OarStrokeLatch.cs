/*
 * Turns changes in a reported stroke time into a 2.5-second phase clock that Phase reads until it
 * runs out.
 */
namespace RenteVo.Shipwright.Fixtures;

public sealed class OarStrokeLatch
{
    private double _lastSeen;
    private bool _primed;
    private long _startedAtMs;
    private bool _running;

    public bool IsRunning => _running;

    /// <summary>
    /// The first value only primes the latch, so a stroke time already present does not start the
    /// clock. A change to zero or less is recorded but does not start it.
    /// </summary>
    public bool Observe(double strokeTimeSeconds, long nowMs)
    {
        if (!_primed)
        {
            _primed = true;
            _lastSeen = strokeTimeSeconds;
            return false;
        }

        if (strokeTimeSeconds == _lastSeen) return false;
        _lastSeen = strokeTimeSeconds;

        if (strokeTimeSeconds <= 0.0) return false;

        _startedAtMs = nowMs;
        _running = true;
        return true;
    }

    public double Phase(long nowMs)
    {
        if (!_running) return -1.0;

        // 1250 ms after the start gives 0.5; from 2.5 s on, the clock stops.
        double phase = (nowMs - _startedAtMs) / 1000.0 / 2.5;
        if (phase < 0.0 || phase >= 1.0)
        {
            _running = false;
            return -1.0;
        }
        return phase;
    }
}
