// Plain stand-in for a StatusHud texture.
namespace StatusHud
{
    public class StatusHudTexture
    {
        public int TextureId;
    }
}
