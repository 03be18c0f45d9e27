using System;
using System.Collections.Generic;

namespace RenteVo.Systems;

/// <summary>
/// Runtime state for one ritual instance.
/// </summary>
public sealed class RitualState
{
    /// <summary>
    /// Current phase. Defaults to <see cref="RitualPhase.Idle"/> for a fresh instance.
    /// </summary>
    public RitualPhase Phase { get; internal set; }

    /// <summary>
    /// Id of the currently-running ritual, or null when Idle / between rituals.
    /// Set via <c>TrySetActiveRitual</c> during <c>Validating</c>; cleared when
    /// returning to <c>Idle</c>.
    /// </summary>
    public string? ActiveRitualId { get; internal set; }

    /// <summary>
    /// Seconds elapsed in the current Charging phase. Resets to 0 on entry to Charging.
    /// Tick() compares against the caller-supplied <c>chargeBudgetSeconds</c> to decide
    /// when to transition to Climax.
    /// </summary>
    public double ChargeElapsedSeconds { get; internal set; }

    /// <summary>
    /// Seconds elapsed in the current Cooldown phase. Resets to 0 on entry to Cooldown.
    /// Tick() compares against the caller-supplied <c>cooldownBudgetSeconds</c> to decide
    /// when to transition to Idle.
    /// </summary>
    public double CooldownElapsedSeconds { get; internal set; }

    /// <summary>
    /// Timestamp (in the same clock used by RecordFailureAt) of the last failed ritual run.
    /// Initial value <c>double.NegativeInfinity</c> means "never failed."
    /// </summary>
    public double LastFailureTimestamp { get; internal set; } = double.NegativeInfinity;
}

/// <summary>
/// Register of running <see cref="RitualState"/> instances being advanced by the
/// host's tick loop.
/// </summary>
/// <remarks>
/// <para>
/// <b>Lifecycle.</b> Hosts <see cref="Register"/> instances they care about, then
/// <see cref="RunTick"/> is called every server tick.
/// </para>
/// <para>
/// <b>Tick advances charge/cooldown only.</b> The tick registry advances
/// <see cref="RitualState.ChargeElapsedSeconds"/> /
/// <see cref="RitualState.CooldownElapsedSeconds"/> against the caller-supplied
/// budget values, and transitions Charging → Climax / Cooldown → Idle when the
/// budget elapses. Validation, climax detection, and outcomes are NOT handled here.
/// So <c>RunTick</c> never auto-starts or auto-fails anything; it just advances
/// the timing state.
/// </para>
/// <para>
/// <b>Zero active hosts → no-op.</b> The first line of RunTick short-circuits when
/// no host is active, so this method does ~no per-tick work.
/// </para>
/// </remarks>
public sealed class RitualTickRegistry
{
    private readonly Dictionary<IRitualTickHost, byte> _hosts = new();

    /// <summary>
    /// Subset of <see cref="_hosts"/> that's currently driving a non-Idle ritual.
    /// RunTick iterates THIS set, not the full registry, so 100 registered hosts
    /// idling at Phase.Idle cost zero per-tick iteration. Maintained by hosts via
    /// <see cref="MarkActive"/> / <see cref="MarkIdle"/> on phase transitions.
    /// </summary>
    private readonly HashSet<IRitualTickHost> _active = new();

    private readonly Action<Exception>? _onHandlerError;

    public RitualTickRegistry() : this(null) { }

    /// <summary>
    /// Constructor with optional error sink, so handler exceptions can surface
    /// in the mod log.
    /// </summary>
    public RitualTickRegistry(Action<Exception>? onHandlerError)
    {
        _onHandlerError = onHandlerError;
    }

    /// <summary>Register a host for tick advancement.</summary>
    public void Register(IRitualTickHost host)
    {
        if (host is null) throw new ArgumentNullException(nameof(host));
        // Assigning by key makes a repeated Register harmless; the byte value is unused and the
        // dictionary serves as a set.
        _hosts[host] = 0;
    }

