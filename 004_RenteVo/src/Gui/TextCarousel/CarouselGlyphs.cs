namespace RenteVo.Gui.TextCarousel;

/// <summary>The arrows that page a Grimoire text carousel (a clue's stages) back and forth.</summary>
public static class CarouselGlyphs
{
    public const string Prev = "◀";
    public const string Next = "▶";
}
