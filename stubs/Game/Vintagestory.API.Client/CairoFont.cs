// Plain stand-in for the game's GUI fonts (colour as RGBA doubles); nothing is drawn.
namespace Vintagestory.API.Client
{
    public class CairoFont
    {
        public double[] Color = { 1, 1, 1, 1 };
        /// <summary>
        /// Every factory here returns the same default font: white, 14 units, sans-serif. The
        /// game's factories each set their own size and style.
        /// </summary>
        public static CairoFont WhiteSmallText() => new CairoFont();
        public static CairoFont WhiteDetailText() => new CairoFont();
        public static CairoFont WhiteSmallishText() => new CairoFont();
        public static CairoFont TextInput() => new CairoFont();
        public static CairoFont ButtonText() => new CairoFont();
        /// <summary>
        /// The style argument is ignored in this stub.
        /// </summary>
        public static CairoFont SmallButtonText(EnumButtonStyle style = EnumButtonStyle.Normal) => new CairoFont();
        public EnumTextOrientation Orientation;
        public double UnscaledFontsize = 14;
        public string Fontname = "sans-serif";
        public Cairo.FontWeight FontWeight;
        public Cairo.FontSlant Slant;
        public Cairo.FontExtents GetFontExtents()
        {
            using var surface = new Cairo.ImageSurface(Cairo.Format.Argb32, 1, 1);
            using var ctx = new Cairo.Context(surface);
            ctx.SetFontSize(UnscaledFontsize * Vintagestory.API.Config.RuntimeEnv.GUIScale);
            return ctx.FontExtents;
        }
        public Cairo.TextExtents GetTextExtents(string text)
        {
            using var surface = new Cairo.ImageSurface(Cairo.Format.Argb32, 1, 1);
            using var ctx = new Cairo.Context(surface);
            ctx.SetFontSize(UnscaledFontsize * Vintagestory.API.Config.RuntimeEnv.GUIScale);
            return ctx.TextExtents(text ?? "");
        }
        public double[] StrokeColor; public double StrokeWidth;
        public CairoFont WithStroke(double[] color, double width) { StrokeColor = color; StrokeWidth = width; return this; }
        public void SetupContext(Cairo.Context ctx)
        {
            ctx.SelectFontFace(Fontname, Slant, FontWeight);
            ctx.SetFontSize(UnscaledFontsize * Vintagestory.API.Config.RuntimeEnv.GUIScale);
            ctx.SetSourceRGBA(Color[0], Color[1], Color[2], Color[3]);
        }
        public CairoFont WithColor(double[] color) { Color = color; return this; }
        public CairoFont WithFontSize(float fontSize) { UnscaledFontsize = fontSize; return this; }
        public CairoFont WithWeight(Cairo.FontWeight weight) { FontWeight = weight; return this; }
        public CairoFont WithSlant(Cairo.FontSlant slant) { Slant = slant; return this; }
    }
}