    /// <summary>Unregister a host. No-op if not registered.</summary>
    public void Unregister(IRitualTickHost host)
    {
        if (host is null) throw new ArgumentNullException(nameof(host));
        _hosts.Remove(host);
        // Removing from both collections keeps the active set a subset of the registered set.
        _active.Remove(host);
    }

    /// <summary>Idempotent: adds host to the driven-set used by RunTick.</summary>
    public void MarkActive(IRitualTickHost host)
    {
        if (host is null) throw new ArgumentNullException(nameof(host));
        // Don't add unregistered hosts — keeps invariant that _active ⊆ _hosts.
        if (!_hosts.ContainsKey(host)) return;
        _active.Add(host);
    }

    /// <summary>Idempotent: removes host from the driven-set.</summary>
    public void MarkIdle(IRitualTickHost host)
    {
        if (host is null) throw new ArgumentNullException(nameof(host));
        // Unlike MarkActive this needs no registration check, since removing an absent host does
        // nothing.
        _active.Remove(host);
    }

    /// <summary>
    /// Number of active hosts — those marked active via <see cref="MarkActive"/>.
    /// RunTick iterates only over these. Idle hosts are NOT counted here even
    /// though they're registered (see RegisteredCount).
    /// </summary>
    public int ActiveCount => _active.Count;

    /// <summary>Number of currently registered hosts (active + idle combined).</summary>
    public int RegisteredCount => _hosts.Count;

    /// <summary>Remove all hosts.</summary>
    public void Clear()
    {
        _hosts.Clear();
        _active.Clear();
    }

    /// <summary>
    /// Apply <paramref name="dtSeconds"/> of elapsed game-time to every Charging
    /// or Cooldown host. Transitions are driven by the per-host budgets the
    /// host reports up via <see cref="IRitualTickHost"/> getters.
    /// </summary>
    public void RunTick(double dtSeconds)
    {
        // Zero-active fast path: iterate only the driven-set, not the full registry.
        // Hosts at Phase.Idle are excluded from _active by MarkIdle bookkeeping, so
        // 100 registered-but-idle hosts cost this method zero iterations.
        if (_active.Count == 0) return;

        // Snapshot driven-set keys to iterate while advancing state. The transition
        // may Unregister or MarkIdle the host, so we re-check membership before
        // progressing.
        var scratch = new List<IRitualTickHost>(_active.Count);
        scratch.AddRange(_active);

        for (int i = 0; i < scratch.Count; i++)
        {
            var host = scratch[i];
            // A host unregistered earlier in this same loop is skipped, so its state is not
            // advanced after removal.
            if (!_hosts.ContainsKey(host)) continue;
            // Tick can change phase without the host having called MarkIdle; the host must do that
            // bookkeeping in OnTickTransition, or an Idle host keeps being visited at no effect.
            bool transitioned = RitualStateMachine.Tick(
                host.State, dtSeconds,
                host.ChargeBudgetSeconds, host.CooldownBudgetSeconds);
            if (transitioned)
            {
                // Only the callback is guarded; an exception from Tick itself still propagates out
                // of RunTick.
                try
                {
                    host.OnTickTransition(host.State.Phase);
                }
                catch (Exception ex)
                {
                    // Isolate per-host failures. One bad host doesn't stop others,
                    // and the rest of the loop continues. Sink (if wired) surfaces
                    // the failure.
                    _onHandlerError?.Invoke(ex);
                }
            }
        }
    }
}

