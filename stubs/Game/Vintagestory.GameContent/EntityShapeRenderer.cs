// Plain stand-in for the game's shape renderer of entities; nothing is drawn.
using System;
using Vintagestory.API.Client;

namespace Vintagestory.GameContent
{
    public class EntityShapeRenderer : EntityRenderer
    {
        public Func<float> getFrostAlpha;
    }
}
