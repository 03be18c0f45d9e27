// Plain stand-in for the game's entities: positions, behaviours, watched attributes, stats.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumDespawnReason { Death, Combusted, OutOfRange, PickedUp, Unload, Disconnect, Expire, Removed }
}

namespace Vintagestory.API.Common.Entities
{
    public enum EnumEntityState { Active, Inactive, Despawned }

    public class EntityPos
    {
        public double DimensionYAdjustment => Dimension * 32768.0;
        public double X, Y, Z;
        public float Yaw, Pitch, Roll;
        public int Dimension;
        public float HeadYaw, HeadPitch;
        public Vec3d Motion = new Vec3d();
        public EntityPos() { }
        public EntityPos(double x, double y, double z) { X = x; Y = y; Z = z; }
        public EntityPos(double x, double y, double z, float heading, float pitch, float roll) : this(x, y, z) { Yaw = heading; Pitch = pitch; Roll = roll; }
        public Vec3d XYZ => new Vec3d(X, Y, Z);
        public Vec3f XYZFloat => new Vec3f((float)X, (float)Y, (float)Z);
        public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z), Dimension);
        /// <summary>
        /// Ignores Dimension, unlike the game, which adds Dimension * 32768 to Y; in dimension 0
        /// both give (int)Y.
        /// </summary>
        public int InternalY => (int)Y;
        public EntityPos SetPos(double x, double y, double z) { X = x; Y = y; Z = z; return this; }
        public EntityPos SetPos(Vec3d p) => SetPos(p.X, p.Y, p.Z);
        public void SetFrom(EntityPos p) { X = p.X; Y = p.Y; Z = p.Z; Yaw = p.Yaw; Pitch = p.Pitch; Roll = p.Roll; Dimension = p.Dimension; Motion = p.Motion.Clone(); }
        public EntityPos Copy() => new EntityPos(X, Y, Z) { Yaw = Yaw, Pitch = Pitch, Roll = Roll, Dimension = Dimension, Motion = Motion.Clone() };
        public double DistanceTo(Vec3d p) => XYZ.DistanceTo(p);
        public double DistanceTo(EntityPos p) => XYZ.DistanceTo(p.XYZ);
        public static Vec3f GetViewVector(float pitch, float yaw) => new Vec3f((float)(-Math.Sin(yaw) * Math.Cos(pitch)), (float)-Math.Sin(pitch), (float)(-Math.Cos(yaw) * Math.Cos(pitch)));
        public Vec3d GetViewVector() => new Vec3d(-Math.Sin(Yaw) * Math.Cos(Pitch), -Math.Sin(Pitch), -Math.Cos(Yaw) * Math.Cos(Pitch));
    }

    public class EntityProperties
    {
        public AssetLocation Code;
        public string Class;
        public JsonObject Attributes;
        public List<JsonObject> BehaviorsAsJsonObj = new List<JsonObject>();
        public EntityClientProperties Client = new EntityClientProperties();
        public float Weight = 25;
        public EntityProperties Clone() => (EntityProperties)MemberwiseClone();
    }

    /// <summary>Kept in the entity's watched attributes (tree "stats": category, code, {value, persistent}), so they reach the client.</summary>
    public class EntityStats : IEnumerable<KeyValuePair<string, EntityFloatStats>>
    {
        readonly ITreeAttribute watched;
        public EntityStats(ITreeAttribute watched) { this.watched = watched; }
        ITreeAttribute Category(string category) => watched.GetOrAddTreeAttribute("stats").GetOrAddTreeAttribute(category);
        public EntityFloatStats this[string category]
        {
            get
            {
                var s = new EntityFloatStats();
                foreach (var kv in watched.GetTreeAttribute("stats")?.GetTreeAttribute(category) ?? new TreeAttribute())
                    if (kv.Value is ITreeAttribute t) s.ValuesByKey[kv.Key] = new EntityStat<float> { Value = t.GetFloat("value"), Persistent = t.GetBool("persistent") };
                return s;
            }
        }
        public EntityStats Set(string category, string code, float value, bool persistent = false) { var t = Category(category).GetOrAddTreeAttribute(code); t.SetFloat("value", value); t.SetBool("persistent", persistent); return this; }
        public EntityStats Remove(string category, string code) { Category(category).RemoveAttribute(code); return this; }
        public float GetBlended(string category) => this[category].GetBlended();
        public IEnumerator<KeyValuePair<string, EntityFloatStats>> GetEnumerator() => (watched.GetTreeAttribute("stats")?.Keys ?? Array.Empty<string>()).Select(c => new KeyValuePair<string, EntityFloatStats>(c, this[c])).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Entity
    {
        /// <summary>The world's next entity id; the save data keeps it (Universe.SaveFile).</summary>
        internal static long nextId = 1;
        /// <summary>
        /// Ids come from a static counter when the object is constructed, unlike the game, where
        /// the world assigns the id when the entity is spawned.
        /// </summary>
        public long EntityId = nextId++;
        public IWorldAccessor World;
        public ICoreAPI Api;
        public EntityProperties Properties = new EntityProperties();
        public AssetLocation Code { get => Properties.Code; set => Properties.Code = value; }
        public EntityPos Pos = new EntityPos();
        /// <summary>
        /// ServerPos and SidedPos return this same Pos object, unlike the game, which keeps them as
        /// separate position records, so a write through any one of them shows in all three.
        /// </summary>
        public EntityPos ServerPos => Pos;
        public EntityPos SidedPos => Pos;
        public Vec3d LocalEyePos = new Vec3d(0, 1.6, 0);
        public Cuboidf SelectionBox = new Cuboidf(-0.3f, 0, -0.3f, 0.3f, 1.8f, 0.3f);
        public SyncedTreeAttribute WatchedAttributes = new SyncedTreeAttribute();
        public ITreeAttribute Attributes = new TreeAttribute();
        public EntityStats Stats;
        public Entity() { Stats = new EntityStats(WatchedAttributes); }
        public List<EntityBehavior> SidedProperties_Behaviors = new List<EntityBehavior>();
        public bool Alive = true;
        public EnumEntityState State = EnumEntityState.Active;
        public bool Swimming, FeetInLiquid, OnGround = true, Collided;
        public bool InLava;
        public virtual bool IsOnFire { get => WatchedAttributes.GetBool("onFire"); set => WatchedAttributes.SetBool("onFire", value); }
        public IAnimationManager AnimManager = new AnimationManager();
        public List<EntityBehavior> Behaviors => SidedProperties_Behaviors;
        public List<EntityBehavior> ServerBehaviorsMainThread => Behaviors;
        public float Weight => Properties.Weight;

        public virtual void Initialize(EntityProperties properties, ICoreAPI api, long InChunkIndex3d)
        {
            Properties = properties ?? Properties; Api = api; World = api.World;
            foreach (var b in Behaviors) b.Initialize(properties, b.properties);
        }
        public virtual void OnGameTick(float dt)
        {
            foreach (var b in Behaviors.ToArray()) b.OnGameTick(dt);
        }
        public virtual void AfterInitialized(bool onFirstSpawn) { foreach (var b in Behaviors.ToArray()) b.AfterInitialized(onFirstSpawn); }
        public virtual void OnEntityLoaded() { foreach (var b in Behaviors.ToArray()) b.OnEntityLoaded(); }
        public virtual void OnReceivedServerPos(bool isTeleport) { var h = EnumHandling.PassThrough; foreach (var b in Behaviors.ToArray()) b.OnReceivedServerPos(isTeleport, ref h); }
        /// <summary>
        /// The writer and reader are ignored and only the behaviours are notified, unlike the game,
        /// which writes and reads the entity's state through the stream.
        /// </summary>
        public virtual void ToBytes(System.IO.BinaryWriter writer, bool forClient) { foreach (var b in Behaviors) b.ToBytes(forClient); }
        public virtual void FromBytes(System.IO.BinaryReader reader, bool forClient) { foreach (var b in Behaviors) b.FromBytes(forClient); }
        public EntitySidedProperties SidedProperties => new EntitySidedProperties { Behaviors = Behaviors };
        public T GetBehavior<T>() where T : EntityBehavior => (T)Behaviors.FirstOrDefault(b => b is T);
        public EntityBehavior GetBehavior(string name) => Behaviors.FirstOrDefault(b => b.PropertyName() == name);
        public bool HasBehavior<T>() where T : EntityBehavior => GetBehavior<T>() != null;
        public void AddBehavior(EntityBehavior behavior) => Behaviors.Add(behavior);
        public void RemoveBehavior(EntityBehavior behavior) => Behaviors.Remove(behavior);
        public virtual bool ReceiveDamage(DamageSource damageSource, float damage)
        {
            if (!Alive) return false;
            foreach (var b in Behaviors) b.OnEntityReceiveDamage(damageSource, ref damage);
            return damage > 0;
        }
        public EntityDespawnData DespawnReason;
        public virtual void Die(EnumDespawnReason reason = EnumDespawnReason.Death, DamageSource damageSourceForDeath = null)
        {
            DespawnReason = new EntityDespawnData { Reason = reason, DamageSourceForDeath = damageSourceForDeath };
            Alive = false;
            foreach (var b in Behaviors) b.OnEntityDeath(damageSourceForDeath);
            if (World?.Api?.Event is Vintagestory.Server.ServerEventManager sev) sev.TriggerEntityDeath(this, damageSourceForDeath);
        }
        public virtual void Revive()
        {
            Alive = true;
            foreach (var b in Behaviors) b.OnEntityRevive();
        }
        public virtual void TeleportTo(Vec3d position) => Pos.SetPos(position);
        public virtual void TeleportToDouble(double x, double y, double z, Action onTeleported = null) { Pos.SetPos(x, y, z); onTeleported?.Invoke(); }
        public virtual void StartAnimation(string code) => AnimManager.StartAnimation(code);
        public virtual void StopAnimation(string code) => AnimManager.StopAnimation(code);
        public ClimateCondition GetClimateCondition(EnumGetClimateMode mode = EnumGetClimateMode.NowValues) => World.BlockAccessor.GetClimateAt(Pos.AsBlockPos, mode);
        public virtual double LadderFixDelta => 0;
        public virtual bool IsInteractable => Alive;
        public virtual string GetName() => Code?.ToString();
        public virtual void OnEntitySpawn() { foreach (var b in Behaviors) b.OnEntitySpawn(); }
        public virtual void OnEntityDespawn(EntityDespawnData despawn) { foreach (var b in Behaviors) b.OnEntityDespawn(despawn); }
    }

    public class EntityDespawnData
    {
        public EnumDespawnReason Reason;
        public DamageSource DamageSourceForDeath;
    }

    public abstract class EntityBehavior
    {
        public Entity entity;
        public JsonObject properties;
        protected EntityBehavior(Entity entity) { this.entity = entity; }
        public abstract string PropertyName();
        public virtual void Initialize(EntityProperties properties, JsonObject attributes) { this.properties = attributes; }
        public virtual void AfterInitialized(bool onFirstSpawn) { }
        public virtual void OnEntityLoaded() { }
        public virtual void OnReceivedServerPos(bool isTeleport, ref EnumHandling handled) { }
        public virtual void ToBytes(bool forClient) { }
        public virtual void FromBytes(bool isSync) { }
        public virtual void OnGameTick(float deltaTime) { }
        public virtual void OnEntityReceiveDamage(DamageSource damageSource, ref float damage) { }
        public virtual void OnEntityDeath(DamageSource damageSourceForDeath) { }
        public virtual void OnEntityRevive() { }
        public virtual void OnEntitySpawn() { }
        public virtual void OnEntityDespawn(EntityDespawnData despawn) { }
        public virtual void GetInfoText(System.Text.StringBuilder infotext) { }
    }

    public interface IAnimationManager
    {
        bool IsAnimationActive(params string[] anims);
        bool StartAnimation(string configCode);
        bool StartAnimation(AnimationMetaData animdata);
        void StopAnimation(string code);
        Dictionary<string, object> ActiveAnimationsByAnimCode { get; }
        EntityHeadController HeadController { get; }
    }

    public class AnimationManager : IAnimationManager
    {
        public Dictionary<string, object> ActiveAnimationsByAnimCode { get; } = new Dictionary<string, object>();
        public EntityHeadController HeadController { get; } = new EntityHeadController();
        public bool IsAnimationActive(params string[] anims) => anims.Any(ActiveAnimationsByAnimCode.ContainsKey);
        /// <summary>
        /// Records the code and returns true without loading any animation, unlike the game, which
        /// looks the code up in the entity's animation config and can return false.
        /// </summary>
        public bool StartAnimation(string configCode) { ActiveAnimationsByAnimCode[configCode] = configCode; return true; }
        public bool StartAnimation(AnimationMetaData animdata) { ActiveAnimationsByAnimCode[animdata.Code] = animdata; return true; }
        public void StopAnimation(string code) => ActiveAnimationsByAnimCode.Remove(code);
    }
}
