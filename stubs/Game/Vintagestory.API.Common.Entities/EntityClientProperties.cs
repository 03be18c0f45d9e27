// Plain stand-in for the game's client-side entity type properties.
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.API.Common.Entities
{
    public class EntityClientProperties
    {
        public EntityRenderer Renderer;
        public Dictionary<string, AnimationMetaData> AnimationsByMetaCode = new Dictionary<string, AnimationMetaData>();
    }
}