/// <summary>
/// Pure, static state machine for ritual phase transitions and budget-driven ticking.
/// </summary>
/// <remarks>
/// <para>
/// <b>Pure by design.</b> Every method takes its inputs as parameters and communicates
/// via return values. No singletons, no logging, no Vintage Story API coupling.
/// </para>
/// <para>
/// <b>Host-side glue lives in the host, not here.</b> Phase changes are surfaced
/// to the caller via <see cref="TryHandleEvent"/> and <see cref="Tick"/> return values.
/// The tick registry's host callback is where per-host resource management belongs —
/// the state machine stays free of in-game resource handling.
/// </para>
/// <para>
/// <b>Transition table is fixed.</b> Invalid (phase, event) pairs return false from
/// <see cref="TryHandleEvent"/> and leave state unchanged.
/// </para>
/// </remarks>
public static class RitualStateMachine
{
    /// <summary>
    /// Frozen lookup of (phase, event) → nextPhase.
    /// </summary>
    private static readonly Dictionary<(RitualPhase, RitualEvent), RitualPhase> _legalTransitions = new()
    {
        // Forward path — ritual lifecycle.
        { (RitualPhase.Idle,       RitualEvent.Initiate),         RitualPhase.Validating },
        { (RitualPhase.Validating, RitualEvent.ValidationPassed), RitualPhase.Charging },
        { (RitualPhase.Validating, RitualEvent.ValidationFailed), RitualPhase.Idle },
        { (RitualPhase.Charging,   RitualEvent.PlayerCancelled),  RitualPhase.Failure },
        { (RitualPhase.Climax,     RitualEvent.ClimaxSucceeded),  RitualPhase.Success },
        { (RitualPhase.Climax,     RitualEvent.ClimaxFailed),     RitualPhase.Failure },
        { (RitualPhase.Success,    RitualEvent.OutcomesApplied),  RitualPhase.Idle },
        { (RitualPhase.Failure,    RitualEvent.OutcomesApplied),  RitualPhase.Cooldown },
    };

    /// <summary>
    /// Publicly readable snapshot of the transition table (the eight canonical
    /// transitions).
    /// </summary>
    public static IReadOnlyDictionary<(RitualPhase, RitualEvent), RitualPhase> LegalTransitions => _legalTransitions;

    /// <summary>
    /// Attempt to dispatch <paramref name="evt"/> against the current phase of
    /// <paramref name="state"/>. On success, applies the transition and returns
    /// <c>true</c>. On illegal pairs, returns <c>false</c> without any state change.
    /// </summary>
    /// <remarks>
    /// The eight legal pairs (Initiate, ValidationPassed, ValidationFailed, PlayerCancelled,
    /// ClimaxSucceeded, ClimaxFailed, OutcomesApplied×2) transition per the fixed table.
    /// Any other (phase, event) pair is illegal.
    /// </remarks>
    /// <example>
    /// <code>
    /// var state = new RitualState();
    /// bool ok = TryHandleEvent(state, RitualEvent.Initiate);
    /// // ok == true; state.Phase == Validating; state.ActiveRitualId remains null
    /// // until the host calls TrySetActiveRitual.
    /// </code>
    /// </example>
    public static bool TryHandleEvent(RitualState state, RitualEvent evt)
    {
        if (state is null) throw new ArgumentNullException(nameof(state));

        // Any pair absent from the table, including events sent while in Climax, Cooldown or
        // Charging except cancellation, returns false with the state left as it was.
        if (!_legalTransitions.TryGetValue((state.Phase, evt), out var nextPhase))
        {
            return false;
        }

        // Side effects run before the phase changes; they only touch timers and the ritual id, so
        // the order is not visible to them.
        ApplyEntrySideEffects(state, fromPhase: state.Phase, nextPhase);
        state.Phase = nextPhase;
        return true;
    }

