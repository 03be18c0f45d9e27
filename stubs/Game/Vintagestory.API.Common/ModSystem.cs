// Plain stand-in for the game's mod loading: ModSystem, Mod, ModInfo and the mod loader.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    public enum EnumAppSide { Server = 1, Client = 2, Universal = 3 }

    public static class EnumAppSideExtensions
    {
        public static bool IsServer(this EnumAppSide side) => side == EnumAppSide.Server;
        public static bool IsClient(this EnumAppSide side) => side == EnumAppSide.Client;
        public static bool IsUniversal(this EnumAppSide side) => side == EnumAppSide.Universal;
    }

    public class ModInfo
    {
        public string ModID;
        public string Name;
        public string Version;
        /// <summary>
        /// A string defaulting to "code" here; in the game this field is an enum of mod types.
        /// </summary>
        public string Type = "code";
    }

    public class Mod
    {
        public ModInfo Info;
        public ILogger Logger;
        public string FolderPath;
        public string SourcePath;
        public string FileName;
        public IEnumerable<ModSystem> Systems;
    }

    public abstract class ModSystem
    {
        public Mod Mod { get; internal set; }
        public virtual bool ShouldLoad(EnumAppSide forSide) => true;
        public virtual bool ShouldLoad(ICoreAPI api) => ShouldLoad(api.Side);
        public virtual double ExecuteOrder() => 0.1;
        public virtual void StartPre(ICoreAPI api) { }
        public virtual void Start(ICoreAPI api) { }
        public virtual void AssetsLoaded(ICoreAPI api) { }
        public virtual void AssetsFinalize(ICoreAPI api) { }
        public virtual void StartServerSide(ICoreServerAPI api) { }
        public virtual void StartClientSide(ICoreClientAPI api) { }
        public virtual void Dispose() { }

        /// <summary>Set by the stand-in's loader.</summary>
        public void SetMod(Mod mod) => Mod = mod;
    }

    public interface IModLoader
    {
        IEnumerable<Mod> Mods { get; }
        IEnumerable<ModSystem> Systems { get; }
        Mod GetMod(string modID);
        bool IsModEnabled(string modID);
        bool IsModSystemEnabled(string fullName);
        T GetModSystem<T>(bool withInheritance = true) where T : ModSystem;
        ModSystem GetModSystem(string fullName);
    }

    /// <summary>
    /// Nothing is loaded here: both lists stay empty until code fills them directly, and each
    /// lookup only searches them, unlike the game's loader, which finds, orders and starts mods
    /// itself.
    /// </summary>
    public class ModLoader : IModLoader
    {
        public readonly List<Mod> ModList = new List<Mod>();
        public readonly List<ModSystem> SystemList = new List<ModSystem>();
        public IEnumerable<Mod> Mods => ModList;
        public IEnumerable<ModSystem> Systems => SystemList;
        public Mod GetMod(string modID) => ModList.FirstOrDefault(m => m.Info.ModID == modID);
        public bool IsModEnabled(string modID) => GetMod(modID) != null;
        public bool IsModSystemEnabled(string fullName) => GetModSystem(fullName) != null;
        public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem =>
            (T)SystemList.FirstOrDefault(s => withInheritance ? s is T : s.GetType() == typeof(T));
        public ModSystem GetModSystem(string fullName) => SystemList.FirstOrDefault(s => s.GetType().FullName == fullName);
    }
}
