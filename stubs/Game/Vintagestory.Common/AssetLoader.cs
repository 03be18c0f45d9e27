// Plain stand-in for the game's JSON asset loading: blocktypes, itemtypes and entities with their
// variant groups and "ByType" properties, lang files.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace Vintagestory.Common
{
    public static class AssetLoader
    {
        public static void LoadLang(AssetManager assets)
        {
            // Only en.json lang files are read; the game also loads the selected language's file.
            foreach (var a in assets.All.Where(l => l.Path == "lang/en.json").ToList())
            {
                var obj = JObject.Parse(assets.Get(a).ToText());
                foreach (var p in obj.Properties())
                    Lang.Entries[p.Name.Contains(':') ? p.Name : a.Domain + ":" + p.Name] = p.Value.ToString();
            }
        }

        static IEnumerable<(string code, Dictionary<string, string> variant)> Expand(JObject obj, string domain)
        {
            var baseCode = obj["code"]?.ToString();
            var list = new List<(string, Dictionary<string, string>)> { (baseCode, new Dictionary<string, string>()) };
            if (obj["variantgroups"] is JArray groups)
                foreach (var g in groups)
                {
                    var states = g["states"]?.ToObject<string[]>() ?? new string[0];
                    var name = g["code"].ToString();
                    // Every group multiplies the variants; the game also honours a group's combine
                    // mode and its skip or allowed variant lists.
                    list = list.SelectMany(v => states.Select(s => (v.Item1 + "-" + s, new Dictionary<string, string>(v.Item2) { [name] = s }))).ToList();
                }
            return list;
        }

        static JToken Resolve(JToken t, AssetLocation code, Dictionary<string, string> variant)
        {
            if (t is JObject o)
            {
                var r = new JObject();
                foreach (var p in o.Properties())
                {
                    if (p.Name.EndsWith("ByType", StringComparison.OrdinalIgnoreCase) && p.Value is JObject byType)
                    {
                        var key = p.Name.Substring(0, p.Name.Length - 6);
                        foreach (var c in byType.Properties())
                            if (new AssetLocation(c.Name.Contains(':') ? c.Name : code.Domain + ":" + c.Name).WildCardMatch(code)) { r[key] = Resolve(c.Value, code, variant); break; }
                    }
                    else if (r[p.Name] == null) r[p.Name] = Resolve(p.Value, code, variant);
                }
                return r;
            }
            if (t is JArray a) return new JArray(a.Select(x => Resolve(x, code, variant)));
            if (t.Type == JTokenType.String)
            {
                var s = t.ToString();
                foreach (var kv in variant) s = s.Replace("{" + kv.Key + "}", kv.Value);
                return new JValue(s);
            }
            return t.DeepClone();
        }

        public static IEnumerable<(AssetLocation code, Dictionary<string, string> variant, JObject json)> Variants(AssetManager assets, string folder)
        {
            foreach (var a in assets.All.Where(l => l.Path.StartsWith(folder + "/") && l.Path.EndsWith(".json")).OrderBy(l => l.ToString()).ToList())
            {
                var root = JToken.Parse(assets.Get(a).ToText());
                foreach (JObject obj in root is JArray arr ? arr.OfType<JObject>() : new[] { (JObject)root })
                {
                    if (obj["enabled"]?.Type == JTokenType.Boolean && !(bool)obj["enabled"]) continue;
                    foreach (var (code, variant) in Expand(obj, a.Domain))
                    {
                        var loc = new AssetLocation(a.Domain, code);
                        yield return (loc, variant, (JObject)Resolve(obj, loc, variant));
                    }
                }
            }
        }

        /// <summary>
        /// Only these JSON properties are copied; the game deserialises every property of the type
        /// onto the collectible.
        /// </summary>
        static void Fill(CollectibleObject c, AssetLocation code, Dictionary<string, string> variant, JObject j, ClassRegistry reg)
        {
            c.Code = code; c.Variant = variant; c.Class = j["class"]?.ToString();
            c.Attributes = j["attributes"] != null ? new JsonObject(j["attributes"]) : null;
            if (j["maxstacksize"] != null) c.MaxStackSize = (int)j["maxstacksize"];
            if (j["durability"] != null) c.Durability = (int)j["durability"];
            if (j["tool"] != null && Enum.TryParse<EnumTool>(j["tool"].ToString(), true, out var tool)) c.Tool = tool;
            if (j["materialDensity"] != null) c.MaterialDensity = (int)j["materialDensity"];
            c.NutritionProps = j["nutritionProps"]?.ToObject<FoodNutritionProperties>();
            c.CombustibleProps = j["combustibleProps"]?.ToObject<CombustibleProperties>();
            c.TransitionableProps = j["transitionableProps"]?.ToObject<TransitionableProperties[]>();
            c.CreativeInventoryTabs = j["creativeinventory"] is JObject ci ? ci.Properties().Select(p => p.Name).ToArray() : null;
        }

        static T[] Behaviors<T>(JToken arr, Func<string, Type> lookup, object owner)
        {
            var list = new List<T>();
            foreach (var b in arr as JArray ?? new JArray())
            {
                var t = lookup(b["name"]?.ToString());
                if (t == null) continue;
                var inst = (T)Activator.CreateInstance(t, owner);
                (inst as CollectibleBehavior)?.Initialize(new JsonObject(b["properties"] ?? new JObject()));
                list.Add(inst);
            }
            return list.ToArray();
        }

        public static void LoadCollectibles(GameWorldBase world, AssetManager assets)
        {
            var reg = world.Universe.ClassRegistry;
            foreach (var (code, variant, j) in Variants(assets, "blocktypes"))
            {
                var type = reg.GetBlockClass(j["class"]?.ToString()) ?? typeof(Block);
                var b = (Block)Activator.CreateInstance(type);
                Fill(b, code, variant, j, reg);
                b.EntityClass = j["entityClass"]?.ToString();
                b.BlockEntityBehaviors = (j["entityBehaviors"] as JArray ?? new JArray()).Select(x => new BlockEntityBehaviorType { Name = x["name"]?.ToString(), properties = new JsonObject(x["properties"] ?? new JObject()) }).ToArray();
                b.BlockBehaviors = Behaviors<BlockBehavior>(j["behaviors"], reg.GetBlockBehaviorClass, b);
                b.CollectibleBehaviors = b.BlockBehaviors.Cast<CollectibleBehavior>().Concat(Behaviors<CollectibleBehavior>(j["collectibleBehaviors"], reg.GetCollectibleBehaviorClass, b)).ToArray();
                if (j["blockmaterial"] != null && Enum.TryParse<EnumBlockMaterial>(j["blockmaterial"].ToString(), true, out var m)) b.BlockMaterial = m;
                if (j["liquidCode"] != null) b.LiquidCode = j["liquidCode"].ToString();
                if (j["replaceable"] != null) b.Replaceable = (int)j["replaceable"];
                if (j["lightHsv"] != null) b.LightHsv = j["lightHsv"].ToObject<byte[]>();
                world.AddBlock(b);
            }
            foreach (var (code, variant, j) in Variants(assets, "itemtypes"))
            {
                var type = reg.GetItemClass(j["class"]?.ToString()) ?? typeof(Item);
                var i = (Item)Activator.CreateInstance(type);
                Fill(i, code, variant, j, reg);
                i.CollectibleBehaviors = Behaviors<CollectibleBehavior>(j["behaviors"], reg.GetCollectibleBehaviorClass, i);
                world.AddItem(i);
            }
            foreach (var (code, variant, j) in Variants(assets, "entities"))
            {
                // Only code, class, attributes and top-level behaviors are kept; the game also
                // reads the client and server sections, with their behaviors.
                world.EntityTypes[code] = new EntityProperties
                {
                    Code = code, Class = j["class"]?.ToString(),
                    Attributes = j["attributes"] != null ? new JsonObject(j["attributes"]) : null,
                    BehaviorsAsJsonObj = (j["behaviors"] as JArray ?? new JArray()).Select(x => new JsonObject(x)).ToList(),
                };
            }
            // Drops name other collectibles, so they resolve once all are loaded.
            foreach (var (code, variant, j) in Variants(assets, "blocktypes"))
            {
                if (j["drops"] is not JArray drops) continue;
                var b = world.GetBlock(code);
                b.Drops = drops.Select(d =>
                {
                    var type = d["type"]?.ToString() == "item" ? EnumItemClass.Item : EnumItemClass.Block;
                    var dc = AssetLocation.Create(d["code"].ToString(), code.Domain);
                    CollectibleObject co = type == EnumItemClass.Item ? world.GetItem(dc) : world.GetBlock(dc);
                    // Quantity keeps only avg, with zero variance; the game also reads the var and
                    // dist given in the JSON.
                    return new BlockDropItemStack { Type = type, Code = dc, Quantity = new NatFloat(d["quantity"]?["avg"]?.Value<float>() ?? 1, 0), ResolvedItemstack = co == null ? null : new ItemStack(co) };
                }).ToArray();
            }
        }
    }
}
