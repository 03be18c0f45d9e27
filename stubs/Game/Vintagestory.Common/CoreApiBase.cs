// Plain stand-in for what both sides' core APIs share: registration, mod config, assets, commands.
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Vintagestory.Common
{
    public abstract class CoreApiBase : ICoreAPI
    {
        public readonly Universe Universe;
        public readonly ModLoader Loader = new ModLoader();
        public AssetManager AssetManager;
        public ChatCommandApi Commands;
        protected CoreApiBase(Universe universe, AssetManager assets) { Universe = universe; AssetManager = assets; Commands = new ChatCommandApi(this); }
        public abstract EnumAppSide Side { get; }
        public abstract GameWorldBase WorldBase { get; }
        public ILogger Logger { get; set; }
        public IClassRegistryAPI ClassRegistry => Universe.ClassRegistry;
        public string DataBasePath => Universe.DataPath;
        public IWorldAccessor World => WorldBase;
        public IEventAPI Event => WorldBase.Events;
        public abstract INetworkAPI Network { get; }
        public IModLoader ModLoader => Loader;
        public IAssetManager Assets => AssetManager;
        public IChatCommandApi ChatCommands => Commands;

        public void RegisterBlockClass(string className, Type blockType) => Universe.ClassRegistry.BlockClasses[className] = blockType;
        public void RegisterItemClass(string className, Type itemType) => Universe.ClassRegistry.ItemClasses[className] = itemType;
        public void RegisterBlockEntityClass(string className, Type t) => Universe.ClassRegistry.BlockEntityClasses[className] = t;
        public void RegisterBlockBehaviorClass(string className, Type t) => Universe.ClassRegistry.BlockBehaviors[className] = t;
        public void RegisterBlockEntityBehaviorClass(string className, Type t) => Universe.ClassRegistry.BlockEntityBehaviors[className] = t;
        public void RegisterCollectibleBehaviorClass(string className, Type t) => Universe.ClassRegistry.CollectibleBehaviors[className] = t;
        public void RegisterEntity(string className, Type entity) => Universe.ClassRegistry.EntityClasses[className] = entity;
        public void RegisterEntityBehaviorClass(string className, Type t) => Universe.ClassRegistry.EntityBehaviors[className] = t;
        public void RegisterMountable(string className, Type mountable) => Universe.ClassRegistry.Mountables[className] = mountable;

        string ConfigPath(string filename) => Path.Combine(Universe.DataPath, "ModConfig", filename);
        public T LoadModConfig<T>(string filename)
        {
            var p = ConfigPath(filename);
            return File.Exists(p) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(p)) : default;
        }
        public JsonObject LoadModConfig(string filename)
        {
            var p = ConfigPath(filename);
            return File.Exists(p) ? new JsonObject(JToken.Parse(File.ReadAllText(p))) : null;
        }
        public void StoreModConfig<T>(T jsonSerializeableData, string filename)
        {
            var p = ConfigPath(filename);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, JsonConvert.SerializeObject(jsonSerializeableData, Formatting.Indented));
        }
        public void StoreModConfig(JsonObject jobj, string filename)
        {
            var p = ConfigPath(filename);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, jobj.Token.ToString(Formatting.Indented));
        }
        public string GetOrCreateDataPath(string foldername)
        {
            var p = Path.Combine(Universe.DataPath, foldername);
            Directory.CreateDirectory(p); return p;
        }
    }
}
