// Plain stand-in for the game's clickable link in rich text.
namespace Vintagestory.API.Client
{
    public class LinkTextComponent : RichTextComponentBase
    {
        public string Href;
        public LinkTextComponent(ICoreClientAPI api) : base(api) { }
    }
}
