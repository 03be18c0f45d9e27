// Plain stand-in for the game's asset manager: JSON and text files under each part's assets folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vintagestory.API.Common
{
    public interface IAsset
    {
        AssetLocation Location { get; }
        string Name { get; }
        byte[] Data { get; }
        T ToObject<T>(JsonSerializerSettings settings = null);
        string ToText();
    }

    public class Asset : IAsset
    {
        public Asset(AssetLocation location, string filePath) { Location = location; FilePath = filePath; }
        public AssetLocation Location { get; }
        public string FilePath { get; }
        public string Name => Path.GetFileName(Location.Path);
        /// <summary>
        /// The stub keeps no loaded bytes: Data and ToText read the file from disk at each call.
        /// The game's manager loads the asset's bytes into the asset itself.
        /// </summary>
        public byte[] Data => File.ReadAllBytes(FilePath);
        public string ToText() => File.ReadAllText(FilePath);
        public T ToObject<T>(JsonSerializerSettings settings = null) => JsonConvert.DeserializeObject<T>(ToText(), settings);
    }

    public interface IAssetManager
    {
        IAsset Get(AssetLocation location);
        IAsset TryGet(AssetLocation location, bool loadAsset = true);
        bool Exists(AssetLocation location);
        List<IAsset> GetMany(string partialPath, string domain = null, bool loadAsset = true);
        Dictionary<AssetLocation, T> GetMany<T>(ILogger logger, string fullPath, string domain = null);
        List<AssetLocation> GetLocations(string fullPathBeginsWith, string domain = null);
    }

    public class AssetManager : IAssetManager
    {
        /// <summary>Asset roots: each is a folder holding domain folders ("assets/").</summary>
        public readonly List<string> Roots = new List<string>();
        readonly Dictionary<AssetLocation, string> files = new Dictionary<AssetLocation, string>();
        public void Scan()
        {
            files.Clear();
            foreach (var root in Roots.Where(Directory.Exists))
                foreach (var domainDir in Directory.GetDirectories(root))
                {
                    string domain = Path.GetFileName(domainDir).ToLowerInvariant();
                    foreach (var f in Directory.GetFiles(domainDir, "*", SearchOption.AllDirectories))
                        files[new AssetLocation(domain, Path.GetRelativePath(domainDir, f).Replace('\\', '/').ToLowerInvariant())] = f;
                }
        }
        public IEnumerable<AssetLocation> All => files.Keys;
        public IAsset Get(AssetLocation location) => TryGet(location) ?? throw new FileNotFoundException("Asset not found: " + location);
        /// <summary>
        /// loadAsset is ignored here, so nothing is loaded or cached ahead of use.
        /// </summary>
        public IAsset TryGet(AssetLocation location, bool loadAsset = true)
        {
            var key = new AssetLocation(location.Domain, location.Path.ToLowerInvariant());
            return files.TryGetValue(key, out var f) ? new Asset(key, f) : null;
        }
        public bool Exists(AssetLocation location) => TryGet(location) != null;
        public List<IAsset> GetMany(string partialPath, string domain = null, bool loadAsset = true) =>
            files.Where(kv => kv.Key.Path.StartsWith(partialPath.ToLowerInvariant()) && (domain == null || kv.Key.Domain == domain))
                 .OrderBy(kv => kv.Key.ToString()).Select(kv => (IAsset)new Asset(kv.Key, kv.Value)).ToList();
        public Dictionary<AssetLocation, T> GetMany<T>(ILogger logger, string fullPath, string domain = null)
        {
            var d = new Dictionary<AssetLocation, T>();
            foreach (var a in GetMany(fullPath, domain).Where(a => a.Location.Path.EndsWith(".json")))
            {
                try { d[a.Location] = a.ToObject<T>(); } catch (Exception e) { logger?.Error("Failed loading {0}: {1}", a.Location, e.Message); }
            }
            return d;
        }
        public List<AssetLocation> GetLocations(string fullPathBeginsWith, string domain = null) => GetMany(fullPathBeginsWith, domain).Select(a => a.Location).ToList();
    }
}
