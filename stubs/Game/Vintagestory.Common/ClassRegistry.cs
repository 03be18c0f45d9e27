// Plain stand-in for the game's class registry: the classes the parts register, by name.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.Common
{
    public class ClassRegistry : IClassRegistryAPI
    {
        public readonly Dictionary<string, Type> BlockClasses = new(), ItemClasses = new(), BlockEntityClasses = new(),
            BlockBehaviors = new(), BlockEntityBehaviors = new(), CollectibleBehaviors = new(), EntityClasses = new(), EntityBehaviors = new(), Mountables = new();
        public Type GetBlockEntity(string className) => className != null && BlockEntityClasses.TryGetValue(className, out var t) ? t : null;
        public string GetBlockEntityClass(Type type) => BlockEntityClasses.FirstOrDefault(kv => kv.Value == type).Key;
        public Type GetBlockClass(string className) => className != null && BlockClasses.TryGetValue(className, out var t) ? t : null;
        public Type GetItemClass(string className) => className != null && ItemClasses.TryGetValue(className, out var t) ? t : null;
        public Type GetBlockEntityBehaviorClass(string className) => className != null && BlockEntityBehaviors.TryGetValue(className, out var t) ? t : null;
        public Type GetBlockBehaviorClass(string className) => className != null && BlockBehaviors.TryGetValue(className, out var t) ? t : null;
        public Type GetCollectibleBehaviorClass(string className) => className != null && CollectibleBehaviors.TryGetValue(className, out var t) ? t : null;
        public Type GetEntityBehaviorClass(string className) => className != null && EntityBehaviors.TryGetValue(className, out var t) ? t : null;
        public Vintagestory.API.Common.Entities.Entity CreateEntity(string entityClass) => entityClass != null && EntityClasses.TryGetValue(entityClass, out var t) ? (Vintagestory.API.Common.Entities.Entity)Activator.CreateInstance(t) : null;
        public BlockEntity CreateBlockEntity(string className) => GetBlockEntity(className) is Type t ? (BlockEntity)Activator.CreateInstance(t) : null;
    }
}
