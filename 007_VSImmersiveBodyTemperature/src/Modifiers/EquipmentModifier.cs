/*
 * Turns worn clothing into a warming or cooling offset and also wears clothing down over time.
 * Each call first records recent player input. Once per second it then ages non-armor clothing,
 * keeps the warmest item per dress slot, and blends warmth against cooling by the environment
 * transition. It also sets the hat sun-protection flag read by the sun modifier and a count of
 * covered important slots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
namespace VS_ImmersiveBodyTemperature.Modifiers;

public class EquipmentModifier(Entity entity, BodyTemperatureParameters options) : TemperatureModifier(entity, options)
{
    /// <summary>
    /// Game-time milliseconds of the last movement or mouse input, updated on every call whatever
    /// the interval.
    /// </summary>
    private long _lastMoveMs;
    /// <summary>
    /// Calendar hours at the last wear or repair step; it starts at zero, so the first step sees a
    /// large gap, which the one-hour cap limits.
    /// </summary>
    private double _lastWearableHoursTotalUpdate;

    private static readonly EnumCharacterDressType[] ImportantHeatWearables =
    [
        EnumCharacterDressType.Foot,
        EnumCharacterDressType.Pants,
        EnumCharacterDressType.Shirt,
        EnumCharacterDressType.Arm,
        EnumCharacterDressType.Hand,
        EnumCharacterDressType.Neck,
        EnumCharacterDressType.Head
    ];

    private void OnRoomTypeChanged()
    {
    }

    protected override ushort Interval => 1;

    protected override string Name => "modifier-equipment";

    protected override void BeforeCanExecute()
    {
        RememberMovement();
    }

    protected override void InternalCalculate()
    {
        var entityPlayer = Entity.GetEntityPlayer();
        if (entityPlayer == null)
        {
            return;
        }

        var wearableItems =
            new List<WearableItem>();
        var gearInventory = entityPlayer.Player?.InventoryManager?.GetOwnInventory("character");
        if (gearInventory == null)
        {
            return;
        }

        UpdateCondition();

        float temp = 0;
        // Reset on each run so the flag is true only if an item worn now gives hat sun protection.
        Options.Clothing.HatGivesSunProtection = false;

        foreach (var itemSlot in gearInventory)
        {
            if (itemSlot == null || itemSlot.Empty)
            {
                continue;
            }

            var wearable = itemSlot.Itemstack.Collectible?.GetCollectibleBehavior<CollectibleBehaviorWearable>(false);
            if (wearable == null)
            {
                continue;
            }

            var wearableItem = new WearableItem(itemSlot, wearable);
            wearableItems.Add(wearableItem);

            if (wearable.HatHasSunProtection(itemSlot))
            {
                Options.Clothing.HatGivesSunProtection = true;
            }
        }

        // Keeps one item per dress type, the warmest; for example, two shirts with warmth 2 and 4
        // leave only the 4.
        wearableItems =
        [
            ..from x in wearableItems
                group x by x.DressType
                into g
                select g.OrderByDescending(x => x.Warmth).First()
        ];

        var envTemp = Options.EnvironmentTemperature.GetTemperatureTransition();

        // Each item cools in proportion to the transition and warms in proportion to its
        // complement; warmth 3 and cooling 1 at transition 0.25 give 2.25 - 0.25 = 2.
        foreach (var x in wearableItems)
        {
            temp -= x.Cooling * envTemp;
            temp += x.Warmth * (1 - envTemp);
        }

        // After grouping, at most seven items can match, so the count fits in a byte.
        Options.Clothing.WornImportantClothArticles = (byte)wearableItems.Count(x => x.PreventsSunburn);

        if (Options.IsSwimming)
        {
            temp = 0;
        }
        else if (Options.HasFeetInWater)
        {
            temp *= 0.5f;
        }

        if (Options.RoomType.GrantsComfort() && ModConfigServer.Instance.IgnoreClothingInRooms)
        {
            temp = 0;
        }

        Temperature = temp;
    }

    /// <summary>
    /// A calendar jump back of more than an hour only resets the baseline. A pending repairCloth
    /// flag restores 0.4 condition to non-armor clothing and is cleared only if some item changed.
    /// Otherwise, after more than half an hour, the baseline moves forward and clothing loses
    /// min(gap, 1) / 1296 condition, but only if the player acted within the last three seconds;
    /// for example, a 0.6-hour gap costs about 0.00046.
    /// </summary>
    private void UpdateCondition()
    {
        var diff = Entity.World.Calendar.TotalHours - _lastWearableHoursTotalUpdate;
        if (diff < -1)
        {
            _lastWearableHoursTotalUpdate = Entity.World.Calendar.TotalHours;
            return;
        }

        var entityPlayer = Entity.GetEntityPlayer();
        var player = (IServerPlayer)entityPlayer?.Player;
        if (player == null)
        {
            return;
        }

        if (
            player.GetModData("repairCloth",
                false))
        {
            _lastWearableHoursTotalUpdate = Entity.World.Calendar.TotalHours;

            var changeCondition = ChangeCondition(entityPlayer, .4f);
            if (changeCondition)
            {
                player.SetModData("repairCloth",
                    false);
            }
        }
        else if (diff > 0.5)
        {
            // The baseline advances before the movement check, so idle stretches are never charged
            // later.
            _lastWearableHoursTotalUpdate = Entity.World.Calendar.TotalHours;
            if (Entity.World.ElapsedMilliseconds - _lastMoveMs > 3000)
            {
                return;
            }

            var condChange = (float)(-Math.Min(diff, 1) / 1296);
            ChangeCondition(entityPlayer, condChange);
        }
    }

    /// <summary>
    /// Applies the change to every non-armor wearable in the character inventory and reports
    /// whether any item was touched; a zero change or a missing inventory returns false.
    /// </summary>
    private bool ChangeCondition(EntityPlayer entityPlayer,
        float changeVal)
    {
        if (changeVal == 0)
        {
            return false;
        }

        var gearInventory = entityPlayer?.Player?.InventoryManager?.GetOwnInventory("character");
        if (gearInventory == null)
        {
            return false;
        }

        var didChange = false;

        foreach (var itemSlot in gearInventory)
        {
            if (itemSlot == null || itemSlot.Empty)
            {
                continue;
            }

            var wearable = itemSlot.Itemstack.Collectible?.GetCollectibleBehavior<CollectibleBehaviorWearable>(false);
            if (wearable == null || wearable.IsArmorType(itemSlot))
            {
                continue;
            }

            wearable.ChangeCondition(itemSlot, changeVal);
            didChange = true;
        }

        return didChange;
    }

    /// <summary>
    /// Runs before the interval check, so brief inputs between calculations are not missed.
    /// </summary>
    private void RememberMovement()
    {
        var entityPlayer = Entity.GetEntityPlayer();
        if (entityPlayer?.Controls == null)
        {
            return;
        }

        if (entityPlayer.Controls.TriesToMove ||
            entityPlayer.Controls.Jump ||
            entityPlayer.Controls.LeftMouseDown ||
            entityPlayer.Controls.RightMouseDown)
        {
            _lastMoveMs = Entity.World?.ElapsedMilliseconds ??
                          0L;
        }
    }

    /// <summary>
    /// Holds one worn item's warmth, cooling and slot, read once from the wearable behavior for the
    /// slot's current contents.
    /// </summary>
    private record WearableItem
    {
        public WearableItem(ItemSlot inSlot,
            CollectibleBehaviorWearable wearable)
        {
            Cooling = wearable.GetCooling(inSlot);
            Warmth = wearable.GetWarmth(inSlot);
            DressType = wearable.GetDressType(inSlot);
            PreventsSunburn =
                ImportantHeatWearables.Contains(DressType);
        }

        public float Warmth { get; }
        public float Cooling { get; }
        public EnumCharacterDressType DressType { get; }
        public bool PreventsSunburn { get; }
    }
}
