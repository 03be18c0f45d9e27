/*
 * Altar activation results with Success at zero; four members carry a Deposit prefix, and
 * AwaitingDeposit comes just before them.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using static RenteVo.Systems.Probes.JourneyStringKeys;

namespace RenteVo.Totem.Altar;

public enum ActivationResult
{
    Success,
    WrongOrder,
    AlreadyActivated,
    Complete,
    NoGem,
    NotCharged,
    AwaitingDeposit,
    DepositSuccess,
    DepositWrongLocation,
    DepositAlreadyDone,
    DepositComplete
}
