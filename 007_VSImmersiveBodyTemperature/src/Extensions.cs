/*
 * Supplies helpers for the body temperature code: unit formatting, clothing cooling, room
 * classification, comfort-level tests and entity lookups. Clothing cooling is built in layers.
 * GetBaseCooling scores an item by code substrings and slot, GetMaxCooling subtracts the item's
 * warmth or, with HoD enabled, reads a cooling attribute instead, and GetCooling scales the result
 * by item condition. GetRoomType sorts a room into Outside, Greenhouse, Shadehouse, Cellar or
 * Room, which GrantsComfort reduces to yes or no. Several helpers read the server or client config
 * singletons.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VS_ImmersiveBodyTemperature;

public static class Extensions
{
    /// <summary>
    /// True only when the VanillaCold option is on and the temperature is below the configured
    /// comfy offset plus 20; a null condition gives false.
    /// </summary>
    public static bool UseVanillaCold(this ClimateCondition climateCondition)
    {
        return climateCondition is not null &&
               ModConfigServer.Instance.VanillaCold &&
               climateCondition.Temperature < ModConfigServer.Instance.ComfyTemperatureOffset + 20;
    }

    /// <summary>
    /// The Fahrenheit path scales by 9/5 and adds 32 only for body temperatures, so other values
    /// convert as differences: 10 gives 18.0°F, or 50.0°F as a body temperature. Output is
    /// culture-invariant with one decimal.
    /// </summary>
    public static string ToTemperatureString(this float temperatureInC, bool isBodyTemp = false)
    {
        if (ModConfigClient.Instance.UseFahrenheit)
        {
            var temperatureF = temperatureInC * 9 / 5;
            
            if (isBodyTemp)
            {
                temperatureF += 32;
            }

            return string.Format(CultureInfo.InvariantCulture, "{0:0.0}°F", temperatureF);
        }

        return string.Format(CultureInfo.InvariantCulture, "{0:0.0}°C", temperatureInC);
    }

    /// <summary>
    /// Any head item whose max cooling is positive counts as sun protection.
    /// </summary>
    public static bool HatHasSunProtection(this CollectibleBehaviorWearable wearable, ItemSlot inSlot)
    {
        return wearable.GetDressType(inSlot) == EnumCharacterDressType.Head &&
               wearable.GetMaxCooling(inSlot) > 0;
    }

    /// <summary>
    /// Starts at 2. butterflypin adds 1 independently, then at most one material from the chain
    /// applies, with the first substring found winning. Linen on an armor item falls through to the
    /// later checks.
    /// </summary>
    private static float GetBaseCooling(this CollectibleBehaviorWearable wearable, ItemSlot inSlot)
    {
        var cooling = 2f;
        var itemCode = inSlot.Itemstack?.Collectible?.Code?.ToString() ?? "";

        if (Regex.IsMatch(itemCode, "butterflypin"))
        {
            cooling += 1f;
        }

        if (Regex.IsMatch(itemCode, "sandals"))
        {
            cooling += 1f;
        }
        else if (Regex.IsMatch(itemCode, "grass"))
        {
            cooling += 1f;
        }
        else if (Regex.IsMatch(itemCode, "straw"))
        {
            cooling += 1f;
        }
        else if (Regex.IsMatch(itemCode, "linen") && !wearable.IsArmorType(inSlot))
        {
            cooling += 2f;
        }
        else if (Regex.IsMatch(itemCode, "wool"))
        {
            cooling += 0f;
        }
        else if (Regex.IsMatch(itemCode, "leather"))
        {
            cooling += 0f;
        }
        else if (Regex.IsMatch(itemCode, "hide"))
        {
            cooling -= 1f;
        }
        else if (Regex.IsMatch(itemCode, "lamellar"))
        {
            cooling -= 1f;
        }
        else if (Regex.IsMatch(itemCode, "brigandine"))
        {
            cooling -= 2f;
        }
        else if (Regex.IsMatch(itemCode, "chain"))
        {
            cooling -= 2f;
        }
        else if (Regex.IsMatch(itemCode, "scale"))
        {
            cooling -= 2f;
        }
        else if (Regex.IsMatch(itemCode, "plate"))
        {
            cooling -= 3f;
        }

        // The slot then adjusts the score: feet halve it, small accessory slots replace it with
        // 0.5, emblems lose 2 and armor slots lose 4; a slot not listed throws. For example, plate
        // armor on the body gives 2 - 3 - 4 = -5, and sandals give (2 + 1) * 0.5 = 1.5.
        switch (wearable.GetDressType(inSlot))
        {
            case EnumCharacterDressType.Head:
            case EnumCharacterDressType.Shoulder:
            case EnumCharacterDressType.UpperBody:
            case EnumCharacterDressType.LowerBody:
                break;
            case EnumCharacterDressType.Foot:
                cooling *= 0.5f;
                break;
            case EnumCharacterDressType.Hand:
            case EnumCharacterDressType.Neck:
            case EnumCharacterDressType.Face:
            case EnumCharacterDressType.Arm:
            case EnumCharacterDressType.Waist:
                cooling = 0.5f;
                break;
            case EnumCharacterDressType.Emblem:
                cooling -= 2f; 
                break;
            case EnumCharacterDressType.UpperBodyOver:
                break;
            case EnumCharacterDressType.ArmorHead:
            case EnumCharacterDressType.ArmorBody:
            case EnumCharacterDressType.ArmorLegs:
                cooling -= 4f; 
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return cooling;
    }

    /// <summary>
    /// Gets the max cooling value of a wearable item.
    /// </summary>
    public static float GetMaxCooling(this CollectibleBehaviorWearable wearable, ItemSlot inSlot)
    {
        var warmth = wearable.GetMaxWarmth(inSlot);

        // With HoD enabled, the item's own cooling attribute is used and its warmth is ignored.
        if (ImmersiveBodyTemperatureSystem.IsHoDEnabled)
        {
            return inSlot.Itemstack?.Collectible?.Attributes?["cooling"].AsFloat() ?? 0;
        }

        var cooling = wearable.GetBaseCooling(inSlot);

        // Main clothing and armor slots return cooling minus warmth, so a linen shirt with warmth
        // 1 gives 2 + 2 - 1 = 3. Other slots give 0 unless the item has warmth.
        switch (wearable.GetDressType(inSlot))
        {
            case EnumCharacterDressType.Head:
            case EnumCharacterDressType.Shoulder:
            case EnumCharacterDressType.UpperBody:
            case EnumCharacterDressType.LowerBody:
            case EnumCharacterDressType.Foot:
            case EnumCharacterDressType.Emblem:
            case EnumCharacterDressType.UpperBodyOver:
            case EnumCharacterDressType.ArmorHead:
            case EnumCharacterDressType.ArmorBody:
            case EnumCharacterDressType.ArmorLegs:
                return cooling - warmth;
            default:
                return warmth == 0 ? 0 : cooling - warmth;
        }
    }

    public static float GetCooling(this CollectibleBehaviorWearable wearable, ItemSlot inSlot)
    {
        // Condition defaults to 1. Negative cooling is returned unscaled; positive cooling is full
        // at condition 0.5 or above and falls linearly below it, so a condition of 0.25 gives
        // half.
        var condition = inSlot.Itemstack?.Attributes?.GetFloat("condition", 1) ?? 1;
        var maxCooling = wearable.GetMaxCooling(inSlot);
        
        return maxCooling < 0 
            ? maxCooling 
            : Math.Min(maxCooling, condition * 2 * maxCooling);
    }

    public static EntityPlayer GetEntityPlayer(this Entity entity)
    {
        return entity is EntityPlayer player ? player : null;
    }

    public static float GetMaxHealthDamageCeiling(this EntityBehaviorHealth entityBehaviorHealth)
    {
        // Half the base max health, so 20 gives 10; 6 when the behavior is null.
        return entityBehaviorHealth?.BaseMaxHealth / 2 ?? 6;
    }

    public static ITreeAttribute GetTempTree(this Entity entity)
    {
        // Null when the entity, its watched attributes or the bodyTemp tree is missing;
        // BodyTemperatureManager then falls back to its defaults.
        return entity?.WatchedAttributes?.GetTreeAttribute("bodyTemp");
    }

    public static ClimateCondition GetClimateCondition(this Entity entity, ICachingBlockAccessor blockAccess)
    {
        // Current climate values at the entity's block, or null when there is no position.
        return entity.Pos is not null && entity.Pos.AsBlockPos != null
            ? blockAccess.GetClimateAt(entity.Pos.AsBlockPos, EnumGetClimateMode.NowValues)
            : null;
    }

    /// <summary>
    /// Checks run in order. Null rooms, single-block rooms and rooms with exits are Outside. More
    /// skylit than unlit positions make a Greenhouse before roomness is considered. A roomness of
    /// -1 gives Shadehouse, then small rooms are Cellars and the rest are Rooms.
    /// </summary>
    public static RoomType GetRoomType(this Room room)
    {
        if (room == null)
        {
            return RoomType.Outside;
        }

        //get Volume;
        var volume = (room.Location.X2 - room.Location.X1 + 1) *
                     (room.Location.Y2 - room.Location.Y1 + 1) *
                     (room.Location.Z2 - room.Location.Z1 + 1);

        // Consider 1x1x1 rooms to be outside.
        if (volume == 1)
        {
            return RoomType.Outside;
        }

        // A room with exits counts as outside.
        if (room.ExitCount != 0)
        {
            return RoomType.Outside;
        }

        // Try to obtain "roomness"
        int? roomness = 0;
        
        // Roomness is read through reflection when a GetRoomness method exists and returns an int;
        // otherwise it stays 0 and Shadehouse is not chosen.
        var roomnessObj = room.GetType().GetMethod("GetRoomness")?.Invoke(room, null);
        
        if (roomnessObj is int intValue)
        {
            roomness = intValue;
        }
        
        // Use skylight threshold to determine greenhouse to avoid ALL roofless rooms to be considered greenhouse.
        if (room.SkylightCount > room.NonSkylightCount)
        {
            return RoomType.Greenhouse;
        }

        // Shadehouse (inversion) logic:
        // - If roomness is -1 it's considered a "shadehouse"
        if (roomness == -1)
        {
            return RoomType.Shadehouse;
        }

        // Small rooms are cellars
        if (room.IsSmallRoom)
        {
            return RoomType.Cellar;
        }
        
        // Default indoor
        return RoomType.Room;
    }

    /// <summary>
    /// Only Room and Cellar count as comfortable; Greenhouse, Shadehouse and Outside do not.
    /// </summary>
    public static bool GrantsComfort(this RoomType roomType)
    {
        return roomType is RoomType.Room or RoomType.Cellar;
    }
    
    public static bool IsWarm(this TemperatureComfortLevel level)
    {
        return level is TemperatureComfortLevel.Hot or TemperatureComfortLevel.Warm;
    }

    public static bool IsCold(this TemperatureComfortLevel level)
    {
        return level is TemperatureComfortLevel.Freezing or TemperatureComfortLevel.Cold;
    }
}
