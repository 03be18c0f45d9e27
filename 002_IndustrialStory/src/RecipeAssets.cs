using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;

namespace IndustrialStory
{
    /// <summary>
    /// Reads the recipe JSON files under one asset folder of every domain. A file holds one recipe
    /// or an array of them; the raw text is kept so the server can send it to clients.
    /// </summary>
    public static class RecipeAssets
    {
        public static List<IAsset> Files(ICoreAPI api, string path)
        {
            var files = new List<IAsset>();
            foreach (var asset in api.Assets.GetMany(path))
            {
                if (asset.Location.Path.EndsWith(".json")) files.Add(asset);
            }
            return files;
        }

        /// <summary>With a domain given, every "code" string that names none gets that domain.</summary>
        public static List<T> Parse<T>(string json, string domain = null)
        {
            var token = JToken.Parse(json);
            if (domain != null)
            {
                foreach (var code in token.SelectTokens("..code"))
                {
                    if (code.Type == JTokenType.String && !code.ToString().Contains(':')) ((JValue)code).Value = domain + ":" + code;
                }
            }
            var list = new List<T>();
            if (token is JArray arr)
            {
                foreach (var t in arr) list.Add(t.ToObject<T>());
            }
            else list.Add(token.ToObject<T>());
            return list;
        }
    }
}
