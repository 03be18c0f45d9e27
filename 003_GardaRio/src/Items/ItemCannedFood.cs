/*
 * Lets the player open and eat from canned food, and shows serving counts, nutrition and canning
 * dates for it. A preserved can turns into an opened can when the player sneak-holds use while a
 * can opener is in the left hand. An opened can is eaten from by holding use. The interaction runs
 * through OnHeldInteractStart, then OnHeldInteractStep, then OnHeldInteractStop or
 * OnHeldInteractCancel, and the server does the actual change in OpenCan or EatFromCan.
 * Ingredients are kept as ItemstackAttribute values under the "contents" tree. While a can is
 * preserved, those stacks are ticked with a slower perish speed, and the display methods read the
 * same attributes.
 */
using GardaRio;
using GardaRio.Config;
using System;
using System.Diagnostics;
using System.Text;
using Vintagestory.GameContent;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace GardaRio.Items
{
    /// <summary>
    /// The item also implements IContainedCustomName, so shelves and similar holders get their
    /// label text from GetContainedName and GetContainedInfo.
    /// </summary>
    public class ItemCannedFood : Item, IContainedCustomName
    {
        /// <summary>
        /// The crank loop in OnHeldInteractStep and the one-shot sound in OpenCan both use this
        /// sound.
        /// </summary>
        private static readonly AssetLocation CrankSound = new AssetLocation("gardario:sounds/item/canopen");
        private static readonly AssetLocation EatSound = new AssetLocation("game:sounds/player/eat");
        /// <summary>
        /// Each thread keeps one dummy inventory and slot, which are reused for every content tick.
        /// UpdateAndGetTransitionStates rebuilds them when the api instance changes.
        /// </summary>
        [ThreadStatic] private static DummyInventory? _tickInv;
        [ThreadStatic] private static DummySlot? _tickSlot;
        /// <summary>
        /// The speed handler on _tickInv reads this field each time it is called, not when it was
        /// created. So the current can's modifier must be stored here before its contents are
        /// ticked.
        /// </summary>
        [ThreadStatic] private static float _tickPerishModifier;

        /// <summary>
        /// Overrides item-level transition update to additionally tick the contained preserved output
        /// and apply the preserved perish multiplier to contents.
        /// </summary>
        public override TransitionState[] UpdateAndGetTransitionStates(IWorldAccessor world, ItemSlot inSlot)
        {
            // A missing stack or code becomes an empty string, so the StartsWith test below is
            // false and the modifier stays 1.
            string code = inSlot.Itemstack?.Collectible?.Code?.Path ?? "";
            // Only preserved cans slow their contents. Opened cans, and calls made before api is
            // set, use 1, which is normal perish speed.
            float perishMod = code.StartsWith("can-preserved") && api != null ? ModSystemCannedGoodsConfig.PreservedMultiplier : 1f;

            if (api != null)
            {
                TreeAttribute? contents = inSlot.Itemstack?.Attributes?["contents"] as TreeAttribute;
                if (contents != null)
                {
                    // The inventory is built once per thread and api. The lambda divides perish
                    // speed by the modifier, so a modifier of 4 gives a speed of 0.25. A modifier
                    // of zero or below leaves the speed at 1.
                    if (_tickInv == null || _tickInv.Api != api) {
                        _tickInv = new DummyInventory(api, 1);
                        _tickInv.OnAcquireTransitionSpeed += (transType, stack, mulByConfig) =>
                            transType == EnumTransitionType.Perish && _tickPerishModifier > 0f ? 1f / _tickPerishModifier : 1f;
                        _tickSlot = new DummySlot(null, _tickInv);
                    }
                    _tickPerishModifier = perishMod;
                    DummySlot dummySlot = _tickSlot!;
                    // Each ingredient is put in the shared dummy slot in turn and ticked by its
                    // own collectible, so its perish state advances at the adjusted speed. The
                    // can's own transition states are then computed by the base call.
                    foreach (string key in contents.Keys)
                    {
                        if (contents[key] is ItemstackAttribute isa)
                        {
                            ItemStack? stack = isa.value;
                            if (stack?.Collectible != null)
                            {
                                // The stored stack may have no resolved collectible after loading,
                                // so it is resolved before it is ticked.
                                stack.ResolveBlockOrItem(world);
                                dummySlot.Set(stack);
                                stack.Collectible.UpdateAndGetTransitionStates(world, dummySlot);
                            }
                        }
                    }
                }
            }

            // Only the can's own transition states are returned. The ticks on its contents just
            // above leave their results on the ingredient stacks.
            return base.UpdateAndGetTransitionStates(world, inSlot);
        }

        /// <summary>
        /// Claims the use action in two cases. The first is eating from an opened can that has
        /// servings left while not sneaking. The second is starting to open a preserved can while
        /// sneaking, holding a can opener and aiming at no block. Any other case goes to the base
        /// item.
        /// </summary>
        public override void OnHeldInteractStart(ItemSlot itemslot, EntityAgent byEntity, BlockSelection blockSel,
            EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            if (IsOpenedCan(itemslot))
            {
                // Sneaking, or an opened can with no servings, falls back to base behaviour, so an
                // empty opened can acts like a plain item.
                if (!byEntity.Controls.Sneak && itemslot.Itemstack.Attributes.GetFloat("quantityServings", 0f) > 0f)
                {
                    handling = EnumHandHandling.PreventDefault;
                    // The animation and sound are started on the client only. The server waits for
                    // OnHeldInteractStop to apply the food.
                    if (byEntity.World.Side == EnumAppSide.Client)
                    {
                        StartEatAnimation(byEntity);
                        byEntity.World.PlaySoundAt(EatSound, byEntity.Pos.X, byEntity.Pos.Y + 1.5, byEntity.Pos.Z, null, true, 8f, 0.5f);
                    }
                }
                else
                {
                    base.OnHeldInteractStart(itemslot, byEntity, blockSel, entitySel, firstEvent, ref handling);
                }
                return;
            }

            // blockSel must be null, so sneak-using the can on a block still does the normal
            // placement or interaction.
            if (IsPreservedCan(itemslot) && HasCanOpener(byEntity) && byEntity.Controls.Sneak && blockSel == null)
            {
                handling = EnumHandHandling.PreventDefault;
            }
            else
            {
                base.OnHeldInteractStart(itemslot, byEntity, blockSel, entitySel, firstEvent, ref handling);
            }
        }

        /// <summary>
        /// Returns true to continue the "use" interaction (keeps the timer running), false to stop.
        /// </summary>
        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
            BlockSelection blockSel, EntitySelection entitySel)
        {
            // Releasing sneak is not needed to keep eating. Pressing sneak while eating ends the
            // step loop early, and OnHeldInteractStop then refuses to eat.
            if (IsOpenedCan(slot))
            {
                // Keep running until eat duration completes
                return !byEntity.Controls.Sneak && secondsUsed < EatSeconds;
            }

            // The opener is checked on every step, so putting it away or breaking it ends the
            // interaction.
            if (IsPreservedCan(slot) && HasCanOpener(byEntity))
            {
                // Start cranking sound looping after meaningful progress
                if (byEntity.World.Side == EnumAppSide.Client && secondsUsed >= SoundDelaySeconds && _openingSound == null)
                {
                    ICoreClientAPI? capi = api as ICoreClientAPI;
                    if (capi != null)
                    {
                        _openingSound = capi.World.LoadSound(new SoundParams
                        {
                            Location = CrankSound,
                            ShouldLoop = true,
                            Position = byEntity.Pos.XYZ.Add(0, 1.5, 0).ToVec3f(),
                            DisposeOnFinish = false,
                            Volume = 0.5f,
                            Range = 8f
                        });
                        _openingSound?.Start();
                    }
                }
                // Returning false at 3 seconds ends the interaction, which leads into
                // OnHeldInteractStop.
                return secondsUsed < OpenSeconds;
            }

            return base.OnHeldInteractStep(secondsUsed, slot, byEntity, blockSel, entitySel);
        }

        public override bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
            BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason)
        {
            // Clean-up is done on the client only. The animation and the looping sound both exist
            // only there.
            if (byEntity.World.Side == EnumAppSide.Client)
            {
                if (IsOpenedCan(slot))
                {
                    byEntity.AnimManager?.StopAnimation("eat");
                }
                _openingSound?.Stop();
                _openingSound?.Dispose();
                _openingSound = null;
            }
            base.OnHeldInteractCancel(secondsUsed, slot, byEntity, blockSel, entitySel, cancelReason);
            // Returning true lets the cancel go ahead in every case.
            return true;
        }

        /// <summary>
        /// Handles performing the actual transformation.
        /// </summary>
        public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
            BlockSelection blockSel, EntitySelection entitySel)
        {
            // The opened-can branch is tested first. Its code prefix differs from the preserved
            // one, so at most one of these two branches runs.
            if (IsOpenedCan(slot))
            {
                if (byEntity.World.Side == EnumAppSide.Client)
                {
                    byEntity.AnimManager?.StopAnimation("eat");
                    // The client only stops the animation. The food is applied once, by the
                    // server, in the code below.
                    return;
                }

                // A 0.1 second allowance covers timing jitter. With EatSeconds 2, a stop at 1.95
                // seconds still eats, but one at 1.85 seconds does not.
                if (byEntity.Controls.Sneak || secondsUsed < EatSeconds - 0.1f) return;
                EatFromCan(slot, byEntity);
            }
            else if (IsPreservedCan(slot))
            {
                // With OpenSeconds 3, the use must last at least 2.9 seconds before the can is
                // opened.
                if (secondsUsed < OpenSeconds - 0.1f) return;

                if (byEntity.World.Side == EnumAppSide.Client)
                {
                    _openingSound?.Stop();
                    _openingSound?.Dispose();
                    _openingSound = null;
                    return;
                }

                ItemSlot? canOpenerSlot = byEntity.LeftHandItemSlot;
                // The opener is checked again on the server when the interaction ends, so a can is
                // never opened without one.
                if (!HasCanOpener(byEntity)) return;
                OpenCan(slot, byEntity, canOpenerSlot);
            }
            else
            {
                base.OnHeldInteractStop(secondsUsed, slot, byEntity, blockSel, entitySel);
            }
        }

        /// <summary>
        /// Both checks match on the start of the code path, so every variant under "can-preserved"
        /// or "can-opened" counts.
        /// </summary>
        private static bool IsPreservedCan(ItemSlot? slot) => slot?.Itemstack?.Collectible?.Code?.Path?.StartsWith("can-preserved") == true;

        private static bool IsOpenedCan(ItemSlot? slot) => slot?.Itemstack?.Collectible?.Code?.Path?.StartsWith("can-opened") == true;

        /// <summary>
        /// The left-hand item must have the domain "gardario", the path "canopener" and durability
        /// above zero.
        /// </summary>
        private static bool HasCanOpener(EntityAgent byEntity)
        {
            ItemSlot? ls = byEntity.LeftHandItemSlot;
            AssetLocation? code = ls?.Itemstack?.Collectible?.Code;
            return code?.Domain == "gardario" && code.Path == "canopener" && ls!.Itemstack!.Collectible.GetRemainingDurability(ls.Itemstack) > 0;
        }

        private static void StartEatAnimation(EntityAgent byEntity)
        {
            // The animation has a very high ease speed and extra weight on the right arm elements,
            // so it blends in at once on top of whatever the body is doing.
            byEntity.AnimManager?.StartAnimation(new AnimationMetaData
            {
                Code = "eat",
                Animation = "eat",
                EaseInSpeed = 999, EaseOutSpeed = 999,
                Weight = 10, BlendMode = EnumAnimationBlendMode.Add,
                ElementWeight = new System.Collections.Generic.Dictionary<string, float> { { "UpperArmR", 15 }, { "LowerArmR", 15 } }
            }.Init());
        }

        /// <summary>
        /// Eats at most one serving and never more than the hunger behaviour can absorb. Satiety
        /// and health are scaled by the contents' freshness. The can becomes an empty can once the
        /// servings run out.
        /// </summary>
        private static void EatFromCan(ItemSlot slot, EntityAgent byEntity)
        {
            IWorldAccessor world = byEntity.World;
            ItemStack stack = slot.Itemstack;
            float totalServings = stack.Attributes.GetFloat("quantityServings", 0f);
            // An empty can or one with no contents does nothing, and nothing is consumed.
            if (totalServings <= 0f) return;

            ITreeAttribute? contentsTree = stack.Attributes["contents"] as ITreeAttribute;
            if (contentsTree == null) return;

            // ExtractContentsStacks works on clones, so reading nutrition here does not change the
            // stored ingredients.
            ItemStack[] contents = ExtractContentsStacks(contentsTree, world);

            System.Collections.Generic.Dictionary<EnumFoodCategory, float> totalSatByCategory = new System.Collections.Generic.Dictionary<EnumFoodCategory, float>();
            float totalHealth = 0f;
            // Satiety is summed per food category and health is summed across all ingredients.
            // These are the nutrition totals for one full serving.
            foreach (ItemStack ingr in contents)
            {
                if (ingr == null) continue;
                FoodNutritionProperties? props = BlockMeal.GetIngredientStackNutritionProperties(world, ingr, null);
                if (props != null)
                {
                    totalSatByCategory.TryGetValue(props.FoodCategory, out float current);
                    totalSatByCategory[props.FoodCategory] = current + props.Satiety;
                    totalHealth += props.Health;
                }
            }

            float avgTransition = 1f;
            // These stacks are not cloned, so the ticking below acts on the ingredient stacks
            // stored in the can.
            ItemStack?[] nonEmpty = GetNonEmptyContentStacks(stack, world);
            float modifier = GetModifierForStack(stack);
            DummyInventory tickInv = new DummyInventory(world.Api, 1);
            // This uses a local inventory rather than the per-thread one, with the same 1/modifier
            // perish speed worked out from this can's code.
            tickInv.OnAcquireTransitionSpeed += (transType, s, mul) =>
                transType == EnumTransitionType.Perish && modifier > 0f ? 1f / modifier : 1f;
            float totalPerishProgress = 0f;
            // Despite its name, avgTransition is worked out from the highest perish level among
            // the ingredients. A level of 0.3 gives a factor of 0.7, and food with no perish state
            // gives 1.
            foreach (ItemStack? s in nonEmpty)
            {
                if (s?.Collectible == null) continue;
                DummySlot sl = new DummySlot(s, tickInv);
                TransitionState[]? transitions = s.Collectible.UpdateAndGetTransitionStates(world, sl);
                if (transitions != null)
                {
                    foreach (var ts in transitions)
                    {
                        if (ts.Props.Type == EnumTransitionType.Perish && ts.TransitionLevel > totalPerishProgress)
                            totalPerishProgress = ts.TransitionLevel;
                    }
                }
            }
            avgTransition = 1f - totalPerishProgress;

            float totalSat = 0f;
            foreach (var kv in totalSatByCategory) totalSat += kv.Value;

            // A can with 0.4 servings left gives 0.4. A can with 3 left gives 1.
            float servingsToConsume = Math.Min(1f, totalServings);

            // Check hunger saturation cap — only take as much as the player can absorb
            EntityBehaviorHunger? hunger = byEntity.GetBehavior<EntityBehaviorHunger>();
            if (hunger != null)
            {
                // Eating is skipped when the player is already full. The amount is trimmed to fit
                // the space left. For example, 100 satiety needed against 400 total satiety at 0.5
                // freshness gives 200 per serving, so 0.5 of a serving is taken.
                float saturationNeeded = hunger.MaxSaturation - hunger.Saturation;
                if (saturationNeeded <= 0.001f) return;

                float satPerFullServing = totalSat * avgTransition;
                if (satPerFullServing > 0.0001f)
                {
                    float maxFromSat = GameMath.Clamp(saturationNeeded / satPerFullServing, 0f, 1f);
                    servingsToConsume = Math.Min(servingsToConsume, maxFromSat);
                }
            }

            // Very small amounts are dropped, so nothing is eaten and no servings are lost.
            if (servingsToConsume <= 0.001f) return;

            float appliedSat = 0f;
            foreach (var kv in totalSatByCategory)
                appliedSat += kv.Value * servingsToConsume * avgTransition;

            // This sets how long the satiety is released for. One serving with 350 applied satiety
            // gives 1.3 × 10 + 350/70 × 60, which is 313.
            float seconds = Math.Min(1.3f, servingsToConsume * 3f) * 10f + appliedSat / 70f * 60f;

            foreach (var kv in totalSatByCategory)
            {
                float amount = kv.Value * servingsToConsume * avgTransition;
                byEntity.ReceiveSaturation(amount, kv.Key, seconds);
            }

            if (totalHealth != 0f)
            {
                EntityBehaviorHealth? health = byEntity.GetBehavior<EntityBehaviorHealth>();
                if (health != null)
                {
                    // Health is scaled by the servings eaten but not by freshness, and it is
                    // capped at MaxHealth.
                    float healthToApply = totalHealth * servingsToConsume;
                    health.Health = Math.Min(health.MaxHealth, health.Health + healthToApply);
                }
            }

            float newRemaining = totalServings - servingsToConsume;
            // The 0.001 threshold keeps float leftovers from leaving a can that is nearly empty
            // but never runs out. If the empty-can item cannot be found, the slot is cleared.
            if (newRemaining <= 0.001f)
            {
                Item? emptyCan = world.GetItem(new AssetLocation("gardario", "can-empty"));
                slot.Itemstack = emptyCan != null ? new ItemStack(emptyCan, 1) : null;
            }
            else
            {
                stack.Attributes.SetFloat("quantityServings", newRemaining);
            }
            slot.MarkDirty();
        }

        /// <summary>
        /// Replaces a preserved can with its matching opened can. All attributes are kept, the
        /// ingredients' perish clocks are restarted, and the opener takes one point of damage.
        /// </summary>
        private static void OpenCan(ItemSlot slot, EntityAgent byEntity, ItemSlot canOpenerSlot)
        {
            IWorldAccessor world = byEntity.World;
            string path = slot.Itemstack.Collectible.Code.Path;
            // The variant after the prefix is kept. For example, "can-preserved-meat" gives
            // "-meat" and becomes "can-opened-meat". The bare prefix gives an empty suffix.
            string suffix = path.Length > "can-preserved".Length ? path.Substring("can-preserved".Length) : "";
            string openedPath = "can-opened" + suffix;

            Item? opened = world.GetItem(new AssetLocation("gardario", openedPath));
            // If there is no opened variant under this code, nothing happens, so the can stays
            // sealed and the opener takes no damage.
            if (opened == null) return;

            ItemStack newStack = new ItemStack(opened, 1);
            // The attributes are cloned, so the new stack does not share its tree with the old
            // one.
            newStack.Attributes = slot.Itemstack.Attributes != null
                ? (TreeAttribute)slot.Itemstack.Attributes.Clone()
                : new TreeAttribute();

            // Remove manually-updated transitionstate on the can itself - let game re-calculate naturally
            newStack.Attributes.RemoveAttribute("transitionstate");

            // Reset sealed clock for each content item, preserving preservedTotalDays.
            if (newStack.Attributes["contents"] is TreeAttribute ct)
            {
                foreach (string key in ct.Keys)
                {
                    if (ct[key] is ItemstackAttribute isa)
                    {
                        ItemStack? stack = isa.value;
                        // Both the creation and last-update hours are set to now. The time spent
                        // sealed is then not counted again at normal speed, and perishing starts
                        // from the current time.
                        if (stack != null && stack.Attributes["transitionstate"] is ITreeAttribute sta)
                        {
                            sta.SetDouble("createdTotalHours", world.Calendar.TotalHours);
                            sta.SetDouble("lastUpdatedTotalHours", world.Calendar.TotalHours);
                        }
                    }
                }
            }

            IPlayer? p = (byEntity as EntityPlayer)?.Player;
            world.PlaySoundAt(CrankSound, byEntity.Pos.X, byEntity.Pos.Y + 1.5, byEntity.Pos.Z, p, true, 8f, 0.5f);

            // The opener is damaged before the slot is replaced.
            canOpenerSlot.Itemstack?.Collectible?.DamageItem(world, byEntity, canOpenerSlot, 1, true);
            slot.Itemstack = newStack;
            slot.MarkDirty();
        }

        /// <summary>
        /// Decides from the call stack whether the held name is being asked for by an inventory
        /// slot or hotbar view. It walks at most 34 frames above itself, nearest first. The first
        /// frame whose type name matches one of the lists wins. World holders such as shelves,
        /// ground storage, display cases and dropped items return false. GUI inventory, hotbar and
        /// slot-rendering types return true. It returns false when nothing matches or the stack
        /// runs out.
        /// </summary>
        private static bool IsInventoryTooltipCall()
        {
            for (int i = 1; i < 35; i++)
            {
                System.Reflection.MethodBase? m = new StackFrame(i).GetMethod();
                if (m == null) break;

                Type? t = m.DeclaringType;
                if (t == null) continue;
                string name = t.FullName ?? t.Name;

                // The world-holder names are tested before the GUI names in each frame, so a type
                // that matches both lists counts as a world holder.
                if (name.Contains("BlockEntityShelf") ||
                    name.Contains("BlockEntityGroundStorage") ||
                    name.Contains("BlockEntityDisplayCase") ||
                    name.Contains("EntityItem") ||
                    name.Contains("CollectibleBehaviorGroundStorable"))
                    return false;

                if (name.Contains("GuiElementItemSlot") ||
                    name.Contains("GuiDialogInventory") ||
                    (name.Contains("GuiDialog") && name.Contains("Inventory")) ||
                    name.Contains("HudHotbar") ||
                    (name.Contains("Hud") && name.Contains("Item")) ||
                    ((name.Contains("Vintagestory.Client") || name.Contains("Client")) && (name.Contains("Gui") || name.Contains("Hud")) && (name.Contains("Item") || name.Contains("Slot") || name.Contains("Inventory"))) ||
                    (name.Contains("ItemSlot") && (name.Contains("Tooltip") || name.Contains("Hover") || name.Contains("Render"))))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Adds the serving text in parentheses to the name, except where IsInventoryTooltipCall
        /// reports an inventory view. There any copy of that text is removed. The EndsWith check
        /// keeps the suffix from being added twice.
        /// </summary>
        public override string GetHeldItemName(ItemStack itemStack)
        {
            string baseName = base.GetHeldItemName(itemStack);
            string? suffix = ServingSuffix(itemStack);
            if (suffix == null) return baseName;
            string spaceParen = " (" + suffix + ")";
            bool stripOnly = IsInventoryTooltipCall();
            if (stripOnly)
            {
                if (baseName.EndsWith(spaceParen)) return baseName.Substring(0, baseName.Length - spaceParen.Length);
                return baseName.Replace(spaceParen, "");
            }
            if (baseName.EndsWith(spaceParen)) return baseName;
            return baseName + spaceParen;
        }

        /// <summary>
        /// Gives the label shown by holders that use IContainedCustomName: the name, the serving
        /// text and compact freshness info on one line. It returns an empty string when there is no
        /// stack or api is not set.
        /// </summary>
        public string? GetContainedInfo(ItemSlot inSlot)
        {
            ItemStack? stack = inSlot?.Itemstack;
            if (stack == null || api == null) return "";

            string name = base.GetHeldItemName(stack);
            string? suffix = ServingSuffix(stack);
            if (suffix != null)
            {
                name = name + " (" + suffix + ")";
            }

            // Perishable freshness (compact format)
            string perish = global::Vintagestory.GameContent.BlockEntityShelf.PerishableInfoCompact(api, inSlot, 0f, false)
                .Replace("\r\n", "").Replace("\n", "");

            if (!string.IsNullOrEmpty(perish)) return name + perish;
            return name;
        }

        /// <summary>
        /// Returns the (quantity) and item name overrides for the containing item (shelves, ground storage...).
        /// </summary>
        public string? GetContainedName(ItemSlot inSlot, int quantity)
        {
            ItemStack? stack = inSlot?.Itemstack;
            string name = stack != null ? base.GetHeldItemName(stack) : "";
            string? suffix = ServingSuffix(stack);
            if (suffix != null)
            {
                name = name + " (" + suffix + ")";
            }
            // A single item gives just the name. Otherwise the count comes first, for example "3x
            // " followed by the name.
            return quantity == 1 ? name : Lang.Get("{0}x {1}", quantity, name);
        }

        /// <summary>
        /// Gives the serving text, or null when there is no stack, the can is neither preserved nor
        /// opened, or no servings are left.
        /// </summary>
        private string? ServingSuffix(ItemStack? itemStack)
        {
            if (itemStack?.Attributes == null) return null;
            string path = itemStack.Collectible?.Code?.Path ?? "";
            bool isFilled = path.Contains("-preserved") || path.Contains("-opened");
            if (!isFilled) return null;

            float servings = itemStack.Attributes.GetFloat("quantityServings", 0f);
            if (servings <= 0) return null;

            // Rounding happens before the singular test, so 0.96 servings rounds to 1.0 and reads
            // "1 serving". 2.44 becomes "2.4 servings".
            double displayServings = Math.Round(servings, 1);
            string? mealName = itemStack.Attributes.GetString("mealName");
            if (mealName != null)
            {
                return displayServings == 1
                    ? Lang.Get("1 serving of {0}", mealName)
                    : Lang.Get("{0} servings of {1}", displayServings, mealName);
            }
            return displayServings == 1 ? Lang.Get("1 serving") : Lang.Get("{0} servings", displayServings);
        }

        /// <summary>
        /// Returns the perish speed modifier applying to the can's contents.
        /// </summary>
        private static float GetModifierForStack(ItemStack? stack)
        {
            string path = stack?.Collectible?.Code?.Path ?? "";
            return path.StartsWith("can-preserved") && ModSystemCannedGoodsConfig.PreservedMultiplier > 0f
                ? ModSystemCannedGoodsConfig.PreservedMultiplier : 1f;
        }

        /// <summary>
        /// Returns non-empty content stacks from can attributes, with world resolved.
        /// </summary>
        private static ItemStack?[] GetNonEmptyContentStacks(ItemStack canStack, IWorldAccessor world)
        {
            TreeAttribute? contents = canStack.Attributes["contents"] as TreeAttribute;
            // A can with no contents tree gives an empty array.
            if (contents == null) return System.Array.Empty<ItemStack>();

            System.Collections.Generic.List<ItemStack?> list = new System.Collections.Generic.List<ItemStack?>();
            foreach (string key in contents.Keys)
            {
                if (contents[key] is ItemstackAttribute isa)
                {
                    ItemStack? stack = isa.value;
                    if (stack != null) { stack.ResolveBlockOrItem(world); list.Add(stack); }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Adds can details under the base info. Preserved and opened cans get servings, nutrition
        /// facts and the canning date. Filled and sealed cans get an ingredient list.
        /// </summary>
        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            ItemStack? stack = inSlot?.Itemstack;
            if (stack?.Attributes == null) return;

            string path = stack.Collectible?.Code?.Path ?? "";
            bool isFilled = path.Contains("-filled");
            bool isSealed = path.Contains("-sealed");
            bool isPreserved = path.Contains("-preserved");
            bool isOpened = path.Contains("-opened");
            // Any other code path adds nothing beyond the base info.
            if (!isFilled && !isSealed && !isPreserved && !isOpened) return;

            float quantityServings = stack.Attributes.GetFloat("quantityServings", 0f);
            string? mealName = stack.Attributes.GetString("mealName");
            string? recipeCode = stack.Attributes.GetString("recipeCode");

            if ((isPreserved || isOpened) && quantityServings > 0)
            {
                double displayServings = Math.Round((double)quantityServings, 1);
                if (mealName != null)
                {
                    string key = displayServings == 1 ? "{0} serving of {1}" : "{0} servings of {1}";
                    dsc.AppendLine("- " + Lang.Get(key, displayServings, mealName));
                }
                else
                {
                    string key = displayServings == 1 ? "{0} serving" : "{0} servings";
                    dsc.AppendLine("- " + Lang.Get(key, displayServings));
                }
                dsc.AppendLine();
            }

            TreeAttribute? contentsAttr = stack.Attributes["contents"] as TreeAttribute;
            // Nutrition, the date and ingredients need both a contents tree and a recipe code.
            // Without either, only the servings line shows.
            if (contentsAttr == null || string.IsNullOrEmpty(recipeCode)) return;

            ItemStack[] contentStacks = ExtractContentsStacks(contentsAttr, world);

            if (isPreserved || isOpened)
            {
                string? factsLine = BuildNutritionFacts(world, inSlot!, contentStacks);
                if (!string.IsNullOrEmpty(factsLine))
                    dsc.AppendLine(factsLine.TrimEnd());

                // -1 marks a can with no canning date, and then no date line is shown.
                double cannedDays = stack.Attributes.GetDouble("preservedTotalDays", -1);
                if (cannedDays >= 0)
                {
                    IGameCalendar cal = world.Calendar;
                    int dpy = cal.DaysPerYear;
                    int dpm = cal.DaysPerMonth;
                    // Day number to calendar date. With 120 days per year and 10 per month, day
                    // 250 gives year 2, day of year 10, month index 1, day 1.
                    int day = (int)cannedDays;
                    int dayYear = day / dpy;
                    int dayOfYear = day % dpy;
                    int month = dayOfYear / dpm;
                    int dayInMonth = (dayOfYear % dpm) + 1;
                    string[] monthNames = { "January","February","March","April","May","June","July","August","September","October","November","December" };
                    // The month index is taken modulo 12, so calendars with more months still pick
                    // a name from the twelve-name table.
                    string monthName = Lang.Get("month-" + monthNames[month % 12]);
                    dsc.AppendLine(Lang.Get("gardario:cannedOn", dayInMonth, monthName, dayYear));
                }
            }
            else
            {
                // Partial can showing serving count
                if (quantityServings > 0)
                {
                    double displayServings = Math.Round((double)quantityServings, 1);
                    dsc.AppendLine();
                    if (mealName != null)
                    {
                        dsc.AppendLine(Lang.Get(displayServings == 1 ? "{0} serving of {1}" : "{0} servings of {1}", displayServings, mealName));
                    }
                }

                dsc.AppendLine(Lang.Get("Ingredients:"));
                foreach (ItemStack ingr in contentStacks)
                {
                    if (ingr == null) continue;
                    if (ingr.Collectible?.IsLiquid() == true)
                    {
                        var props = BlockLiquidContainerBase.GetContainableProps(ingr);
                        float itemsPerLitre = props?.ItemsPerLitre ?? 1f;
                        // Liquid amounts are shown in litres. 500 items at 100 per litre shows 5L.
                        // A non-positive ItemsPerLitre shows 0.
                        float litres = itemsPerLitre > 0 ? ingr.StackSize / itemsPerLitre : 0f;
                        dsc.AppendLine($"• {ingr.GetName()} {litres:0.#}L");
                    }
                    else
                    {
                        dsc.AppendLine($"• {ingr.GetName()} x{ingr.StackSize}");
                    }
                }
            }
        }

        /// <summary>
        /// Sums satiety per category and health for one full serving. It returns null when no
        /// ingredient has nutrition properties. Unlike EatFromCan, freshness is not applied here.
        /// </summary>
        private static string? BuildNutritionFacts(IWorldAccessor world, ItemSlot inSlot, ItemStack[] contentStacks)
        {
            System.Collections.Generic.Dictionary<EnumFoodCategory, float> totalSatByCategory = new System.Collections.Generic.Dictionary<EnumFoodCategory, float>();
            float totalHealth = 0f;
            for (int i = 0; i < contentStacks.Length; i++)
            {
                ItemStack? ingr = contentStacks[i];
                if (ingr == null) continue;
                FoodNutritionProperties? props = BlockMeal.GetIngredientStackNutritionProperties(world, ingr, null);
                if (props != null)
                {
                    totalSatByCategory.TryGetValue(props.FoodCategory, out float current);
                    totalSatByCategory[props.FoodCategory] = current + props.Satiety;
                    totalHealth += props.Health;
                }
            }
            if (totalSatByCategory.Count == 0 && totalHealth == 0) return null;

            StringBuilder factsLine = new StringBuilder();
            factsLine.AppendLine(Lang.Get("Nutrition Facts"));
            foreach (var kv in totalSatByCategory)
            {
                // Satiety is rounded to whole numbers, and the category name comes from the
                // lowercase enum name.
                factsLine.AppendLine(Lang.Get("nutrition-facts-line-satiety", Lang.Get("foodcategory-" + kv.Key.ToString().ToLowerInvariant()), Math.Round(kv.Value)));
            }
            // A plus sign is added for positive health. Negative values keep their own minus sign.
            if (totalHealth != 0) factsLine.AppendLine($"- {Lang.Get("Health: {0}{1} hp", totalHealth > 0 ? "+" : "", totalHealth)}");

            return factsLine.ToString();
        }

        /// <summary>
        /// Each stack is cloned and then resolved, so callers can read or change the results
        /// without touching the can's stored attributes. Entries that are not stacks, or that are
        /// null, are skipped.
        /// </summary>
        private static ItemStack[] ExtractContentsStacks(ITreeAttribute contentsAttr, IWorldAccessor world)
        {
            System.Collections.Generic.List<ItemStack> list = new System.Collections.Generic.List<ItemStack>();
            foreach (var kv in contentsAttr)
            {
                ItemstackAttribute? isa = kv.Value as ItemstackAttribute;
                if (isa?.value != null)
                {
                    ItemStack stack = isa.value.Clone();
                    stack.ResolveBlockOrItem(world);
                    list.Add(stack);
                }
            }
            return list.ToArray();
        }

        // --- Opening/eating interaction state ---
        private const float OpenSeconds = 3f;
        /// <summary>
        /// There is a single sound handle on the item object. OnHeldInteractStep creates it, and
        /// OnHeldInteractCancel or the client side of OnHeldInteractStop stops and disposes it.
        /// </summary>
        private ILoadedSound? _openingSound;
        /// <summary>
        /// How long use must be held to eat. OnHeldInteractStop allows 0.1 seconds less.
        /// </summary>
        private const float EatSeconds = 2f;
        /// <summary>
        /// How long the crank loop waits after opening starts before it begins.
        /// </summary>
        private const float SoundDelaySeconds = 0.5f;
    }
}
