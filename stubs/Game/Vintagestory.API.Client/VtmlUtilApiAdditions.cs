// Plain stand-in for the game's VTML registration helper: converters go into VtmlUtil.TagConverters.
namespace Vintagestory.API.Client
{
    public static class VtmlUtilApiAdditions
    {
        public static void RegisterVtmlTagConverter(this ICoreClientAPI api, string tagName, Tag2RichTextDelegate converterHandler) => VtmlUtil.TagConverters[tagName] = converterHandler;
    }
}
