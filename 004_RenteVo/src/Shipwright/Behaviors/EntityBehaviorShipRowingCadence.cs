using System;
using RenteVo.Shipwright.Fixtures;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace RenteVo.Shipwright.Behaviors;

/// <summary>
/// The ship's rowing drumbeat: a cycle of 2500 ms that the server keeps while
/// the crew rows. Strokes reported during a cycle are counted; when the cycle
/// closes, strokes that count together earn a togetherness bonus that is handed
/// to <see cref="EntityBehaviorShipController"/> as forward impulse.
/// <para>
/// The beat is driven off <c>IWorldAccessor.ElapsedMilliseconds</c>: an epoch
/// is stamped when the cadence starts and published as a watched attribute so
/// clients can phase their rowing animations off the same clock.
/// </para>
/// <para>
/// The cadence stops after <see cref="IdleCyclesBeforeStop"/> cycles without a
/// stroke, and at once while the ship's terrain-collision behavior reports it
/// is recovering from being stuck in terrain.
/// </para>
/// </summary>
public class EntityBehaviorShipRowingCadence : EntityBehavior
{
    public const string Name = "shiprowingcadence";

    /// <summary>
    /// Watched-attribute key the drumbeat's epoch is published under:
    /// <c>0</c> while stopped, otherwise the wall-clock anchor the strokes are
    /// phased off. Published server-side, the only side that runs the drumbeat.
    /// </summary>
    public const string KEY_ROW_CADENCE_EPOCH = "ra:ship:row:epochMs";

    /// <summary>
    /// Consecutive stroke-free cycles after which the cadence stops: one quiet
    /// cycle is tolerated, two end the drumbeat.
    /// </summary>
    public const int IdleCyclesBeforeStop = 2;

    /// <summary>
    /// Whole cycles one clock advance may close before the epoch is
    /// re-anchored at the current time. Four cycles is ten seconds.
    /// </summary>
    private const int MaxCatchUpCycles = 4;

    /// <summary>
    /// The cadence's wall-clock anchor; 0 means stopped, so every guard that tests for 0 doubles as
    /// the running check.
    /// </summary>
    long _epochMs; // 0 = not running; else wall-clock ms anchor of the cycle
    int _idleCycles;
    bool _beatSounded; // whether this cycle's drum beat has played
    /// <summary>
    /// The cadence's drum, sounded once each cycle.
    /// </summary>
    static readonly AssetLocation DrumSound = new("sounds/effect/latch");

    const float DrumRange = 24f;
    const float DrumVolume = 0.55f;
    /// <summary>
    /// Per-cycle tallies, zeroed when a cycle closes or the cadence stops.
    /// </summary>
    int _gradedThisCycle;
    int _togetherThisCycle;
    float _togetherBaseSum;

    /// <summary>
    /// Strokes that counted together in the cycle that closed last. 0 until
    /// the first cycle closes.
    /// </summary>
    public int LastTogetherCount { get; private set; }

    /// <summary>
    /// Graded strokes of the cycle that closed last, never less than one.
    /// </summary>
    public int ActiveRowers { get; private set; } = 1;

    /// <summary>
    /// The togetherness multiplier by count of strokes that counted together
    /// in a cycle: none for zero or one, 5% more for two, 12% for three and
    /// 20% for four or more. Indexed by count, clamped to the last entry.
    /// </summary>
    public static readonly float[] TogetherMultiplierByCount = { 1f, 1f, 1.05f, 1.12f, 1.20f };

    public static float TogetherMultiplierFor(int count)
    {
        // A zero or negative count takes the first entry rather than indexing below the table.
        if (count <= 0) return TogetherMultiplierByCount[0];
        // Counts past the table's end share its last entry, so five or more rowers still get 1.20.
        int i = Math.Min(count, TogetherMultiplierByCount.Length - 1);
        return TogetherMultiplierByCount[i];
    }

    public EntityBehaviorShipRowingCadence(Entity entity) : base(entity) { }

    public override string PropertyName() => Name;

    /// <summary>
    /// True while the cadence is running. False on a fresh spawn or after
    /// <see cref="Stop"/>.
    /// </summary>
    public bool IsRunning => _epochMs != 0L;

    public override void Initialize(EntityProperties properties, JsonObject attributes)
    {
        base.Initialize(properties, attributes);
        // Only the server keeps the drumbeat; a client instance never publishes and so never
        // overwrites the synced epoch.
        if (entity?.World?.Side != EnumAppSide.Server) return;

        // Fresh cadence: not running. It starts when EnsureRunning is called,
        // not by default.
        _epochMs = 0L;
        _idleCycles = 0;
        _gradedThisCycle = 0;
        Publish();
    }

