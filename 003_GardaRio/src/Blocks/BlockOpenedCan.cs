/*
 * Lets a player eat from a placed or held opened can of cooked contents, and builds its tooltip.
 * When the player holds interact without sneaking, the client starts an eat animation and sound.
 * The hold lasts up to EatSeconds, and when it stops the server calls EatFromCan. EatFromCan adds
 * up satiety and health from the stored contents, scales them by servings, freshness and the
 * player's remaining hunger capacity, applies them, then lowers quantityServings. A can left with
 * no servings is replaced by the gardario:can-empty item. Sneaking hands control to the base
 * cooked-container logic instead.
 */
using System;
using System.Linq;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GardaRio.Blocks;

/// <summary>
/// Placed opened canned-goods block (liquid/paste contents). Hold to eat until empty (2s hold, 2s animation). No serving-removal UI; uses BlockCookedContainerBase API.
/// </summary>
public class BlockOpenedCan : BlockCookedContainerBase
{
    /// <summary>
    /// Length of the hold needed to eat. OnHeldInteractStep keeps the hold going while below this,
    /// and OnHeldInteractStop needs at least EatSeconds minus 0.1.
    /// </summary>
    private const float EatSeconds = 2f;
    private static readonly AssetLocation EatSound = new("game:sounds/player/eat");

    // Can always keeps transition rate 1.
    public override float GetContainingTransitionModifierContained(IWorldAccessor world, ItemSlot inSlot, EnumTransitionType transType)
        => 1f;

    public override float GetContainingTransitionModifierPlaced(IWorldAccessor world, BlockPos pos, EnumTransitionType transType)
        => 1f;
    public override bool OnContainedInteractStart(BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel)
    {
        // The base call runs first, so any change it makes to quantityServings is in place before
        // the empty check below.
        bool result = base.OnContainedInteractStart(be, slot, byPlayer, blockSel);
        // A missing quantityServings attribute reads as 0, so such a can also counts as empty.
        if (slot.Itemstack?.Collectible is BlockOpenedCan && slot.Itemstack.Attributes.GetFloat("quantityServings", 0f) <= 0f)
        {
            // If the empty-can item is not registered, the slot keeps the zero-serving can.
            var emptyCan = api.World.GetItem(new AssetLocation("gardario", "can-empty"));
            if (emptyCan != null)
            {
                slot.Itemstack = new ItemStack(emptyCan, 1);
                slot.MarkDirty();
                // The slot holding the can belongs to this block entity, so the block entity is
                // flagged dirty too, which saves and resyncs it after the stack swap.
                be.MarkDirty(true);
            }
        }
        return result;
    }
    public override void OnHeldInteractStart(ItemSlot itemslot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
    {
        if (byEntity.Controls.Sneak)
        {
            // Sneak-use goes through the base cooked-container behaviour and never starts eating.
            base.OnHeldInteractStart(itemslot, byEntity, blockSel, entitySel, firstEvent, ref handling);
            // Server: if we're at 0 servings (e.g. ran out), convert to empty can so we never store a can with 0 servings.
            if (byEntity.World.Side == EnumAppSide.Server
                && itemslot.Itemstack?.Collectible is BlockOpenedCan
                && itemslot.Itemstack.Attributes.GetFloat("quantityServings", 0f) <= 0f)
            {
                var emptyCan = byEntity.World.GetItem(new AssetLocation("gardario", "can-empty"));
                if (emptyCan != null)
                {
                    itemslot.Itemstack = new ItemStack(emptyCan, 1);
                    itemslot.MarkDirty();
                }
            }
            return;
        }
        // From here the slot is assumed to hold a stack, because its attributes are read without a
        // null check.
        float servings = itemslot.Itemstack.Attributes.GetFloat("quantityServings", 0f);
        if (servings <= 0f)
        {
            // A can with no servings gets no eating behaviour; the base handling decides what
            // happens.
            base.OnHeldInteractStart(itemslot, byEntity, blockSel, entitySel, firstEvent, ref handling);
            return;
        }
        // Repeat events of the same hold leave handling untouched; only the first one starts the
        // animation and sound.
        if (!firstEvent) return;
        // Marking the use as handled on both sides is what lets the step and stop callbacks run.
        handling = EnumHandHandling.Handled;
        if (byEntity.World.Side == EnumAppSide.Client)
        {
            StartEatAnimation(byEntity);
            byEntity.World.PlaySoundAt(EatSound, byEntity.Pos.X, byEntity.Pos.Y + 1.5, byEntity.Pos.Z, null, true, 8f, 0.5f);
        }
    }

    public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
    {
        if (byEntity.Controls.Sneak) return false;
        // Returning false ends the hold. That happens once two seconds pass or when sneak is
        // pressed, and OnHeldInteractStop then runs.
        return secondsUsed < EatSeconds;
    }

    public override bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason)
    {
        if (byEntity.World.Side == EnumAppSide.Client)
        {
            // Cancelling only stops the animation, so food is eaten only when the hold stops
            // normally.
            byEntity.AnimManager?.StopAnimation("eat");
        }
        return true;
    }

