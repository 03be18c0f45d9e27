// Plain stand-in for the game's core API interfaces shared by both sides.
using System;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    public interface ICoreAPICommon
    {
        EnumAppSide Side { get; }
        ILogger Logger { get; }
        IClassRegistryAPI ClassRegistry { get; }
        string DataBasePath { get; }
        void RegisterBlockClass(string className, Type blockType);
        void RegisterItemClass(string className, Type itemType);
        void RegisterBlockEntityClass(string className, Type blockentityType);
        void RegisterBlockBehaviorClass(string className, Type blockBehaviorType);
        void RegisterBlockEntityBehaviorClass(string className, Type blockEntityBehaviorType);
        void RegisterCollectibleBehaviorClass(string className, Type collectibleBehaviorType);
        void RegisterEntity(string className, Type entity);
        void RegisterEntityBehaviorClass(string className, Type entityBehavior);
        void RegisterMountable(string className, Type mountable);
        T LoadModConfig<T>(string filename);
        JsonObject LoadModConfig(string filename);
        void StoreModConfig<T>(T jsonSerializeableData, string filename);
        void StoreModConfig(JsonObject jobj, string filename);
        string GetOrCreateDataPath(string foldername);
    }

    public interface ICoreAPI : ICoreAPICommon
    {
        IWorldAccessor World { get; }
        IEventAPI Event { get; }
        INetworkAPI Network { get; }
        IModLoader ModLoader { get; }
        IAssetManager Assets { get; }
        IChatCommandApi ChatCommands { get; }
    }

    public interface IClassRegistryAPI
    {
        Entities.Entity CreateEntity(string entityClass);
        Type GetBlockEntity(string className);
        string GetBlockEntityClass(Type type);
        Type GetBlockClass(string className);
        Type GetItemClass(string className);
        Type GetBlockEntityBehaviorClass(string className);
        Type GetBlockBehaviorClass(string className);
        Type GetCollectibleBehaviorClass(string className);
        Type GetEntityBehaviorClass(string className);
        BlockEntity CreateBlockEntity(string className);
    }
}