    /// <summary>
    /// The beat epoch a ship is publishing (0 while her drumbeat is stopped).
    /// </summary>
    public static long ReadEpoch(Entity ship)
        => ship?.WatchedAttributes?.GetLong(KEY_ROW_CADENCE_EPOCH, 0L) ?? 0L;

    /// <summary>
    /// Start the drumbeat server-side if it is not already running.
    /// </summary>
    public void EnsureRunning()
    {
        if (entity?.World?.Side != EnumAppSide.Server) return;
        // Already running: restarting here would shift the epoch and jolt every client's rowing
        // phase.
        if (_epochMs != 0L) return;
        // Stamping the current clock makes the first cycle begin now, so its first close comes
        // 2500 ms later.
        _epochMs = entity.World.ElapsedMilliseconds;
        _idleCycles = 0;
        _gradedThisCycle = 0;
        _beatSounded = false;
        ActiveRowers = 1;
        Publish();
    }

    /// <summary>
    /// Halt the drumbeat: no more counting and no togetherness bonus until it
    /// is started again.
    /// </summary>
    public void Stop()
    {
        // Stopping twice publishes nothing new, so the early return avoids a redundant
        // watched-attribute write.
        if (_epochMs == 0L) return;
        _epochMs = 0L;
        _idleCycles = 0;
        _gradedThisCycle = 0;
        _togetherThisCycle = 0;
        _togetherBaseSum = 0f;
        _beatSounded = false;
        Publish();
    }

    /// <summary>
    /// Where the drumbeat stands right now as computed by
    /// <see cref="OarCadence.PhaseFromEpoch"/>: <c>-1</c> while stopped.
    /// </summary>
    public double Phase
        => _epochMs == 0L || entity?.World is null
            ? -1d
            : OarCadence.PhaseFromEpoch(entity.World.ElapsedMilliseconds, _epochMs);

    /// <summary>
    /// A graded stroke just landed. Every stroke counts towards keeping the
    /// cadence alive; strokes that count together also add their base impulse
    /// to the sum the togetherness bonus is computed from.
    /// </summary>
    public void ReportGradedStroke(float baseImpulse, bool countsTogether)
    {
        // Strokes reported while stopped are dropped, so they never carry into the next cadence's
        // first cycle.
        if (_epochMs == 0L) return;
        _gradedThisCycle++;
        // A stroke out of time still keeps the cadence alive but adds nothing to the bonus sum.
        if (!countsTogether) return;
        _togetherThisCycle++;
        _togetherBaseSum += baseImpulse;
    }

    public override void OnGameTick(float deltaTime)
    {
        base.OnGameTick(deltaTime);
        if (entity?.World is not { Side: EnumAppSide.Server }) return;
        if (_epochMs == 0L) return; // stopped: no counting, no motion

        // While the ship's terrain-collision behavior is recovering the hull
        // from terrain, the cadence shuts off at once.
        var hold = entity.GetBehavior<EntityBehaviorShipTerrainCollision>();
        // Recovery moves the hull by nudges, and stopping here also withholds any bonus impulse
        // while it is wedged.
        if (hold is not null && hold.IsRecovering)
        {
            Stop();
            return;
        }

        long now = entity.World.ElapsedMilliseconds;
        var adv = AdvanceClock(now, _epochMs, MaxCatchUpCycles);
        // A re-anchor with no closed cycles still needs the new epoch published, since clients
        // phase off it.
        if (adv.ClosedCycles > 0 || adv.ReAnchored)
        {
            _epochMs = adv.EpochMs;
            for (int i = 0; i < adv.ClosedCycles; i++)
            {
                // Each closed cycle is settled in turn, so a tick that catches up three cycles can
                // apply up to three bonuses.
                if (!CloseCycle())
                {
                    // Wind down at the cycle's rollover, never mid-cycle.
                    Stop();
                    return;
                }
            }

            // Reset only after cycles close; resetting every tick would sound the drum on each
            // tick past phase 0.54.
            _beatSounded = false; // a fresh beat for the new cycle
            Publish();
        }

        BeatTheDrum(now);
    }

