// Plain stand-in for the game's body temperature behaviour of the player entity: the "bodyTemp"
// watched tree and wetness, moved towards normal each second by a plain climate rule.
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace Vintagestory.GameContent
{
    public class EntityBehaviorBodyTemperature : EntityBehavior
    {
        ITreeAttribute tempTree;
        ICachingBlockAccessor blockAccess;
        ICoreAPI api;
        float bodyTemperatureResistance;
        float clothingBonus;
        int sprinterCounter;
        bool inEnclosedRoom;
        float slowaccum;

        public EntityBehaviorBodyTemperature(Entity entity) : base(entity) { }
        public override string PropertyName() => "bodytemperature";

        public float NormalBodyTemperature { get; set; }
        public float CurBodyTemperature { get => tempTree.GetFloat("bodytemp"); set { tempTree.SetFloat("bodytemp", value); entity.WatchedAttributes.MarkPathDirty("bodyTemp"); } }
        public double BodyTempUpdateTotalHours { get => tempTree.GetDouble("bodyTempUpdateTotalHours"); set => tempTree.SetDouble("bodyTempUpdateTotalHours", value); }
        public double LastWetnessUpdateTotalHours { get => entity.WatchedAttributes.GetDouble("lastWetnessUpdateTotalHours"); set => entity.WatchedAttributes.SetDouble("lastWetnessUpdateTotalHours", value); }
        public float Wetness { get => entity.WatchedAttributes.GetFloat("wetness"); set => entity.WatchedAttributes.SetFloat("wetness", value); }

        public override void Initialize(EntityProperties properties, JsonObject typeAttributes)
        {
            api = entity.World.Api;
            blockAccess = entity.World.GetCachingBlockAccessor(false, false);
            tempTree = entity.WatchedAttributes.GetOrAddTreeAttribute("bodyTemp");
            NormalBodyTemperature = typeAttributes["defaultBodyTemperature"].AsFloat(37);
            CurBodyTemperature = NormalBodyTemperature;
            bodyTemperatureResistance = entity.World.Config.GetString("bodyTemperatureResistance").ToFloat(0);
        }

        public override void OnGameTick(float deltaTime)
        {
            slowaccum += deltaTime;
            if (slowaccum < 1) return;
            slowaccum = 0;
            updateBodyTemperature();
            updateWearableConditions();
        }

        void updateBodyTemperature()
        {
            // A simple climate rule; the game's behaviour also weighs wetness, sheltering rooms
            // and sprinting, none of which feeds in here.
            float apparent = (blockAccess.GetClimateAt(entity.Pos.AsBlockPos, EnumGetClimateMode.NowValues)?.Temperature ?? 15) + clothingBonus;
            float target = apparent < bodyTemperatureResistance ? NormalBodyTemperature - 4 : NormalBodyTemperature;
            CurBodyTemperature += GameMath.Clamp(target - CurBodyTemperature, -0.1f, 0.1f);
            BodyTempUpdateTotalHours = entity.World.Calendar.TotalHours;
        }

        /// <summary>
        /// Empty here, unlike the game's behaviour, which wears down the condition of worn clothes
        /// over time.
        /// </summary>
        void updateWearableConditions() { }

        public override void OnEntityRevive()
        {
            CurBodyTemperature = NormalBodyTemperature;
            Wetness = 0;
        }

        public override void OnEntityDespawn(EntityDespawnData despawn) { }
    }
}
