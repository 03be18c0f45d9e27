// Plain stand-in for the StatusHud mod's textures: ids by name, nothing is loaded.
using System.Collections.Generic;

namespace StatusHud
{
    public class StatusHudTextures
    {
        public readonly Dictionary<string, StatusHudTexture> TexturesDict = new()
        {
            ["bodyheat"] = new StatusHudTexture { TextureId = 1 },
            ["bodyheat_cold"] = new StatusHudTexture { TextureId = 2 },
            ["bodyheat_hot"] = new StatusHudTexture { TextureId = 3 },
        };
    }
}
