/*
 * A sealed preserved can block that holds meal contents as serialized container stacks and slows
 * their perishing by a configured multiplier. It also stores meal metadata on the stack and builds
 * the can's names and tooltips, checking the call stack to decide when a servings suffix belongs
 * in the name. Two static helpers handle holding a hot can: one burns the player and drops the can
 * if the offhand item is not heat resistant, the other gives tongs a configured chance to drop it
 * on pickup. An over-hot can that lands in liquid as a ground item is removed with smoke and
 * sound.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using GardaRio.Config;

namespace GardaRio.Blocks;

/// <summary>
/// Block representing a sealed preserved can on-ground / on-shelves.
/// Uses base container-style serialized stacks (vanilla meal injects via SetContents).
/// <see cref="EnumTransitionType.Perish"/> transitions are slowed by the configured preservation multiplier.
/// </summary>
public class BlockPreservedCan : BlockContainer, IBlockMealContainer, IContainedCustomName
{
    /// <summary>Damage when "bare-handing" an over-temperature can.</summary>
    private const float HotCanBurnDamage = 0.25f;

    public override TransitionState[] UpdateAndGetTransitionStates(IWorldAccessor world, ItemSlot inSlot)
    {
        // Only fills in a missing transitionHours on stacks that already carry a transition state
        // with createdTotalHours, so later base updates find a complete state.
        if (inSlot?.Itemstack?.Attributes?["transitionstate"] is ITreeAttribute { } st
            && st.HasAttribute("createdTotalHours")
            && !st.HasAttribute("transitionHours"))
        {
            // Uses the first freshHours value, defaulting to 4200 when absent; 4200 / 7 stores a
            // transitionHours of 600.
            float ref_ = (st["freshHours"] as FloatArrayAttribute)?.value?[0] ?? 30f * 140f;
            st["transitionHours"] = new FloatArrayAttribute(new float[] { ref_ / 7f });
        }

        return base.UpdateAndGetTransitionStates(world, inSlot);
    }

    public override float GetContainingTransitionModifierContained(
        IWorldAccessor world,
        ItemSlot inSlot,
        EnumTransitionType transType)
    {
        // The rate is the reciprocal of the multiplier: 4 gives 0.25, so perishing runs at a
        // quarter speed. Zero or negative multipliers leave the rate at 1, which also avoids
        // dividing by zero.
        if (transType != EnumTransitionType.Perish) return 1f;
        var m = ModSystemCannedGoodsConfig.PreservedMultiplier;
        return m > 0f ? 1f / m : 1f;
    }

    public override float GetContainingTransitionModifierPlaced(
        IWorldAccessor world,
        BlockPos pos,
        EnumTransitionType transType)
    {
        // Same rule as the contained case, applied while the can is placed in the world.
        if (transType != EnumTransitionType.Perish) return 1f;
        var m = ModSystemCannedGoodsConfig.PreservedMultiplier;
        return m > 0f ? 1f / m : 1f;
    }

    /// <inheritdoc />
    public void SetContents(string recipeCode, ItemStack containerStack, ItemStack[] stacks, float quantityServings = 1f)
    {
        // Null entries are dropped before the base overload serializes the stacks.
        var cleanStacks = stacks.Where(s => s != null).Select(s => s).ToArray();
        SetContents(containerStack, cleanStacks);
        // A null recipe removes any earlier code, so GetRecipeCode and GetCookingRecipe then
        // return null.
        if (recipeCode == null)
        {
            containerStack.Attributes.RemoveAttribute("recipeCode");
        }
        else
        {
            containerStack.Attributes.SetString("recipeCode", recipeCode);
        }

        containerStack.Attributes.SetFloat("quantityServings", quantityServings);
    }

    public string GetRecipeCode(IWorldAccessor world, ItemStack containerStack)
    {
        return containerStack?.Attributes.GetString("recipeCode");
    }

    public float GetQuantityServings(IWorldAccessor world, ItemStack containerStack)
    {
        // GetFloat yields 0 when no servings were ever set.
        return containerStack.Attributes.GetFloat("quantityServings");
    }

    public void SetQuantityServings(IWorldAccessor world, ItemStack containerStack, float quantityServings)
    {
        containerStack.Attributes.SetFloat("quantityServings", quantityServings);
    }

    public CookingRecipe GetCookingRecipe(IWorldAccessor world, ItemStack containerStack)
    {
        var recipeCode = GetRecipeCode(world, containerStack);
        // Returns null both when no recipe is stored and before the block has an api to look
        // recipes up.
        return recipeCode == null || api == null ? null : api.GetCookingRecipe(recipeCode);
    }

    /// <summary>
    /// "N servings of X" line from meal attributes; null when there are no servings or no meal name.
    /// </summary>
    private string GetServingsMealLine(ItemStack stack)
    {
        var q = stack.Attributes.GetFloat("quantityServings", 0f);
        if (q <= 0f) return null;
        var mealName = stack.Attributes.GetString("mealName");
        if (string.IsNullOrEmpty(mealName)) return null;
        // Whole numbers print without decimals (2 becomes "2") and others to one decimal (2.5
        // becomes "2.5"). 1.04 rounds to "1" and so takes the singular form.
        var qtyStr = q % 1f == 0f ? ((int)q).ToString() : q.ToString("0.#");
        if (qtyStr == "1")
        {
            return Lang.Get("1 serving of {0}", mealName);
        }

        return Lang.Get("{0} servings of {1}", qtyStr, mealName);
    }

    /// <summary>
    /// True when we're on a vanilla caller where servings should be shown (ShelfSlotCompact etc.).
    /// Held/active inventory would be (false,false) — skip meal line / duplicate perishable there.
    /// </summary>
    private static bool CalledFromShelfCompact()
    {
        // Starts at frame 1, the direct caller, and checks at most 19 frames. The first match
        // decides: shelf code returns true, client GUI or HUD code tied to items, slots or
        // inventories returns false.
        for (var n = 1; n < 20; n++)
        {
            MethodBase method = new StackFrame(n, false).GetMethod();

            // A null method means the stack has ended.
            if (method == null) break;
            var type = method.DeclaringType?.FullName;
            if (type == null) continue;
            if (type.Contains("BlockEntityShelf") || type.Contains("PerishableInfoCompact")) return true;
            if (type.Contains("Vintagestory.Client") &&
                (type.Contains("Gui") || type.Contains("Hud")) &&
                (type.Contains("Item") || type.Contains("Slot") || type.Contains("Inventory"))) return false;
        }

        // No match within the frames checked counts as not shelf-compact.
        return false;
    }

    public override string GetHeldItemName(ItemStack itemStack)
    {
        var baseName = base.GetHeldItemName(itemStack);
        // Outside shelf-compact callers the plain base name is kept unchanged.
        if (itemStack == null || !CalledFromShelfCompact()) return baseName;
        var line = GetServingsMealLine(itemStack);
        return string.IsNullOrEmpty(line) ? baseName : $"{baseName} ({line})";
    }

    /// <summary>
    /// Plain-text name+meal+perishable for shelf.
    /// </summary>
    public string GetContainedInfo(ItemSlot inSlot)
    {
        var stack = inSlot?.Itemstack;
        if (stack == null || api == null) return "";
        // Calls the base name directly so this class's own servings suffix is not added, which
        // would repeat the line appended next.
        var name = base.GetHeldItemName(stack);
        var line = GetServingsMealLine(stack);
        if (!string.IsNullOrEmpty(line)) name = $"{name} ({line})";
        // Line breaks are stripped so the whole entry stays on one line, and the perishable text
        // is appended directly after the name.
        var perf = BlockEntityShelf.PerishableInfoCompact(api, inSlot, 0f, withStackName: false)
            .Replace("\r\n", "").Replace("\n", "");
        return string.IsNullOrEmpty(perf) ? name : name + perf;
    }

    /// <summary>Name for shelf top line, prefixed with the quantity when more than one.</summary>
    public string GetContainedName(ItemSlot inSlot, int quantity)
    {
        var stack = inSlot?.Itemstack;
        if (stack == null) return "";
        var name = base.GetHeldItemName(stack);
        // A quantity of 3 gives "3x name"; exactly 1 gives the bare name.
        return quantity == 1 ? name : Lang.Get("{0}x {1}", quantity, name);
    }

    /// <summary>
    /// Vanilla container info without the material line, followed by servings, sealed state,
    /// nutrition facts and the canning date.
    /// </summary>
    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        var stack = inSlot?.Itemstack;
        if (stack == null) return;

        var vanilla = new StringBuilder();
        // The base text goes into a separate builder so that its lines can be filtered before
        // copying.
        base.GetHeldItemInfo(inSlot, vanilla, world, withDebugInfo);
        var vanillaLines = vanilla.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

        // Keep other info additions but drop the material line.
        foreach (var line in vanillaLines)
        {
            // Blank lines are dropped along with any line containing "Material:".
            if (!string.IsNullOrWhiteSpace(line) && !line.Contains("Material:")) dsc.AppendLine(line);
        }

        // A can with no contents shows only "Empty" and skips servings, sealed state and
        // nutrition, but the canning date below is still added.
        var contents = GetNonEmptyContents(world, stack);
        if (contents == null || contents.Length == 0)
        {
            dsc.AppendLine(Lang.Get("Empty"));
        }
        else
        {
            var servingsLine = GetServingsMealLine(stack);
            if (!string.IsNullOrEmpty(servingsLine)) dsc.AppendLine(servingsLine);

            if (stack.Attributes.GetBool("sealed"))
            {
                dsc.AppendLine("<font color=\"lightgreen\">" + Lang.Get("Sealed.") + "</font>");
            }

            if (api != null)
            {
                // Use a meal bowl's nutrition facts formatting for the can's contents.
                var factory = BlockMeal.AllMealBowls(api)?[0]?.GetContentNutritionFacts(
                    world, inSlot, null, false);
                if (!string.IsNullOrEmpty(factory))
                {
                    dsc.Append(factory.TrimEnd());
                    dsc.AppendLine();
                }
            }
        }

        // A value of -1 means the stack has no canning time, so no date line is written.
        var totalDays = stack.Attributes.GetDouble("preservedTotalDays", -1d);
        if (totalDays >= 0)
        {
            var cal = world.Calendar;
            int dpy = cal.DaysPerYear, dpm = cal.DaysPerMonth;
            var allDays = (int)totalDays;
            // If DaysPerYear were 108 and DaysPerMonth 9, a totalDays of 130.7 gives allDays 130,
            // year 1, rem 22, month 2 and day 5. The day is 1-based, while month and year start at
            // 0.
            int year = allDays / dpy, rem = allDays % dpy;
            int month = rem / dpm, day = rem % dpm + 1;
            string[] monthNames =
                { "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December" };
            // The modulo keeps the index within the twelve names even if the calendar has more
            // months.
            var mn = monthNames[month % 12];
            var mnLoc = Lang.Get("month-" + mn);
            dsc.AppendLine(Lang.Get("gardario:cannedOn", day, mnLoc, year));
        }
    }

    /// <summary>
    /// Held in bare hand and is over "too hot to touch" → drop + small hand burn, unless heat-resistant offhand.
    /// No-op in creative.
    /// </summary>
    internal static void EnforceHotCanSafety(IWorldAccessor world, ItemSlot slot, IPlayer player)
    {
        // Only stacks of this block type are checked.
        if (slot?.Itemstack == null || slot.Itemstack.Collectible is not BlockPreservedCan)
            return;
        // At or below the too-hot-to-touch temperature the can is held normally.
        if (slot.Itemstack.Collectible.GetTemperature(world, slot.Itemstack)
            <= GlobalConstants.TooHotToTouchTemperature)
            return;

        if (player.WorldData.CurrentGameMode == EnumGameMode.Creative)
            return;

        var offhand = player.InventoryManager.OffhandHotbarSlot;
        // Any offhand item whose collectible attributes mark it heatResistant prevents the burn
        // and drop.
        var wearingHeat = offhand != null
                          && offhand.Itemstack?.Collectible?.Attributes?.IsTrue("heatResistant") == true;
        if (wearingHeat && offhand!.Itemstack!.Collectible is ItemCanningTongs)
            return;

        if (wearingHeat)
            return;

        // The error message is sent only when running on the server.
        if (world.Api is ICoreServerAPI sapi)
        {
            sapi.SendIngameError(
                player as IServerPlayer,
                "requiretongs",
                Lang.Get("Requires tongs to hold"));
        }

        // Deals 0.25 fire damage, with the player's own entity as the source.
        player.Entity.ReceiveDamage(
            new DamageSource
            {
                DamageTier = 0,
                Source = EnumDamageSource.Player,
                SourceEntity = player.Entity,
                Type = EnumDamageType.Fire
            }, HotCanBurnDamage);

        // The whole stack is dropped, not a single item.
        player.InventoryManager.DropItem(slot, fullstack: true);
    }

    /// <summary>
    /// Vanilla-tongs set: configured chance that the can slips and drops when picked
    /// from an inventory slot. Pickup only — carrying it in the hand is safe.
    /// </summary>
    internal static void TryVanillaTongsSlipOnPickup(IWorldAccessor world, ItemSlot slot, IPlayer player)
    {
        if (slot?.Itemstack == null)
            return;

        // NextDouble is uniform in [0, 1), so a chance of 0 never drops the can and 1 always does.
        if (world.Rand.NextDouble() < ModSystemCannedGoodsConfig.HotJarShatterChance)
        {
            player.InventoryManager.DropItem(slot, fullstack: true);
        }
    }

    /// <summary>
    /// Over-hot ground can that ends up in liquid: small white-smoke puff at the entity
    /// position and an extinguish sound, then despawn.
    /// </summary>
    public override void OnGroundIdle(EntityItem entityItem)
    {
        // Base ground-idle handling runs first, so this handling only adds to it.
        base.OnGroundIdle(entityItem);
        var world = entityItem.World;
        // Only the server spawns the effects and removes the entity.
        if (world.Side != EnumAppSide.Server) return;
        // Cans that are not in liquid, or are not above the touch threshold, are left alone.
        if (!entityItem.Swimming) return;
        var stack = entityItem.Itemstack;
        if (stack?.Collectible == null) return;
        if (stack.Collectible.GetTemperature(world, stack)
            <= GlobalConstants.TooHotToTouchTemperature)
            return;

        var origin = entityItem.Pos.XYZ;
        // Puts 16 to 32 white particles in a half-block-wide box around the item, rising upward
        // with wind effects.
        var boilingWater = new SimpleParticleProperties(
            16f,
            32f,
            ColorUtil.ColorFromRgba(255, 255, 255, 210),
            origin.Clone().Add(-0.25, 0, -0.25),
            origin.Clone().Add(0.25, 0.3, 0.25),
            new Vec3f(-0.15f, 0.35f, -0.15f),
            new Vec3f(0.15f, 0.7f, 0.15f),
            1.4f,
            -0.02f,
            0.14f,
            0.28f,
            EnumParticleModel.Quad)
        {
            SelfPropelled = true,
            WindAffected = true
        };

        world.SpawnParticles(boilingWater);
        world.PlaySoundAt(
            new AssetLocation("game", "sounds/effect/extinguish"),
            origin.X,
            origin.Y,
            origin.Z,
            null,
            true,
            16f);
        // Removal happens after the effects so they play at the item's last position. The can and
        // its contents are gone afterwards.
        entityItem.Die(EnumDespawnReason.Removed);
    }
}
