// Plain stand-in for the game's colour helpers: ints packed as a, r, g, b bytes.
using System;

namespace Vintagestory.API.MathTools
{
    public static class ColorUtil
    {
        public static readonly double[] BlackArgbDouble = { 0, 0, 0, 1 };
        public static byte ColorR(int color) => (byte)(color >> 16);
        public static byte ColorG(int color) => (byte)(color >> 8);
        public static byte ColorB(int color) => (byte)color;
        public static byte ColorA(int color) => (byte)(color >> 24);
        public static readonly Vec4f WhiteArgbVec = new Vec4f(1, 1, 1, 1);
        public static int ToRgba(int a, int r, int g, int b) => (a << 24) | (r << 16) | (g << 8) | b;
        public static int ReverseColorBytes(int color) => (int)((uint)color & 0xff00ff00) | ((color >> 16) & 0xff) | ((color & 0xff) << 16);
        public static int HsvToRgba(int h, int s, int v, int a = 255)
        {
            if (s == 0) return ToRgba(a, v, v, v);
            int region = h / 43, rem = (h - region * 43) * 6;
            int p = (v * (255 - s)) >> 8, q = (v * (255 - ((s * rem) >> 8))) >> 8, t = (v * (255 - ((s * (255 - rem)) >> 8))) >> 8;
            return region switch { 0 => ToRgba(a, v, t, p), 1 => ToRgba(a, q, v, p), 2 => ToRgba(a, p, v, t), 3 => ToRgba(a, p, q, v), 4 => ToRgba(a, t, p, v), _ => ToRgba(a, v, p, q) };
        }
        public static int ColorFromRgba(int r, int g, int b, int a) => (a << 24) | (b << 16) | (g << 8) | r;
        public static int ColorFromRgba(double[] rgba) => ColorFromRgba((int)(rgba[0] * 255), (int)(rgba[1] * 255), (int)(rgba[2] * 255), (int)(rgba[3] * 255));
    }
}
