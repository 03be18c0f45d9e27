// Plain stand-in for the game's asset categories (the top asset folders).
namespace Vintagestory.API.Common
{
    public class AssetCategory
    {
        public static AssetCategory recipes = new AssetCategory("recipes");
        public string Code;
        public AssetCategory(string code) { Code = code; }
    }
}