    public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
    {
        if (byEntity.World.Side == EnumAppSide.Client)
        {
            byEntity.AnimManager?.StopAnimation("eat");
            return;
        }
        // The 0.1 s margin allows for tick timing. For example, a release at 1.5 s returns here
        // and eats nothing.
        if (secondsUsed < EatSeconds - 0.1f) return;
        EatFromCan(slot, byEntity);
    }

    private static void StartEatAnimation(EntityAgent byEntity)
    {
        // The animation blends additively with instant ease-in and ease-out, and gives extra
        // weight to the right upper and lower arm.
        var animMeta = new AnimationMetaData()
        {
            Code = "eat",
            Animation = "eat",
            EaseInSpeed = 999f,
            EaseOutSpeed = 999f,
            Weight = 10f,
            BlendMode = EnumAnimationBlendMode.Add,
            ElementWeight = new System.Collections.Generic.Dictionary<string, float>() { { "UpperArmR", 15f }, { "LowerArmR", 15f } }
        }.Init();
        byEntity.AnimManager?.StartAnimation(animMeta);
    }

    /// <summary>Eat from open can: consume one serving worth of nutrition and update servings. Heals only the portion eaten, not the whole can.</summary>
    private bool EatFromCan(ItemSlot slot, EntityAgent byEntity)
    {
        var world = byEntity.World;
        var stack = slot.Itemstack;
        float servings = stack.Attributes.GetFloat("quantityServings", 0f);
        if (servings <= 0f) return false;
        // Without a contents tree there is nothing to eat, and the servings are left unchanged.
        if (stack.Attributes["contents"] is not ITreeAttribute contentsAttr) return false;

        var ingredients = ExtractContentsStacks(contentsAttr, world);
        var satietyByCategory = new System.Collections.Generic.Dictionary<EnumFoodCategory, float>();
        float healthMax = 0f;

        foreach (var in_ in ingredients)
        {
            if (in_ == null) continue;
            // Satiety is summed per food category and health is summed over all ingredients. These
            // totals are treated as the value of one full serving.
            var nutritionProps = BlockMeal.GetIngredientStackNutritionProperties(world, in_, null);
            if (nutritionProps != null)
            {
                satietyByCategory.TryGetValue(nutritionProps.FoodCategory, out float s);
                satietyByCategory[nutritionProps.FoodCategory] = s + nutritionProps.Satiety;
                healthMax += nutritionProps.Health;
            }
        }

        // A perish level of 0.3 gives a freshness of 0.7. Freshness scales saturation only, not
        // health.
        float freshness = 1f;
        var transitionState = stack.Collectible.UpdateAndGetTransitionState(world, slot, EnumTransitionType.Perish);
        if (transitionState != null)
            freshness = 1f - transitionState.TransitionLevel;

        // Determine how much of the total contents (servings) we can actually consume this bite
        // based on the player's remaining saturation capacity, so we don't waste food.
        float fractionTotal = 0f;
        foreach (var kvp in satietyByCategory)
        {
            fractionTotal += kvp.Value;
        }

        // At most one serving is eaten per bite. With 2.5 servings the fraction is 1; with 0.4
        // servings it is 0.4.
        float requestedFraction = Math.Min(1f, servings);
        float allowedFraction = requestedFraction;

        var hungerBh = byEntity.GetBehavior<EntityBehaviorHunger>();
        if (hungerBh != null)
        {
            // Entities without a hunger behaviour skip this cap and eat the full requested
            // fraction.
            float capacityLeft = hungerBh.MaxSaturation - hungerBh.Saturation;
            if (capacityLeft <= 0.001f)
            {
                // Player is already full; do not consume any servings.
                return false;
            }

            float totalSaturationPotential = fractionTotal * freshness;
            if (totalSaturationPotential > 0.0001f)
            {
                // With 300 capacity left and 600 satiety at full freshness, only 0.5 of a serving
                // is eaten. A larger capacity clamps the fraction to 1.
                float maxFractionForPlayer = GameMath.Clamp(capacityLeft / totalSaturationPotential, 0f, 1f);
                allowedFraction = Math.Min(allowedFraction, maxFractionForPlayer);
            }
        }

        if (allowedFraction <= 0.001f)
        {
            return false;
        }

        // Apply saturation for the portion eaten only (scale by freshness for spoiled food).
        float saturationEaten = 0f;
        foreach (var kvp in satietyByCategory)
        {
            saturationEaten += kvp.Value * allowedFraction * freshness;
        }
        // Example: a fraction of 0.5 and 350 satiety eaten give min(1.3, 1.5)*10 = 13, plus
        // 350/70*60 = 300, for a delay of 313.
        float saturationLossDelay = Math.Min(1.3f, allowedFraction * 3f) * 10f + saturationEaten / 70f * 60f;
        foreach (var kvp in satietyByCategory)
        {
            float sat = kvp.Value * allowedFraction * freshness;
            // Each category is credited separately, and all of them use the same loss delay.
            byEntity.ReceiveSaturation(sat, kvp.Key, saturationLossDelay, 1f);
        }

        if (healthMax != 0f)
        {
            var health = byEntity.GetBehavior<EntityBehaviorHealth>();
            if (health != null)
            {
                float healthEaten = healthMax * allowedFraction;
                // Health is capped at MaxHealth. A negative health total lowers health instead.
                health.Health = Math.Min(health.MaxHealth, health.Health + healthEaten);
            }
        }

        // Eating 1 serving from 1.5 leaves 0.5 stored. Eating from 1 or less reaches zero and
        // swaps in the empty can.
        float newServings = servings - allowedFraction;
        if (newServings <= 0f)
        {
            var emptyCan = world.GetItem(new AssetLocation("gardario", "can-empty"));
            // If the empty-can item is missing, the slot is cleared.
            slot.Itemstack = emptyCan != null ? new ItemStack(emptyCan, 1) : null;
        }
        else
        {
            stack.Attributes.SetFloat("quantityServings", newServings);
        }
        slot.MarkDirty();
        return true;
    }