    /// <summary>
    /// Advance time-driven phases by <paramref name="dtSeconds"/>. Only Charging and
    /// Cooldown progress with time; every other phase is a no-op.
    /// </summary>
    /// <param name="state">State to advance.</param>
    /// <param name="dtSeconds">Seconds of game-time to apply. Negative values are clamped to 0 (no reverse-time support).</param>
    /// <param name="chargeBudgetSeconds">Total Charging-phase budget in seconds.</param>
    /// <param name="cooldownBudgetSeconds">Total Cooldown-phase budget in seconds.</param>
    /// <returns><c>true</c> if a phase transition fired (Charging→Climax or Cooldown→Idle), else <c>false</c>.</returns>
    /// <remarks>
    /// The budget parameters are method arguments, not state fields, so the caller
    /// (the RitualTickRegistry) can swap rituals between ticks without
    /// mutating registered instances.
    /// </remarks>
    public static bool Tick(
        RitualState state,
        double dtSeconds,
        double chargeBudgetSeconds,
        double cooldownBudgetSeconds)
    {
        if (state is null) throw new ArgumentNullException(nameof(state));
        // Clamping keeps a negative delta from reducing elapsed time and delaying a transition.
        if (dtSeconds < 0.0) dtSeconds = 0.0;

        switch (state.Phase)
        {
            case RitualPhase.Charging:
            {
                state.ChargeElapsedSeconds += dtSeconds;
                // Overshoot is not carried over: with a 10 s budget at 9.5 s, a 2 s tick reaches
                // 11.5 s and the extra 1.5 s is discarded.
                if (state.ChargeElapsedSeconds >= chargeBudgetSeconds)
                {
                    // Cooldown's reset happens when the ritual later enters Cooldown.
                    ApplyEntrySideEffects(state, RitualPhase.Charging, RitualPhase.Climax);
                    state.Phase = RitualPhase.Climax;
                    return true;
                }
                return false;
            }

            case RitualPhase.Cooldown:
            {
                state.CooldownElapsedSeconds += dtSeconds;
                // Leaving Cooldown clears the ritual id here, so it stays set throughout Failure
                // and Cooldown.
                if (state.CooldownElapsedSeconds >= cooldownBudgetSeconds)
                {
                    // Entry of Idle clears ActiveRitualId and resets both timers.
                    ApplyEntrySideEffects(state, RitualPhase.Cooldown, RitualPhase.Idle);
                    state.Phase = RitualPhase.Idle;
                    return true;
                }
                return false;
            }

            default:
                return false;
        }
    }

    /// <summary>
    /// Bind an active-ritual id to <paramref name="state"/>. Only legal during
    /// <see cref="RitualPhase.Validating"/>; any other phase returns <c>false</c>
    /// without modifying state.
    /// </summary>
    /// <remarks>
    /// Validating is the narrow window during which the host knows which ritual is being
    /// attempted but climax detection hasn't started yet. Outside that window,
    /// ActiveRitualId is either null (Idle/Cooldown) or locked-in (Charging/Climax/
    /// Success/Failure); overwriting it would corrupt concurrent-ritual protection.
    /// </remarks>
    public static bool TrySetActiveRitual(RitualState state, string ritualId)
    {
        if (state is null) throw new ArgumentNullException(nameof(state));
        // Null, empty and whitespace-only ids throw rather than return false, unlike a wrong
        // phase.
        if (string.IsNullOrWhiteSpace(ritualId)) throw new ArgumentException("ritualId must be non-empty", nameof(ritualId));

        if (state.Phase != RitualPhase.Validating)
        {
            return false;
        }

        // Calling this twice during Validating replaces the earlier id.
        state.ActiveRitualId = ritualId;
        return true;
    }

    /// <summary>
    /// Record the timestamp of the most recent failed ritual run.
    /// </summary>
    /// <remarks>
    /// Explicit (rather than side-effect from TryHandleEvent) so the host controls
    /// the timestamp source.
    /// </remarks>
    public static void RecordFailureAt(RitualState state, double timestampSeconds)
    {
        if (state is null) throw new ArgumentNullException(nameof(state));
        // No check against earlier values, so a later call with a smaller timestamp moves it
        // backwards.
        state.LastFailureTimestamp = timestampSeconds;
    }

    /// <summary>
    /// Reset phase-specific timers when entering a phase. Only Charging, Cooldown
    /// and Idle have entry-time semantics; other target phases are no-ops here.
    /// </summary>
    private static void ApplyEntrySideEffects(RitualState state, RitualPhase fromPhase, RitualPhase toPhase)
    {
        switch (toPhase)
        {
            case RitualPhase.Charging:
                state.ChargeElapsedSeconds = 0.0;
                break;

            case RitualPhase.Cooldown:
                state.CooldownElapsedSeconds = 0.0;
                break;

            // Idle is entered from Validating, Success and Cooldown, and every route clears both
            // timers and the id.
            case RitualPhase.Idle:
                state.ActiveRitualId = null;
                state.ChargeElapsedSeconds = 0.0;
                state.CooldownElapsedSeconds = 0.0;
                break;
        }
    }
}
