// Plain stand-in for the game's double-precision box and its collision push-outs.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.MathTools
{
    public class Cuboidd
    {
        public double X1, Y1, Z1, X2, Y2, Z2;
        public Cuboidd() { }
        public Cuboidd(double x1, double y1, double z1, double x2, double y2, double z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }
        public Cuboidd Translate(double x, double y, double z) { X1 += x; Y1 += y; Z1 += z; X2 += x; Y2 += y; Z2 += z; return this; }
        public double ShortestDistanceFrom(double x, double y, double z)
        {
            double dx = Math.Max(0, Math.Max(X1 - x, x - X2)), dy = Math.Max(0, Math.Max(Y1 - y, y - Y2)), dz = Math.Max(0, Math.Max(Z1 - z, z - Z2));
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
        /// <summary>How far a box moving by motx may go along X before it touches this one (motx when it never does).</summary>
        public double pushOutX(Cuboidd from, double motx, ref EnumPushDirection direction) => PushOut(from.Y1, from.Y2, from.Z1, from.Z2, Y1, Y2, Z1, Z2, from.X1, from.X2, X1, X2, motx, ref direction);
        public double pushOutY(Cuboidd from, double moty, ref EnumPushDirection direction) => PushOut(from.X1, from.X2, from.Z1, from.Z2, X1, X2, Z1, Z2, from.Y1, from.Y2, Y1, Y2, moty, ref direction);
        public double pushOutZ(Cuboidd from, double motz, ref EnumPushDirection direction) => PushOut(from.X1, from.X2, from.Y1, from.Y2, X1, X2, Y1, Y2, from.Z1, from.Z2, Z1, Z2, motz, ref direction);
        static double PushOut(double a1, double a2, double b1, double b2, double oa1, double oa2, double ob1, double ob2, double f1, double f2, double o1, double o2, double mot, ref EnumPushDirection direction)
        {
            direction = EnumPushDirection.None;
            if (a2 <= oa1 || a1 >= oa2 || b2 <= ob1 || b1 >= ob2) return mot;
            if (mot > 0 && f2 <= o1 && f2 + mot > o1) { direction = EnumPushDirection.Negative; return o1 - f2; }
            if (mot < 0 && f1 >= o2 && f1 + mot < o2) { direction = EnumPushDirection.Positive; return o2 - f1; }
            return mot;
        }
    }
}