    /// <summary>Extract resolved ingredient stacks from contents tree.</summary>
    private static ItemStack[] ExtractContentsStacks(ITreeAttribute contentsAttr, IWorldAccessor world)
    {
        var list = new System.Collections.Generic.List<ItemStack>();
        foreach (var kv in contentsAttr)
        {
            // Tree entries that are not item stacks, or that hold a null stack, are skipped.
            if (kv.Value is not ItemstackAttribute itemstackAttr || itemstackAttr.value == null) continue;
            // Resolving a clone leaves the stack stored in the attribute tree untouched.
            var resolved = itemstackAttr.value.Clone();
            resolved.ResolveBlockOrItem(world);
            list.Add(resolved);
        }
        return list.ToArray();
    }

    /// <summary>Servings line for info (e.g. "1 serving of Beef Mince"). Returns null if no mealName and no recipe output.</summary>
    private string? GetServingsMealLine(ItemStack stack)
    {
        float servings = stack.Attributes.GetFloat("quantityServings", 0f);
        if (servings <= 0f) return null;
        string? mealName = stack.Attributes.GetString("mealName", null);
        if (string.IsNullOrEmpty(mealName)) {
            // When there is no mealName, the recipe's output name for the contents is used,
            // falling back to the first content stack's name.
            var recipe = api?.GetCookingRecipe(stack.Attributes.GetString("recipeCode", null));
            if (api?.World != null) {
                var contents = GetNonEmptyContents(api.World, stack);
                mealName = recipe?.GetOutputName(api.World, contents ?? Array.Empty<ItemStack>()) ?? contents?.FirstOrDefault()?.GetName();
            }
        }
        if (string.IsNullOrEmpty(mealName)) return null;
        // Whole values print without decimals, and others print with one decimal. For example,
        // 1.04 prints as "1" and so gets the singular line.
        string qStr = (servings % 1f == 0f ? ((int)servings).ToString() : servings.ToString("0.#"));
        return qStr == "1" ? Lang.Get("1 serving of {0}", mealName) : Lang.Get("{0} servings of {1}", qStr, mealName);
    }

