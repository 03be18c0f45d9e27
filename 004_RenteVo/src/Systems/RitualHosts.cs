/*
 * Host contracts layered on IRitualHost's state: one adds a block-position epicentre, the other
 * adds charge and cooldown budgets and a phase-transition callback.
 */
using Vintagestory.API.MathTools;

namespace RenteVo.Systems;

public interface IRitualHost
{
    RitualState State { get; }
}

public interface ILocatableRitualHost : IRitualHost
{
    BlockPos Epicentre { get; }
}

public interface IRitualTickHost : IRitualHost
{
    double ChargeBudgetSeconds { get; }
    double CooldownBudgetSeconds { get; }
    void OnTickTransition(RitualPhase newPhase);
}
