// Plain stand-in for the game's wildcard matching of codes.
using Vintagestory.API.Common;

namespace Vintagestory.API.Util
{
    public static class WildcardUtil
    {
        public static bool Match(AssetLocation wildCard, AssetLocation inCode) => wildCard != null && wildCard.WildCardMatch(inCode);
    }
}