    /// <inheritdoc />
    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        var stack = inSlot?.Itemstack;
        if (stack == null) return;

        // Base (cooked container: contents, liquid), then remove mass/quantity lines and perishable block from it; rebuild end block ourselves.
        var temp = new StringBuilder();
        // The base text is written into a scratch buffer so some of its lines can be filtered out
        // before copying.
        base.GetHeldItemInfo(inSlot, temp, world, withDebugInfo);
        var lines = temp.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).Where(l => l != null).ToList();
        // Lines containing these substrings are removed, and blank lines are also dropped when
        // copying.
        lines.RemoveAll(l => l.Contains("Perishable") || l.Contains("Fresh for") || l.Contains("spoiling") || l.Contains("Material:"));
        foreach (string line in lines)
            if (!string.IsNullOrWhiteSpace(line))
                dsc.AppendLine(line);
        // Servings (food name + servings count)
        string? servingsLine = GetServingsMealLine(stack);
        if (!string.IsNullOrEmpty(servingsLine))
            dsc.AppendLine(servingsLine);

        if (api != null)
        {
            var meals = BlockMeal.AllMealBowls(api);
            // The first meal bowl block is used only to format nutrition facts for this slot's
            // contents.
            string? nutritionFacts = meals?[0]?.GetContentNutritionFacts(world, inSlot, null);
            if (!string.IsNullOrEmpty(nutritionFacts))
            {
                dsc.Append(nutritionFacts.TrimEnd());
                dsc.AppendLine();
            }
        }

        // Back to standard: perishable status lines (Fresh for / spoiling) then cooked date — bottom of info for player convenience.
        var transitionStates = stack.Collectible.UpdateAndGetTransitionStates(world, inSlot);
        // Only the perish state is shown, and it is appended below the nutrition facts.
        var perishState = transitionStates?.FirstOrDefault(s => s.Props.Type == EnumTransitionType.Perish);
        if (perishState != null)
        {
            stack.Collectible.AppendPerishableInfoText(inSlot, dsc, world, perishState, false);
        }
        // A value of -1 means no preservedTotalDays is stored, so the canned-on line is left out.
        double cookedTotalDays = stack.Attributes.GetDouble("preservedTotalDays", -1);
        if (cookedTotalDays >= 0)
        {
            var cal = world.Calendar;
            int daysPerYear = cal.DaysPerYear;
            int daysPerMonth = cal.DaysPerMonth;
            // With 120 days per year and 10 per month, 250.7 becomes year 2, day-of-year 10, month
            // index 1 and day 1. The modulo 12 below keeps the month index inside the twelve
            // names.
            int totalDays = (int)cookedTotalDays;
            int year = totalDays / daysPerYear;
            int dayOfYear = totalDays % daysPerYear;
            int monthIndex = dayOfYear / daysPerMonth;
            int day = (dayOfYear % daysPerMonth) + 1;
            string[] monthKeys = new[] { "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December" };
            string monthName = Lang.Get("month-" + monthKeys[monthIndex % 12]);
            dsc.AppendLine(Lang.Get("gardario:cannedOn", day, monthName, year));
        }
    }
}
