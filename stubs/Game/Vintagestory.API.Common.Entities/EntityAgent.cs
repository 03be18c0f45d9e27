// Plain stand-in for the game's living entities, the player entity, item entities and damage.
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumDamageSource { Block, Player, Fall, Drown, Revive, Void, Explosion, Suicide, Internal, Entity, Weather, Unknown }
    public enum EnumDamageType { Gravity, Fire, BluntAttack, SlashingAttack, PiercingAttack, Suffocation, Heal, Poison, Hunger, Crushing, Frost, Electricity, Heat, Injury, Acid }

    public class DamageSource
    {
        public EnumDamageSource Source;
        public EnumDamageType Type;
        public Entities.Entity SourceEntity;
        public Entities.Entity CauseEntity;
        public Block SourceBlock;
        public Vec3d SourcePos;
        public int DamageTier;
        public float KnockbackStrength = 1;
        public Entities.Entity GetCauseEntity() => CauseEntity ?? SourceEntity;
    }

    public class EntityControls
    {
        public bool CtrlKey, Sneak, Sprint, Jump, Forward, Backward, Left, Right, FloorSitting, RightMouseDown, LeftMouseDown;
        public bool TriesToMove => Forward || Backward || Left || Right;
        /// <summary>The stand-in's player has no separate shift key: sneaking holds it.</summary>
        public bool ShiftKey { get => Sneak; set => Sneak = value; }
        public EnumHandInteract HandUse;
        public Vec3d WalkVector = new Vec3d();
        public bool IsClimbing;
    }

    public enum EnumHandInteract { None, BlockInteract, HeldItemInteract, HeldItemAttack }

    public class EntityAgent : Entities.Entity
    {
        public EntityControls Controls = new EntityControls();
        public IMountableSeat MountedOn;
        public AnimationMetaData curMountedAnim;
        public virtual bool TryMount(IMountableSeat onmount) { MountedOn = onmount; onmount.DidMount(this); return true; }
        public virtual bool TryUnmount() { var seat = MountedOn; MountedOn = null; seat?.DidUnmount(this); return seat != null; }
        /// <summary>
        /// Controls and ServerControls are the same object in this stub, unlike the game, which
        /// keeps a separate set for the controls the server received.
        /// </summary>
        public EntityControls ServerControls => Controls;
        public virtual ItemSlot RightHandItemSlot { get; set; }
        public virtual ItemSlot LeftHandItemSlot { get; set; }
        public virtual ItemSlot ActiveHandItemSlot => RightHandItemSlot;
        /// <summary>
        /// The stub adds the amount straight to the "currentsaturation" watched attribute and
        /// ignores the food category, delay and multiplier, with no cap. The game hands saturation
        /// to the entity's behaviours, and its hunger behaviour limits it to the maximum.
        /// </summary>
        public virtual void ReceiveSaturation(float saturation, EnumFoodCategory foodCat = EnumFoodCategory.Unknown, float saturationLossDelay = 10, float nutritionGainMultiplier = 1)
        {
            var t = WatchedAttributes.GetOrAddTreeAttribute("hunger");
            t.SetFloat("currentsaturation", t.GetFloat("currentsaturation") + saturation);
        }
        public virtual bool TryGiveItemStack(ItemStack itemstack) => false;
    }

    public class EntityItem : Entities.Entity
    {
        /// <summary>Swims while its block is a liquid; the stack perishes (on the server), then its collectible idles on the ground.</summary>
        public override void OnGameTick(float dt)
        {
            base.OnGameTick(dt);
            Swimming = FeetInLiquid = World.BlockAccessor.GetBlock(Pos.AsBlockPos).IsLiquid();
            if (Alive && World.Side == EnumAppSide.Server) Itemstack?.Collectible?.UpdateAndGetTransitionStates(World, Slot);
            if (Alive) Itemstack?.Collectible?.OnGroundIdle(this);
        }
        public ItemSlot Slot;
        public ItemStack Itemstack { get => Slot?.Itemstack; set { Slot ??= new ItemSlot(null); Slot.Itemstack = value; } }
        public long itemSpawnedMilliseconds;
        /// <summary>A dropped item is not an entity that can be hit or interacted with.</summary>
        public override bool IsInteractable => false;
        public void MarkShapeModified() { }
    }

    public class EntityPlayer : EntityAgent
    {
        public string PlayerUID;
        public float BodyYawServer;
        public IPlayer Player => World?.PlayerByUid(PlayerUID);
        public Vec3d CameraPos => Pos.XYZ.Add(LocalEyePos);
        public virtual bool IsEyesSubmerged() => Swimming;
        public override ItemSlot RightHandItemSlot { get => Player?.InventoryManager?.ActiveHotbarSlot; set { } }
        public override ItemSlot LeftHandItemSlot { get => Player?.InventoryManager?.OffhandHotbarSlot; set { } }
        public override bool TryGiveItemStack(ItemStack itemstack) => Player?.InventoryManager.TryGiveItemstack(itemstack) ?? false;
    }

    public static class EntityExtensions
    {
        public static EntityPlayer GetEntityPlayer(this Entities.Entity e) => e as EntityPlayer;
    }
}
