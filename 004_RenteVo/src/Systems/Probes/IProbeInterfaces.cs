/*
 * Contracts for clue probes. IClueProbe carries clue and ritual ids, an initial-trigger flag and a
 * tick-need flag, and has tick, threshold, reset and summary methods that each take a
 * ClueProbeState. The other interfaces are optional single-event hooks, such as scroll reads, bed
 * sleep, item drops, block events, crafting, damage, drinking, fishing, pickups, doors, kills and
 * fast ticks, each also handed a ClueProbeState, plus contracts for survey readings, a cooldown
 * override and a direct discovery toast key.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RenteVo.Systems.Probes;

public interface IClueProbe
{

    string ClueId { get; }

    string RitualId { get; }

    bool IsInitialTrigger { get; }

    bool RequiresTick { get; }

    /// <summary>
    /// Receives elapsed time twice: real seconds as a float and in-game hours as a double.
    /// </summary>
    void OnTick(IServerPlayer player, ClueProbeState state, float deltaSeconds, double deltaGameHours);

    /// <summary>
    /// The stage count comes from the caller; the probe returns whether its threshold is met.
    /// </summary>
    bool IsThresholdMet(IServerPlayer player, ClueProbeState state, int currentActionStages);

    void ResetProgress(string playerUid, ClueProbeState state);

    string GetProgressSummary(string playerUid, ClueProbeState state);
}

public interface IDirectDiscoveryProbe
{

    /// <summary>
    /// Nullable, so a probe may supply no toast key.
    /// </summary>
    string? DirectDiscoveryToastLangKey { get; }
}

public interface IScrollReadProbe
{

    void OnScrollRead(IServerPlayer player, ClueProbeState state);
}

public interface IBedSleepProbe
{

    void OnBedSleep(IServerPlayer player, BlockPos bedPos, ClueProbeState state);
}

public interface IItemDropProbe
{

    void OnItemDropped(IServerPlayer player, ItemStack stack, Entity droppedEntity, ClueProbeState state);
}

public interface IBlockEventProbe
{

    void OnBlockEvent(
        IServerPlayer player,
        BlockPos pos,
        bool isMining,
        Block brokenBlock,
        ClueProbeState state);
}

public interface ICraftingCompleteProbe
{

    void OnCraftingComplete(IServerPlayer player, ItemStack outputStack, string craftType, ClueProbeState state);
}

public interface IClothingCraftProbe
{

    void OnClothingCrafted(IServerPlayer player, ItemStack craftedStack, ClueProbeState state);
}

public interface IDamageTakenProbe
{

    void OnDamageTaken(
        IServerPlayer player,
        float damage,
        DamageSource damageSource,
        float healthAfter,
        float maxHealth,
        ClueProbeState state);
}

public interface ILiquidDrinkProbe
{

    void OnLiquidDrinkComplete(IServerPlayer player, string liquidCode, ClueProbeState state);
}

public interface IFishCaughtProbe
{

    void OnFishCaught(IServerPlayer player, Entity caughtFish, bool isRealFish, ClueProbeState state);
}

public interface IItemPickupProbe
{

    void OnItemPickup(IServerPlayer player, ItemStack stack, ClueProbeState state);
}

public interface IItemPickupFailedProbe
{

    void OnPickupFailed(IServerPlayer player, ItemStack rejectedStack, ClueProbeState state);
}

public interface IDoorInteractProbe
{

    void OnDoorToggle(IServerPlayer player, BlockPos doorPos, ClueProbeState state);
}

public interface IEntityKillProbe
{

    void OnEntityKilled(IServerPlayer player, Entity victim, ClueProbeState state);
}

public interface ISurveyableProbe
{

    bool SurveysStage(int currentActionStage);

    /// <summary>
    /// Takes no ClueProbeState, so readings come from the player and world alone.
    /// </summary>
    IReadOnlyList<SurveyReading> GetSurveyReadings(IServerPlayer player, IWorldAccessor world);
}

public interface IFastTickProbe
{

    /// <summary>
    /// Unlike OnTick, this gets only real seconds, with no game-hours delta.
    /// </summary>
    void OnFastTick(IServerPlayer player, ClueProbeState state, float deltaSeconds);
}

public interface IAdvancementCooldownOverride
{

    float CooldownHoursOverride { get; }
}

public interface IGreenFlashProbe
{

    /// <summary>
    /// Only the flash's world X and Z are passed; no height is given.
    /// </summary>
    void OnGreenFlashFired(IServerPlayer player, double flashWorldX, double flashWorldZ, ClueProbeState state);
}
