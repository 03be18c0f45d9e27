// Plain stand-in for the game's shapes: a shape is found only where its JSON asset exists.
namespace Vintagestory.API.Common
{
    public class Shape
    {
        public static Shape TryGet(ICoreAPI api, AssetLocation shapePath) => api.Assets.TryGet(shapePath)?.ToObject<Shape>();
    }
}
