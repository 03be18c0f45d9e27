// Plain stand-in for the game's stat category of an entity: a base value plus the values set on it by key.
using System.Collections.Generic;

namespace Vintagestory.API.Common
{
    public class EntityFloatStats
    {
        public float BaseValue = 1;
        public string BlendType = "FlatSum";
        public readonly Dictionary<string, EntityStat<float>> ValuesByKey = new Dictionary<string, EntityStat<float>>();
        public float GetBlended() { float v = BaseValue; foreach (var x in ValuesByKey.Values) v += x.Value; return v; }
    }
}
