/*
 * Harmony patches that take over the vanilla body-temperature behavior. On the server, and on
 * clients not using vanilla cold, the game tick is replaced by a BodyTemperatureManager kept per
 * entity and side. Revive resets it and despawn discards it. On clients that do use vanilla cold,
 * a postfix writes the vanilla modifier breakdown and comfort label into the bodyTemp tree. The
 * remaining patches rewrite a float constant, repair worn clothing on request, and replace
 * Initialize.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Text;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VS_ImmersiveBodyTemperature.Patches;

[HarmonyPatch(typeof(EntityBehaviorBodyTemperature))]
public static class EntityBehaviorBodyTemperaturePatch
{
    /// <summary>
    /// Keying by side as well keeps separate managers when client and server run in one process
    /// with the same entity id.
    /// </summary>
    private record Key(long EntityId, EnumAppSide Side);

    /// <summary>
    /// Shared across all entities and threads, so every access below takes a lock on it.
    /// </summary>
    private static readonly Dictionary<Key, BodyTemperatureManager> _bodyTemperatureManagers = [];

    [HarmonyPrefix]
    [HarmonyPatch(nameof(EntityBehaviorBodyTemperature.OnGameTick))]
    public static bool OnGameTickPrefix(
        EntityBehaviorBodyTemperature __instance,
        ICachingBlockAccessor ___blockAccess,
        float ___bodyTemperatureResistance,
        float deltaTime
    )
    {
        Entity entity = __instance.entity;

        // Only cancel the vanilla method if our mod is driving that entity.
        var climateConditions = entity.GetClimateCondition(___blockAccess);
        // On the server this never returns early, so the vanilla tick is always replaced there.
        if (entity.Api.Side == EnumAppSide.Client && climateConditions is not null && climateConditions.UseVanillaCold())
            return true;

        Key key = new(entity.EntityId, entity.Api.Side);
        BodyTemperatureManager bodyTemperatureManager;
        lock (_bodyTemperatureManagers)
        {
            if (!_bodyTemperatureManagers.TryGetValue(key, out bodyTemperatureManager!))
            {
                // The manager is created on first tick and keeps the block accessor and normal
                // temperature it was given then.
                bodyTemperatureManager = new BodyTemperatureManager(entity, ___blockAccess, __instance.NormalBodyTemperature);
                _bodyTemperatureManagers.Add(key, bodyTemperatureManager);
            }
        }

        bodyTemperatureManager.UpdateAnimations();
        bodyTemperatureManager.CalculateBodyTemperature(deltaTime, ___bodyTemperatureResistance);
        // Returning false skips the vanilla OnGameTick.
        return false;
    }

    [HarmonyPostfix]
    [HarmonyPatch("updateBodyTemperature")]
    public static void OnGameTickPostfix(
        EntityBehaviorBodyTemperature __instance,
        ICachingBlockAccessor ___blockAccess,
        float ___clothingBonus,
        float ___bodyTemperatureResistance,
        int ___sprinterCounter,
        bool ___inEnclosedRoom)
    {
        var entity = __instance.entity;

        // Only cancel the vanilla method if our mod is driving that entity.
        var climateConditions = entity.GetClimateCondition(___blockAccess);
        // Because && binds tighter than ||, this runs only on the client, and only when conditions
        // are null or report vanilla cold, which is exactly when the prefix let vanilla run.
        if (entity.Api.Side != EnumAppSide.Client || climateConditions is not null && !climateConditions.UseVanillaCold())
            return;

        var tempTree = entity.GetTempTree();
        if (tempTree is null) return;

        // Calculate the effects of the different modifiers.
        float heat = tempTree?.GetFloat("nearHeatSourceStrength", 0) ?? 0; // heat source 0 -> 120
        // For example, a wetness of 1 gives -(0.9) * 15 = -13.5.
        float wetness = -(float)Math.Max(0f, __instance.Wetness - 0.1f) * 15f; // 0 -> -28.5
        float wind = ___inEnclosedRoom
            ? 0 // Wind can only apply if the player has no roof over his head.
            : -(float)Math.Max((entity.World.BlockAccessor.GetWindSpeedAt(entity.Pos.AsBlockPos).Length() - 0.15) * 2, 0); // 0 -> -1.6
        float environment = climateConditions?.Temperature ??
                            (20 + ModConfigServer.Instance.ComfyTemperatureOffset);
        float equipment = ___clothingBonus;
        float sprint = ___sprinterCounter / 2f;
        float burning = entity.IsOnFire ? 25 : 0;

        // For example, environment 10, wetness -13.5, wind -1.6 and equipment 2, with everything
        // else 0, give -3.1.
        float apparentTempC = environment + heat + wetness + wind + equipment + sprint + burning;

        // AMM does not have any of the following, so set to zero
        float species = 0;
        float shadehouse = 0;
        float hydration = 0;
        float greenhouse = 0;
        float directSun = 0;

        var modifiers = tempTree!.GetOrAddTreeAttribute("modifiers");
        modifiers?.SetFloat("modifier-heat-source", heat);
        modifiers?.SetFloat("modifier-wetness", wetness);
        modifiers?.SetFloat("modifier-wind", wind);
        modifiers?.SetFloat("modifier-environment", environment);
        modifiers?.SetFloat("modifier-equipment", equipment);
        modifiers?.SetFloat("modifier-sprint", sprint);
        modifiers?.SetFloat("modifier-burning", burning);

        modifiers?.SetFloat("modifier-species", species);
        modifiers?.SetFloat("modifier-shadehouse", shadehouse);
        modifiers?.SetFloat("modifier-hydration", hydration);
        modifiers?.SetFloat("modifier-greenhouse", greenhouse);

        modifiers?.SetFloat("direct-sun", directSun);

        string comfort = "Comfy";

        // Only cold labels are produced. With a resistance of 0, -3.1 is Freezing, 5 is Cold and
        // 12 is Comfy.
        if (apparentTempC < ___bodyTemperatureResistance)
            comfort = "Freezing";
        else if (apparentTempC < ___bodyTemperatureResistance + 10)
            comfort = "Cold";

        tempTree?.SetFloat("apparentTempC", apparentTempC);
        tempTree?.SetString("apparentTemp", comfort);
    }

    [HarmonyTranspiler]
    [HarmonyPatch("updateBodyTemperature")]
    public static IEnumerable<CodeInstruction> updateBodyTemperatureTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        foreach (CodeInstruction instruction in instructions)
        {
            // Every float literal within 0.0001 of 45 in updateBodyTemperature becomes 37. Other
            // instructions pass through unchanged.
            if (instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float f && Math.Abs(f - 45f) < 0.0001f)
                yield return new CodeInstruction(OpCodes.Ldc_R4, 37.0f);
            else
                yield return instruction;
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch("updateWearableConditions")]
    public static bool updateWearableConditionsPrefix(EntityBehaviorBodyTemperature __instance)
    {
        EntityPlayer? player = __instance.entity.GetEntityPlayer();
        var serverPlayer = (IServerPlayer?)player?.Player;
        // Vanilla wear runs unless this is a server player with the repairCloth flag set.
        if (serverPlayer is null) return true;

        bool repairCloth = serverPlayer.GetModData("repairCloth", false);
        if (!repairCloth) return true;

        float percentToChange = .4f;
        var charInv = player?.Player?.InventoryManager?.GetOwnInventory("character");
        if (charInv is null) return true;

        // Each non-empty slot whose item has a wearable behavior gets ChangeCondition(slot, 0.4).
        foreach (var invSlot in charInv)
        {
            if (invSlot is null || invSlot.Empty) continue;

            var collectibleObject = invSlot.Itemstack.Collectible;
            var behavior = collectibleObject?.GetCollectibleBehavior<CollectibleBehaviorWearable>(withInheritance: false);

            if (behavior is null) continue;

            // From ClothManager.ChangeCondition
            behavior.ChangeCondition(invSlot, percentToChange);

            // afterwards turn property off so player don't loose condition afterwards
            if (repairCloth)
                serverPlayer.SetModData("repairCloth", false);
        }

        // Returning false skips the vanilla wear update for this call.
        return false;
    }

    [HarmonyPrefix, HarmonyPatch(nameof(EntityBehaviorBodyTemperature.OnEntityRevive))]
    public static bool OnEntityRevivePrefix(EntityBehaviorBodyTemperature __instance)
    {
        // Without a world, nothing is reset and vanilla revive is still skipped.
        if (__instance.entity.Api?.World is null) return false;

        __instance.BodyTempUpdateTotalHours = __instance.entity.Api.World.Calendar.TotalHours;
        __instance.LastWetnessUpdateTotalHours = __instance.entity.Api.World.Calendar.TotalHours;
        __instance.Wetness = 0;
        __instance.CurBodyTemperature = __instance.NormalBodyTemperature;

        Key key = new(__instance.entity.EntityId, __instance.entity.Api.Side);
        BodyTemperatureManager? bodyTemperatureManager;
        lock (_bodyTemperatureManagers)
        {
            _bodyTemperatureManagers.TryGetValue(key, out bodyTemperatureManager);
        }
        if (bodyTemperatureManager is not null)
        {
            // The revived entity keeps its manager, and only MaxHealthDamage is cleared.
            bodyTemperatureManager.MaxHealthDamage = 0;
        }

        return false;
    }

    [HarmonyPrefix, HarmonyPatch(nameof(EntityBehaviorBodyTemperature.OnEntityDespawn))]
    public static bool OnEntityDespawnPrefix(EntityBehaviorBodyTemperature __instance)
    {
        Key key = new(__instance.entity.EntityId, __instance.entity.Api.Side);
        lock (_bodyTemperatureManagers)
        {
            // Dropping the manager means a later tick for the same key builds a fresh one. Vanilla
            // despawn still runs.
            _bodyTemperatureManagers.Remove(key);
        }

        return true;
    }

    [HarmonyPrefix, HarmonyPatch(nameof(EntityBehaviorBodyTemperature.Initialize))]
    public static bool InitializePrefix(
        EntityBehaviorBodyTemperature __instance,
        ref ITreeAttribute ___tempTree,
        ref ICachingBlockAccessor ___blockAccess,
        ref ICoreAPI ___api,
        ref float ___bodyTemperatureResistance,
        JsonObject typeAttributes
    )
    {
        ___api = __instance.entity.World.Api;
        ___blockAccess = __instance.entity.World.GetCachingBlockAccessor(synchronize: false, relight: false);
        ___tempTree = __instance.entity.WatchedAttributes.GetTreeAttribute("bodyTemp");

        // Falls back to 37 when the entity type gives no defaultBodyTemperature.
        __instance.NormalBodyTemperature = typeAttributes["defaultBodyTemperature"].AsFloat(37f);

        if (___tempTree is null)
        {
            // A new tree starts at normal temperature. The resistance is read from the world
            // config only in the branch where the tree already exists.
            __instance.entity.WatchedAttributes.SetAttribute("bodyTemp", ___tempTree = new TreeAttribute());
            __instance.CurBodyTemperature = __instance.NormalBodyTemperature;

            __instance.BodyTempUpdateTotalHours = __instance.entity.World.Calendar.TotalHours;
            __instance.LastWetnessUpdateTotalHours = __instance.entity.World.Calendar.TotalHours;
        }
        else
        {
            __instance.BodyTempUpdateTotalHours = __instance.entity.World.Calendar.TotalHours;
            __instance.LastWetnessUpdateTotalHours = __instance.entity.World.Calendar.TotalHours;

            ___bodyTemperatureResistance = __instance.entity.World.Config
                .GetString("bodyTemperatureResistance")
                .ToFloat(0);
        }

        // Vanilla Initialize is always skipped.
        return false;
    }
}
