// Plain stand-in for the game's client-side entity type properties.
using Vintagestory.API.Client;

namespace Vintagestory.API.Common.Entities
{
    public class EntityClientProperties
    {
        public EntityRenderer Renderer;
    }
}
