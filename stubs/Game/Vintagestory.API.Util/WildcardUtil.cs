// Plain stand-in for the game's wildcard code matching ("*" matches any run of characters).
using Vintagestory.API.Common;

namespace Vintagestory.API.Util
{
    public static class WildcardUtil
    {
        public static bool Match(AssetLocation wildCard, AssetLocation inCode) => wildCard != null && wildCard.WildCardMatch(inCode);
    }
}
