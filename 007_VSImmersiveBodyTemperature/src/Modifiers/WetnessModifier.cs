/*
 * Tracks how wet a player is, from 0 to 1, in watched attributes, and turns that into a cooling
 * Temperature on every calculation. Rain adds wetness, scaled to zero under a roof, reduced below
 * freezing and reduced by head-slot rain protection. Swimming and wet feet also add wetness.
 * Drying happens only in runs where nothing adds wetness; it uses the in-game hours since the last
 * stored update, sped up near heat. It also sets the shared windchill IsWet flag. Entities that
 * are not players are left untouched.
 */
using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using VS_ImmersiveBodyTemperature;
using VS_ImmersiveBodyTemperature.Modifiers;

namespace VS_ImmersiveBodyTemperature.Modifiers;

public class WetnessModifier(
    Entity entity,
    BodyTemperatureParameters options,
    ICachingBlockAccessor blockAccessor
) : TemperatureModifier(entity, options)
{
    private readonly ICachingBlockAccessor _blockAccessor = blockAccessor;

    /// <summary>
    /// The setter marks the path dirty, so changes to wetness are synced.
    /// </summary>
    private float Wetness
    {
        get =>
            Entity.WatchedAttributes?.GetFloat("wetness", 0f) ?? 0f;
        set
        {
            Entity.WatchedAttributes?.SetFloat("wetness", value);
            Entity.WatchedAttributes?.MarkPathDirty("wetness");
        }
    }

    private double LastWetnessUpdateTotalHours
    {
        get =>
            Entity.WatchedAttributes?.GetDouble(
                "lastWetnessUpdateTotalHours",
                0.0
            ) ?? 0.0;
        set =>
            Entity.WatchedAttributes?.SetDouble(
                "lastWetnessUpdateTotalHours",
                value
            );
    }

    private float? NearHeatSourceStrength =>
        Entity.WatchedAttributes?.GetFloat(
            "nearHeatSourceStrength",
            0f
        );

    protected override ushort Interval => 1;

    protected override string Name => "modifier-wetness";

    protected override void InternalCalculate()
    {
        // If not player, return
        EntityPlayer? player = Entity.GetEntityPlayer();
        if (player == null)
        {
            return;
        }

        // Calculate wetness level
        ClimateCondition? climate = Entity.GetClimateCondition(_blockAccessor);
        // With rainfall 1 at 10 degrees outside, this is 0.04242 per run; below 0 degrees it is
        // multiplied by 0.5564, and under a roof it is 0.
        float rain = (float)(
            (climate?.Rainfall ?? 0)
            * (Options.UnderRoof ? 0.0 : 0.04242)
            * (climate?.Temperature < 0 ? 0.5564 : 1.0)
        );

        float swim = Entity.Swimming ? 1f : 0f;
        // This tops wetness up to exactly 0.5: at 0.2 it adds 0.3, and at 0.5 or more it adds
        // nothing.
        float feetInLiquid = Entity.FeetInLiquid && Wetness < 0.5 ? 0.5f - Wetness : 0f;

        if (rain > 0)
        {
            IInventory? inv = player.Player.InventoryManager.GetOwnInventory(
                GlobalConstants.characterInvClassName
            );

            ItemSlot? headSlot = inv?.FirstOrDefault(slot =>
                (slot as ItemSlotCharacter)?.Type == EnumCharacterDressType.Head
            );

            if (headSlot != null && !headSlot.Empty)
            {
                // A head item with rainProtectionPerc 0.6 leaves 40% of the rain; the factor is
                // clamped to 0..1.
                rain *= GameMath.Clamp(
                    1
                        - headSlot.Itemstack.ItemAttributes[
                                "rainProtectionPerc"
                            ]
                            .AsFloat(0),
                    0,
                    1
                );
            }
        }

        float change = rain + swim + feetInLiquid;

        float drying = 0f;
        // Drying only happens when no source is adding wetness in this run.
        if (change < 0.0001)
        {
            // With WetnessDrySpeed 0.5, the multiplier is 2 and the heat factor is clamped to
            // 1..4. No heat dries 0.5 per hour; heat strength 1 gives a factor of 2 and dries 1
            // per hour.
            double elapsedHours =
                ((Entity.World?.Calendar.TotalHours ?? 0) - LastWetnessUpdateTotalHours)
                * ModConfigServer.Instance.WetnessDrySpeed;
            float drySpeed = ModConfigServer.Instance.WetnessDrySpeed;
            float multiplier = 1f / drySpeed;
            float nearFireMultiplier = GameMath.Clamp(
                (NearHeatSourceStrength ?? 0f) * multiplier,
                1f,
                2f * multiplier
            );
            drying = (float)Math.Max(0, elapsedHours * nearFireMultiplier);
        }

        Wetness = GameMath.Clamp(Wetness + change - drying, 0f, 1f);
        // The timestamp is refreshed on every run, even while getting wet, so drying only counts
        // the time since the previous run.
        LastWetnessUpdateTotalHours = Entity.World?.Calendar.TotalHours ?? 0;

        // Rain cooling is 5 degrees
        // Wetness is a 0-1 fraction of how wet a player is.
        // Simple multiply rain cooling by wetness fraction.
        float temperature = (float)Math.Max(0, Wetness) * 5f;

        // If we are swimming then the cooling is 100% water
        if (Options.IsSwimming)
        {
            temperature = 0f;
        }
        // Have your legs in the water and a head out of water?
        else if (Options.HasFeetInWater)
        {
            // Feet in water remove 2.5 degrees of the up-to-5 wetness cooling.
            temperature = GameMath.Clamp(
                temperature - 2.5f,
                0f,
                5f
            );
        }

        Options.Windchill.IsWet = Wetness > 0.5;

        // Full wetness gives -5 degrees, or -15 with VanillaCold.
        Temperature = -temperature;
        if (ModConfigServer.Instance.VanillaCold)
        {
            Temperature *= 3f;
        }
    }
}
