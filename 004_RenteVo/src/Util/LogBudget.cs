using System;

namespace RenteVo.Util;

/// <summary>
/// Caps how many times a specific log site emits before it goes quiet.
///
/// Use this for <i>diagnostic</i> logs that are not expected to fire often in normal
/// operation, and that would otherwise spam the log if that assumption turns out to be wrong.
///
/// Create the instance once, in a <c>static readonly</c> field, and route the hot
/// path through <see cref="Next"/>:
///
/// <code>
///     private static readonly LogBudget ConfigSyncBudget = new(3);
///
///     if (ConfigSyncBudget.Next() is not LogVerdict.Suppress)
///     {
///         ModLog.Warn(log, "...");
///     }
/// </code>
///
/// One instance per call site. Sharing an instance across unrelated sites lets the
/// first site to fire use up the budget of the second.
/// </summary>
public sealed class LogBudget
{
    /// <summary>
    /// Each instance holds state for a single log site. Emitted, suppressed and announced counts
    /// all build on earlier calls.
    /// </summary>
    private int _emitted;
    private long _suppressed;
    private long _lastEmitMs;
    private bool _announced;

    /// <summary>Maximum emissions before going quiet. Always at least 1.</summary>
    public int Budget { get; }

    /// <summary>
    /// Minimum milliseconds between emissions, in addition to the total budget.
    /// Zero places no interval requirement.
    /// </summary>
    public long MinIntervalMs { get; }

    /// <summary>How many statements have been emitted so far.</summary>
    public int Emitted => _emitted;

    /// <summary>How many have been suppressed, including the announcing one.</summary>
    public long Suppressed => _suppressed;

    /// <summary>True once the budget is spent. Callers can check this before doing
    /// expensive work such as building a stack trace.</summary>
    public bool IsExhausted => _emitted >= Budget;

    /// <summary>
    /// Create a budget that allows emitting the given number of times.
    /// </summary>
    /// <param name="budget">Maximum emissions. Must be at least 1.</param>
    /// <param name="minIntervalMs">Minimum milliseconds between emissions. Zero (default)
    /// places no interval requirement. Must not be negative.</param>
    public LogBudget(int budget, long minIntervalMs = 0)
    {
        if (budget < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(budget), budget, "Budget must be at least 1.");
        }

        if (minIntervalMs < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(minIntervalMs), minIntervalMs, "Interval cannot be negative.");
        }

        Budget = budget;
        MinIntervalMs = minIntervalMs;
        // Setting the last emission one interval into the past lets the very first call pass the
        // interval check.
        _lastEmitMs = Environment.TickCount64 - minIntervalMs;
    }

    /// <summary>
    /// Record one would-be emission and return what the caller should do with it.
    /// Once the budget is spent, the first further call gets the announce verdict
    /// and every later call is suppressed.
    /// </summary>
    public LogVerdict Next()
    {
        // The budget is checked before the interval, so the announce verdict arrives as soon as
        // the budget is spent, however recent the last emission was.
        if (_emitted >= Budget)
        {
            // The announcing call is counted as suppressed too, which matches the Suppressed
            // property.
            _suppressed++;

            if (_announced)
            {
                return LogVerdict.Suppress;
            }

            // Announce is returned only once per budget window. After Reset it can be returned
            // again.
            _announced = true;
            return LogVerdict.Announce;
        }

        if (MinIntervalMs > 0)
        {
            long now = Environment.TickCount64;

            // _lastEmitMs is shared, so the interval applies to this log site as a whole.
            if (now - _lastEmitMs < MinIntervalMs)
            {
                // A call held back by the interval does not use up the budget. Only emitted calls
                // count towards it.
                _suppressed++;
                return LogVerdict.Suppress;
            }

            // The timestamp moves only on an emission, so suppressed calls do not push the next
            // allowed emission later.
            _lastEmitMs = now;
        }

        // Emitted never goes past Budget, because the first branch stops every call once the
        // budget is reached.
        _emitted++;
        return LogVerdict.Emit;
    }

    /// <summary>
    /// Clear the count. Useful if you want a second window of diagnostics without
    /// restarting the process.
    /// </summary>
    public void Reset()
    {
        _emitted = 0;
        _suppressed = 0;
        _announced = false;
        // Backdating the timestamp by one interval lets the first call after a reset emit at once,
        // as after construction.
        _lastEmitMs = Environment.TickCount64 - MinIntervalMs;
    }
}
