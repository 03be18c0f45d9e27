// Plain stand-in for the game's shapes: only the texture codes are kept; shape files may be absent.
using System.Collections.Generic;

namespace Vintagestory.API.Common
{
    public class Shape
    {
        public Dictionary<string, AssetLocation> Textures = new Dictionary<string, AssetLocation>();
    }
}
