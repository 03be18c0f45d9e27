// Plain stand-in for the game's JSON wrapper, on Newtonsoft.Json.
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vintagestory.API.Datastructures
{
    public class JsonObject
    {
        readonly JToken token;
        public JsonObject(JToken token) { this.token = token; }
        public JToken Token => token;
        public JsonObject this[string key] => new JsonObject(token is JObject o ? o[key] : null);
        public bool Exists => token != null && token.Type != JTokenType.Null && token.Type != JTokenType.Undefined;
        public bool KeyExists(string key) => token is JObject o && o[key] != null;
        public string AsString(string defaultValue = null) => Exists && token is JValue ? token.ToString() : defaultValue;
        public int AsInt(int defaultValue = 0) => Exists && token is JValue v && IsNum(v) ? (int)v : defaultValue;
        public float AsFloat(float defaultValue = 0) => Exists && token is JValue v && IsNum(v) ? (float)v : defaultValue;
        public double AsDouble(double defaultValue = 0) => Exists && token is JValue v && IsNum(v) ? (double)v : defaultValue;
        public bool IsTrue(string attrName) => this[attrName].AsBool();
        public bool AsBool(bool defaultValue = false) => Exists && token is JValue v && v.Type == JTokenType.Boolean ? (bool)v : defaultValue;
        public string[] AsArray(string[] defaultValue = null) => token is JArray a ? a.ToObject<string[]>() : defaultValue;
        public T[] AsArray<T>(T[] defaultValue) => token is JArray a ? a.ToObject<T[]>() : defaultValue;
        public JsonObject[] AsArray() => token is JArray a ? System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(a, t => new JsonObject(t))) : null;
        public T AsObject<T>(T defaultValue = default) => Exists ? token.ToObject<T>() : defaultValue;
        /// <summary>
        /// domain is ignored here; in the game it sets the domain of asset locations read from the
        /// JSON.
        /// </summary>
        public T AsObject<T>(T defaultValue, string domain) => AsObject(defaultValue);
        public bool IsArray() => token is JArray;
        static bool IsNum(JValue v) => v.Type == JTokenType.Integer || v.Type == JTokenType.Float;
        public override string ToString() => token?.ToString();
    }
}
