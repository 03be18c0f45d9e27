// Plain stand-in for the game's collectibles: CollectibleObject, Block, Item, ItemStack and behaviours.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumItemClass { Block, Item }
    public enum EnumHandHandling { NotHandled, Handled, PreventDefault, PreventDefaultAction, PreventDefaultAnimation }
    public enum EnumHandling { PassThrough, Handled, PreventDefault, PreventSubsequent }
    public enum EnumHand { Left, Right }
    public enum EnumItemUseCancelReason { ReleasedMouse, Death, ChangeSlot, MovedAway, Destroyed, Dropped }
    public enum EnumMergePriority { AutoMerge, ConfirmedMerge, DirectMerge }

    public abstract class RegistryObject
    {
        public AssetLocation Code;
        public string Class;
        public Dictionary<string, string> Variant = new Dictionary<string, string>();
        public string FirstCodePart(int partsOffset = 0) { var p = Code?.Path.Split('-'); return p == null || partsOffset >= p.Length ? null : p[partsOffset]; }
        public string LastCodePart(int posFromRight = 0) { var p = Code?.Path.Split('-'); return p == null || posFromRight >= p.Length ? null : p[p.Length - 1 - posFromRight]; }
        public AssetLocation CodeWithVariant(string type, string value)
        {
            var v = new Dictionary<string, string>(Variant) { [type] = value };
            return new AssetLocation(Code.Domain, string.Join("-", new[] { Code.Path.Split('-')[0] }.Concat(v.Values)));
        }
        public AssetLocation CodeWithParts(params string[] parts)
        {
            var p = Code.Path.Split('-');
            var n = p.Take(p.Length - parts.Length).Concat(parts);
            return new AssetLocation(Code.Domain, string.Join("-", n));
        }
        public AssetLocation CodeWithPath(string path) => new AssetLocation(Code.Domain, path);
        public bool WildCardMatch(string wildcard) => new AssetLocation(wildcard).WildCardMatch(Code) || (!wildcard.Contains(':') && new AssetLocation(Code.Domain, wildcard).WildCardMatch(Code));
    }

    public class CollectibleObject : RegistryObject
    {
        public int Id;
        public ICoreAPI api;
        public JsonObject Attributes;
        public int MaxStackSize = 64;
        public int Durability;
        public int ToolTier;
        public float SatMult = 1;
        public int MaterialDensity = 2000;
        public string[] CreativeInventoryTabs;
        public CollectibleBehavior[] CollectibleBehaviors = new CollectibleBehavior[0];
        public virtual EnumItemClass ItemClass => EnumItemClass.Item;
        public virtual bool IsMissing => false;
        public CombustibleProperties CombustibleProps;
        public EnumTool? Tool;
        public virtual CombustibleProperties GetCombustibleProperties(IWorldAccessor world, ItemStack stack, BlockPos pos) => CombustibleProps;
        public T GetCollectibleInterface<T>() where T : class => this as T ?? CollectibleBehaviors.OfType<T>().FirstOrDefault();
        public FoodNutritionProperties NutritionProps;
        public TransitionableProperties[] TransitionableProps;
        public Dictionary<string, float> StorageFlagsDummy;
        public EnumItemStorageFlags StorageFlags = EnumItemStorageFlags.General;

        public virtual void OnLoaded(ICoreAPI api) { this.api = api; foreach (var b in CollectibleBehaviors) b.OnLoaded(api); }
        public virtual void OnUnloaded(ICoreAPI api) { }
        public virtual string GetHeldItemName(ItemStack itemStack) => Vintagestory.API.Config.Lang.GetMatching(Code?.Domain + ":" + (ItemClass == EnumItemClass.Block ? "block-" : "item-") + Code?.Path);
        /// <summary>
        /// Only the durability line and the behaviors' lines are written in this stub; the game's
        /// collectible also lists further details here, such as nutrition, temperature and
        /// combustion data.
        /// </summary>
        public virtual void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            int maxDurability = GetMaxDurability(inSlot.Itemstack);
            if (maxDurability > 1) dsc.AppendLine(Vintagestory.API.Config.Lang.Get("Durability: {0} / {1}", GetRemainingDurability(inSlot.Itemstack), maxDurability));
            foreach (var b in CollectibleBehaviors) b.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        }
        public virtual int GetMaxDurability(ItemStack itemstack) => Durability;
        public virtual bool ShouldDisplayItemDamage(ItemStack itemstack) => GetMaxDurability(itemstack) > 1;
        /// <summary>
        /// Always 1 in this stub, whatever the block, tool or player; the game derives the speed
        /// from the collectible's mining speeds for the block's material.
        /// </summary>
        public virtual float GetMiningSpeed(IItemStack itemstack, BlockSelection blockSel, Block block, IPlayer forPlayer) => 1f;
        public virtual int GetRemainingDurability(ItemStack itemstack) => itemstack.Attributes.GetInt("durability", GetMaxDurability(itemstack));
        public virtual void DamageItem(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, int amount = 1, bool damageChiselTool = true)
        {
            if (itemslot?.Itemstack == null) return;
            int left = GetRemainingDurability(itemslot.Itemstack) - amount;
            itemslot.Itemstack.Attributes.SetInt("durability", Math.Max(0, left));
            if (left <= 0) itemslot.Itemstack = null;
            itemslot.MarkDirty();
        }
        public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            foreach (var b in CollectibleBehaviors)
            {
                var h = EnumHandling.PassThrough;
                b.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling, ref h);
                if (h == EnumHandling.PreventSubsequent) break;
            }
        }
        public virtual bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            bool result = true;
            foreach (var b in CollectibleBehaviors)
            {
                var h = EnumHandling.PassThrough;
                bool r = b.OnHeldInteractStep(secondsUsed, slot, byEntity, blockSel, entitySel, ref h);
                if (h != EnumHandling.PassThrough) result &= r;
                if (h == EnumHandling.PreventSubsequent) break;
            }
            return result;
        }
        public virtual void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            foreach (var b in CollectibleBehaviors)
            {
                var h = EnumHandling.PassThrough;
                b.OnHeldInteractStop(secondsUsed, slot, byEntity, blockSel, entitySel, ref h);
                if (h == EnumHandling.PreventSubsequent) break;
            }
        }
        /// <summary>
        /// Returns true without asking any behavior, unlike the game's collectible, which passes
        /// the cancel to each behavior in turn.
        /// </summary>
        public virtual bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason) => true;
        public virtual void OnHeldIdle(ItemSlot slot, EntityAgent byEntity) { }
        /// <summary>
        /// Empty in this stub; the game's collectible lets each of its behaviors handle the drop.
        /// </summary>
        public virtual void OnHeldDropped(IWorldAccessor world, IPlayer byPlayer, ItemSlot slot, int quantity, ref EnumHandling handling) { }
        public virtual void OnGroundIdle(EntityItem entityItem) { }
        public virtual void OnCollected(ItemStack stack, Entity entity) { }
        public virtual void OnModifiedInInventorySlot(IWorldAccessor world, ItemSlot slot, ItemStack extractedStack = null) { }
        public virtual void OnCreatedByCrafting(ItemSlot[] allInputslots, ItemSlot outputSlot, IRecipeBase byRecipe) { }
        public virtual string GetHeldTpIdleAnimation(ItemSlot activeHotbarSlot, Entity forEntity, EnumHand hand) => null;
        public virtual WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot) => new WorldInteraction[0];
        public virtual void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo) { }
        /// <summary>Advances the stack's "transitionstate" tree (freshHours, transitionHours, transitionedHours per
        /// transitionable property) by the calendar hours since its last update, at the slot's rate.</summary>
        public virtual TransitionState[] UpdateAndGetTransitionStates(IWorldAccessor world, ItemSlot inSlot)
        {
            var stack = inSlot?.Itemstack;
            if (stack == null || TransitionableProps == null || TransitionableProps.Length == 0) return null;
            var t = stack.Attributes.GetOrAddTreeAttribute("transitionstate");
            double now = world.Calendar.TotalHours;
            int n = TransitionableProps.Length;
            float[] Arr(string key, Func<int, float> init)
            {
                if (t[key] is FloatArrayAttribute a && a.value?.Length == n) return a.value;
                var v = Enumerable.Range(0, n).Select(init).ToArray(); t[key] = new FloatArrayAttribute(v); return v;
            }
            if (!t.HasAttribute("createdTotalHours")) { t.SetDouble("createdTotalHours", now); t.SetDouble("lastUpdatedTotalHours", now); }
            // Each stack starts from the property's avg hours in this stub; the game draws
            // per-stack fresh and transition hours with the NatFloat's random spread.
            var fresh = Arr("freshHours", i => TransitionableProps[i].FreshHours.avg);
            var trans = Arr("transitionHours", i => TransitionableProps[i].TransitionHours.avg);
            var done = Arr("transitionedHours", i => 0);
            float hours = (float)(now - t.GetDouble("lastUpdatedTotalHours", now));
            t.SetDouble("lastUpdatedTotalHours", now);
            var states = new TransitionState[n];
            for (int i = 0; i < n; i++)
            {
                var p = TransitionableProps[i];
                done[i] += hours * GetTransitionRateMul(world, inSlot, p.Type);
                float level = Math.Max(0, done[i] - fresh[i]) / Math.Max(0.001f, trans[i]);
                states[i] = new TransitionState { Props = p, FreshHours = fresh[i], TransitionHours = trans[i], TransitionedHours = done[i], FreshHoursLeft = Math.Max(0, fresh[i] - done[i]), TransitionLevel = Math.Min(1, level) };
                if (level >= 1 && world.Side == EnumAppSide.Server) { inSlot.Itemstack = OnTransitionNow(inSlot, p); inSlot.MarkDirty(); if (inSlot.Itemstack != stack) break; }
            }
            return states;
        }
        public TransitionState UpdateAndGetTransitionState(IWorldAccessor world, ItemSlot inSlot, EnumTransitionType type) =>
            UpdateAndGetTransitionStates(world, inSlot)?.FirstOrDefault(s => s.Props.Type == type);
        public virtual ItemStack OnTransitionNow(ItemSlot slot, TransitionableProperties props)
        {
            if (props.TransitionedStack == null || !props.TransitionedStack.Resolve(api.World, "transition")) return null;
            var s = props.TransitionedStack.ResolvedItemstack.Clone();
            s.StackSize = Math.Max(1, (int)(slot.Itemstack.StackSize * props.TransitionRatio));
            return s;
        }
        public virtual float GetTransitionRateMul(IWorldAccessor world, ItemSlot inSlot, EnumTransitionType transType) =>
            inSlot.Inventory?.GetTransitionSpeedMul(transType, inSlot.Itemstack) ?? 1;
        public virtual void AppendPerishableInfoText(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, TransitionState state, bool nowSpoiling)
        {
            if (state.TransitionLevel > 0) dsc.AppendLine(Vintagestory.API.Config.Lang.Get("{0}% spoiled", (int)Math.Round(state.TransitionLevel * 100)));
            else dsc.AppendLine(Vintagestory.API.Config.Lang.Get("Fresh for {0} hours", (int)state.FreshHoursLeft));
        }
        public virtual bool IsLiquid() => Attributes?["waterTightContainerProps"].Exists == true;
        public virtual EnumItemStorageFlags GetStorageFlags(ItemStack itemstack) => StorageFlags;
        public static bool IsEmptyBackPack(ItemStack itemstack)
        {
            var slots = itemstack?.Attributes.GetTreeAttribute("backpack")?.GetTreeAttribute("slots");
            return slots == null || slots.Values.All(v => v?.GetValue() == null);
        }
        public virtual FoodNutritionProperties GetNutritionProperties(IWorldAccessor world, ItemStack itemstack, Entity forEntity) => NutritionProps;
        /// <summary>The stored temperature, cooled by its "cooldownSpeed" (degrees per game hour) since it was set.</summary>
        public virtual float GetTemperature(IWorldAccessor world, ItemStack itemstack)
        {
            var t = itemstack?.Attributes.GetTreeAttribute("temperature");
            if (t == null) return 20;
            double hours = (world?.Calendar?.TotalHours ?? 0) - t.GetDouble("temperatureLastUpdate");
            return Math.Max(20, t.GetFloat("temperature", 20) - (float)hours * t.GetFloat("cooldownSpeed", 90));
        }
        /// <summary>
        /// delayCooldown is ignored in this stub, so cooling starts at once; in the game a rise in
        /// temperature puts off cooling for a short while.
        /// </summary>
        public virtual void SetTemperature(IWorldAccessor world, ItemStack itemstack, float temperature, bool delayCooldown = true)
        {
            var t = itemstack.Attributes.GetOrAddTreeAttribute("temperature");
            t.SetFloat("temperature", temperature);
            t.SetDouble("temperatureLastUpdate", world?.Calendar?.TotalHours ?? 0);
        }
        /// <summary>Same collectible and the same attributes, the top-level keys named left out.</summary>
        public virtual bool Equals(ItemStack thisStack, ItemStack otherStack, params string[] ignoreAttributeSubTrees) =>
            otherStack != null && thisStack.Collectible == otherStack.Collectible && SameAttributes(thisStack.Attributes, otherStack.Attributes, ignoreAttributeSubTrees);
        static bool SameAttributes(ITreeAttribute a, ITreeAttribute b, string[] ignore) =>
            a.Keys.Union(b.Keys).Where(k => ignore == null || !ignore.Contains(k)).All(k => SameValue(a[k]?.GetValue(), b[k]?.GetValue()));
        static bool SameValue(object x, object y) => x switch
        {
            ITreeAttribute tx => y is ITreeAttribute ty && SameAttributes(tx, ty, null),
            ItemStack sx => y is ItemStack sy && sx.StackSize == sy.StackSize && sx.Collectible.Equals(sx, sy),
            System.Collections.IEnumerable ex when x is not string => y is System.Collections.IEnumerable ey && ex.Cast<object>().SequenceEqual(ey.Cast<object>()),
            _ => object.Equals(x, y)
        };
        /// <summary>
        /// Returns all the free room left in the sink stack, not capped by the source stack's size
        /// as in the game.
        /// </summary>
        public virtual int GetMergableQuantity(ItemStack sinkStack, ItemStack sourceStack, EnumMergePriority priority) =>
            Equals(sinkStack, sourceStack, Vintagestory.API.Config.GlobalConstants.IgnoredStackAttributes) ? Math.Max(0, MaxStackSize - sinkStack.StackSize) : 0;
        public T GetCollectibleBehavior<T>(bool withInheritance = false) where T : CollectibleBehavior =>
            (T)CollectibleBehaviors.FirstOrDefault(b => withInheritance ? b is T : b.GetType() == typeof(T)) ?? (T)CollectibleBehaviors.FirstOrDefault(b => b is T);
        public bool HasBehavior<T>(bool withInheritance = false) where T : CollectibleBehavior => GetCollectibleBehavior<T>(withInheritance) != null;
        public T GetBehavior<T>() where T : CollectibleBehavior => (T)CollectibleBehaviors.FirstOrDefault(b => b is T);
        public bool HasBehavior(string code) => CollectibleBehaviors.Any(b => b.GetType().Name.Contains(code));
        public override string ToString() => Code?.ToString();
    }

    public class Item : CollectibleObject
    {
        public int ItemId { get => Id; set => Id = value; }
        public override EnumItemClass ItemClass => EnumItemClass.Item;
        public Dictionary<string, CompositeTexture> Textures = new Dictionary<string, CompositeTexture>();
    }

    public abstract class CollectibleBehavior
    {
        public CollectibleObject collObj;
        public JsonObject propertiesAtString;
        protected CollectibleBehavior(CollectibleObject collObj) { this.collObj = collObj; }
        public virtual void Initialize(JsonObject properties) { propertiesAtString = properties; }
        public virtual void OnLoaded(ICoreAPI api) { }
        public virtual void OnUnloaded(ICoreAPI api) { }
        public virtual void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo) { }
        public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling, ref EnumHandling handling) { }
        public virtual bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling) => true;
        public virtual void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling) { }
        public virtual bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason, ref EnumHandling handled) => true;
        public virtual void OnHeldDropped(IWorldAccessor world, IPlayer byPlayer, ItemSlot slot, int quantity, ref EnumHandling handling) { }
        public virtual WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot, ref EnumHandling handling) => new WorldInteraction[0];
    }

    public class ItemStack : IItemStack
    {
        public EnumItemClass Class;
        public int Id;
        public int StackSize;
        public ITreeAttribute Attributes = new TreeAttribute();
        public ITreeAttribute TempAttributes = new TreeAttribute();
        public CollectibleObject Collectible;
        public ItemStack() { }
        public ItemStack(CollectibleObject collectible, int stacksize = 1)
        {
            Collectible = collectible; StackSize = stacksize;
            Class = collectible?.ItemClass ?? EnumItemClass.Item; Id = collectible?.Id ?? 0;
        }
        public ItemStack(Block block, int stacksize = 1) : this((CollectibleObject)block, stacksize) { }
        public ItemStack(Item item, int stacksize = 1) : this((CollectibleObject)item, stacksize) { }
        public Block Block => Collectible as Block;
        public Item Item => Collectible as Item;
        public JsonObject ItemAttributes => Collectible?.Attributes;
        public string GetName() => Collectible?.GetHeldItemName(this);
        public ItemStack Clone()
        {
            var s = new ItemStack(Collectible, StackSize) { Attributes = Attributes.Clone() };
            return s;
        }
        public ItemStack GetEmptyClone() { var s = Clone(); s.StackSize = 0; return s; }
        public bool Equals(IWorldAccessor world, ItemStack sourceStack, params string[] ignoreAttributeSubTrees) =>
            Collectible?.Equals(this, sourceStack, ignoreAttributeSubTrees) ?? false;
        /// <summary>
        /// Only the collectible is compared in this stub; the game's check also takes the stacks'
        /// attributes into account.
        /// </summary>
        public bool Satisfies(ItemStack other) => other != null && other.Collectible == Collectible;
        public bool ResolveBlockOrItem(IWorldAccessor world)
        {
            // Resolved against the given world, so a stack mirrored to the client holds the client's collectible.
            var c = world == null ? null : Class == EnumItemClass.Block ? world.GetBlock(Id) : (CollectibleObject)world.GetItem(Id);
            if (c != null) Collectible = c;
            return Collectible != null;
        }
        public override string ToString() => $"{StackSize}x {Collectible?.Code}";
    }

    public class JsonItemStack
    {
        public EnumItemClass Type;
        public AssetLocation Code;
        public int StackSize = 1;
        public ItemStack ResolvedItemstack;
        /// <summary>
        /// sourceForErrorLogging and printWarningOnError are ignored in this stub, so an unknown
        /// code only returns false; the game logs a warning naming the source in that case.
        /// </summary>
        public bool Resolve(IWorldAccessor world, string sourceForErrorLogging, bool printWarningOnError = true)
        {
            CollectibleObject c = Type == EnumItemClass.Block ? world.GetBlock(Code) : world.GetItem(Code);
            if (c == null) return false;
            ResolvedItemstack = new ItemStack(c, StackSize);
            return true;
        }
    }

    public class CombustibleProperties
    {
        public int BurnTemperature;
        public float BurnDuration;
        public int MeltingPoint;
        public float MeltingDuration;
        public int MaxTemperature;
        public JsonItemStack SmeltedStack;
        public int SmeltedRatio = 1;
        public EnumSmeltType SmeltingType;
        public bool RequiresContainer = true;
    }

    public enum EnumFoodCategory { NoNutrition = -1, Fruit, Vegetable, Protein, Grain, Dairy, Unknown }

    public class FoodNutritionProperties
    {
        public EnumFoodCategory FoodCategory;
        public float Satiety;
        public float Health;
        public float Intoxication;
        public JsonItemStack EatenStack;
        public FoodNutritionProperties Clone() => (FoodNutritionProperties)MemberwiseClone();
    }

    public enum EnumTransitionType { Perish, Dry, Burn, Cure, Convert, Ripen, Melt, Harden }

    public class TransitionableProperties
    {
        public EnumTransitionType Type;
        public NatFloat FreshHours = NatFloat.Zero;
        public NatFloat TransitionHours = NatFloat.Zero;
        public JsonItemStack TransitionedStack;
        public float TransitionRatio = 1;
    }

    public class TransitionState
    {
        public TransitionableProperties Props;
        public float FreshHoursLeft;
        public float TransitionLevel;
        public float TransitionedHours;
        public float TransitionHours;
        public float FreshHours;
    }

    public class NatFloat
    {
        public float avg, var;
        public static NatFloat Zero => new NatFloat(0, 0);
        public static NatFloat One => new NatFloat(1, 0);
        public NatFloat(float averagevalue, float variance) { avg = averagevalue; var = variance; }
        public static NatFloat createUniform(float averagevalue, float variance) => new NatFloat(averagevalue, variance);
        public float nextFloat() => avg + var * (float)(Random.Shared.NextDouble() * 2 - 1);
    }

    [Flags]
    public enum EnumItemStorageFlags { General = 1, Backpack = 2, Metallurgy = 4, Jewellery = 8, Alchemy = 16, Agriculture = 32, Currency = 64, Outfit = 128, Offhand = 256, Arrow = 512, Skill = 1024, Custom1 = 2048 }

    public interface IRecipeBase { AssetLocation Name { get; } }

    public class WorldInteraction
    {
        public string ActionLangCode;
        public EnumMouseButton MouseButton;
        public string HotKeyCode;
        public string[] HotKeyCodes;
        public ItemStack[] Itemstacks;
        public bool RequireFreeHand;
    }

    public enum EnumMouseButton { Left, Middle, Right, Button4, Button5, None = 255 }
}