    /// <summary>
    /// The drum: one beat per cycle, once the phase has passed 0.54, played at
    /// the ship's position server-side.
    /// </summary>
    void BeatTheDrum(long nowMs)
    {
        if (_beatSounded || _epochMs == 0L || entity?.World is null) return;
        // Before phase 0.54 the beat waits; once sounded, the flag holds it off until the next
        // cycle.
        if (OarCadence.PhaseFromEpoch(nowMs, _epochMs) < 0.54) return;

        _beatSounded = true;
        entity.World.PlaySoundAt(DrumSound, entity.Pos.X, entity.Pos.Y, entity.Pos.Z,
            null, false, DrumRange, DrumVolume);
    }

    /// <summary>
    /// Clock pacing for one server tick: how many whole cycles closed and where
    /// the epoch now stands.
    /// <list type="bullet">
    /// <item><description>epoch 0 (stopped): nothing to advance.</description></item>
    /// <item><description>now before epoch: re-anchor at now, nothing closes.</description></item>
    /// <item><description>under one cycle elapsed: nothing yet.</description></item>
    /// <item><description>up to <paramref name="maxCatchUpCycles"/> cycles: they
    /// close in turn, the epoch advancing by whole cycles of 2500 ms.</description></item>
    /// <item><description>more than the cap: <paramref name="maxCatchUpCycles"/>
    /// cycles close and the epoch is re-anchored at now.</description></item>
    /// </list>
    /// </summary>
    public readonly struct CadenceAdvance
    {
        public readonly long EpochMs;
        public readonly int ClosedCycles;
        public readonly bool ReAnchored;
        public CadenceAdvance(long epochMs, int closedCycles, bool reAnchored)
        { EpochMs = epochMs; ClosedCycles = closedCycles; ReAnchored = reAnchored; }
    }

    public static CadenceAdvance AdvanceClock(long nowMs, long epochMs, int maxCatchUpCycles)
    {
        if (epochMs == 0L)
            return new CadenceAdvance(0L, 0, false);
        // A clock behind the epoch would give negative elapsed time, so the epoch jumps to now and
        // nothing closes.
        if (nowMs < epochMs)
            return new CadenceAdvance(nowMs, 0, true);

        long elapsed = nowMs - epochMs;
        if (elapsed < 2500L)
            return new CadenceAdvance(epochMs, 0, false);

        // Example: 7600 ms elapsed gives 3 whole cycles and an epoch advanced by 7500 ms, leaving
        // 100 ms into the new cycle.
        long whole = elapsed / 2500L;
        // Example with cap 4: 12000 ms elapsed is 4 whole cycles, which stays on the normal path;
        // 12500 ms is 5, so only 4 close and the epoch moves to now, dropping the remainder.
        if (whole > maxCatchUpCycles)
            return new CadenceAdvance(nowMs, maxCatchUpCycles, true);

        return new CadenceAdvance(epochMs + whole * 2500L, (int)whole, false);
    }

    /// <returns>
    /// <c>true</c> if the cadence should keep running; <c>false</c> if it has gone
    /// <see cref="IdleCyclesBeforeStop"/> consecutive stroke-free cycles and should
    /// stop.
    /// </returns>
    bool CloseCycle()
    {
        // Taken before the tallies are zeroed, since the idle decision below depends on them.
        bool hadStroke = _gradedThisCycle > 0;
        int together = _togetherThisCycle;
        float baseSum = _togetherBaseSum;
        // Floored at one, so an idle cycle still reports a single rower.
        ActiveRowers = Math.Max(1, _gradedThisCycle);
        _gradedThisCycle = 0;
        _togetherThisCycle = 0;
        _togetherBaseSum = 0f;
        LastTogetherCount = together;

        ApplyTogetherBonus(together, baseSum);

        if (hadStroke)
        {
            _idleCycles = 0;
            return true;
        }
        _idleCycles++;
        // With two idle cycles allowed, the first quiet cycle returns true and the second returns
        // false.
        return _idleCycles < IdleCyclesBeforeStop;
    }

    void ApplyTogetherBonus(int countingStrokes, float baseSum)
    {
        // Example: three strokes with a base sum of 10 give a bonus of 10 × (1.12 − 1) = 1.2.
        if (countingStrokes < 2 || baseSum <= 0f) return;
        float bonus = baseSum * (TogetherMultiplierFor(countingStrokes) - 1f);
        if (bonus <= 0f) return; // defensive

        entity?.GetBehavior<EntityBehaviorShipController>()?.AddForwardImpulse(bonus);
    }

    void Publish() => entity?.WatchedAttributes?.SetLong(KEY_ROW_CADENCE_EPOCH, _epochMs);
}
