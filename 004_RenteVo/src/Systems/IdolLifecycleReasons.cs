/*
 * Why an idol activated (placed, popped off, loaded) or deactivated.
 */
namespace RenteVo.Systems;

public enum IdolActivationReason
{
    Placed,
    PoppedOff,
    Load,
}

public enum IdolDeactivationReason
{
    Broken,
    Removed,
    Ruined,
}
