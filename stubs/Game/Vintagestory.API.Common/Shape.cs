// Plain stand-in for the game's shapes: a shape exists where its JSON asset exists; it has no elements.
using System.Collections.Generic;
namespace Vintagestory.API.Common
{
    public class Shape
    {
        public Dictionary<string, AssetLocation> Textures = new Dictionary<string, AssetLocation>();
        public static Shape TryGet(ICoreAPI api, AssetLocation shapePath) => api.Assets.TryGet(shapePath) != null ? new Shape() : null;
    }
}
