using System;
using System.Collections.Generic;

namespace RenteVo.Anchor
{
    /// <summary>
    /// Pure 2-D (X–Z) geometry for an anchor network: the minimum enclosing circle of the
    /// anchor positions, via Welzl's algorithm. No Vintage Story references, no side
    /// effects — safe to call from server and client.
    /// </summary>
    public static class NetworkGeometry
    {
        public readonly struct Circle
        {
            public readonly double Cx, Cz, R;
            public Circle(double cx, double cz, double r) { Cx = cx; Cz = cz; R = r; }
            public bool Contains(double x, double z)
            {
                double dx = x - Cx, dz = z - Cz;
                // Absolute epsilon scaled to the radius: rounded coordinates can sit a
                // hair outside an exactly enclosing circle.
                double eps = 1e-7 * (1.0 + R);
                // With R = 100 the allowed slack is about 1e-5 blocks.
                return Math.Sqrt(dx * dx + dz * dz) <= R + eps;
            }
        }

        /// <summary>
        /// Minimum enclosing circle of the points. Deterministic Welzl (no shuffle): the
        /// input order is used as given. Zero points → zero circle at the origin; one
        /// point → that point with radius 0.
        /// </summary>
        public static Circle ComputeMec(IReadOnlyList<(double x, double z)>? points)
        {
            if (points == null || points.Count == 0) return new Circle(0, 0, 0);
            // The points are copied so the recursion never touches the caller's list.
            var p = new List<(double, double)>(points);
            // The three boundary slots are shared across the recursion and overwritten in place; b
            // tracks how many are currently valid.
            return Welzl(p, p.Count, new (double, double)[3], 0);
        }

        private static Circle Welzl(List<(double x, double z)> pts, int n, (double x, double z)[] boundary, int b)
        {
            // Recursion depth grows with the point count, one frame per point, so very large
            // networks can exhaust the stack.
            if (n == 0 || b == 3) return Trivial(boundary, b);
            (double x, double z) pt = pts[n - 1];
            Circle c = Welzl(pts, n - 1, boundary, b);
            if (c.Contains(pt.x, pt.z)) return c;
            boundary[b] = pt;
            return Welzl(pts, n - 1, boundary, b + 1);
        }

        private static Circle Trivial((double x, double z)[] boundary, int b)
        {
            switch (b)
            {
                case 0: return new Circle(0, 0, 0);
                case 1: return new Circle(boundary[0].x, boundary[0].z, 0);
                case 2: return FromDiameter(boundary[0], boundary[1]);
                default:
                    // The diameter circles are tried first because with three boundary points the
                    // smallest circle often rests on just two of them.
                    Circle c01 = FromDiameter(boundary[0], boundary[1]);
                    if (c01.Contains(boundary[2].x, boundary[2].z)) return c01;
                    Circle c02 = FromDiameter(boundary[0], boundary[2]);
                    if (c02.Contains(boundary[1].x, boundary[1].z)) return c02;
                    Circle c12 = FromDiameter(boundary[1], boundary[2]);
                    if (c12.Contains(boundary[0].x, boundary[0].z)) return c12;
                    return Circumcircle(boundary[0], boundary[1], boundary[2]);
            }
        }

        private static Circle FromDiameter((double x, double z) a, (double x, double z) b)
        {
            double cx = (a.x + b.x) / 2, cz = (a.z + b.z) / 2;
            double dx = a.x - cx, dz = a.z - cz;
            return new Circle(cx, cz, Math.Sqrt(dx * dx + dz * dz));
        }

        private static Circle Circumcircle((double x, double z) a, (double x, double z) b, (double x, double z) c)
        {
            double d = 2 * (a.x * (b.z - c.z) + b.x * (c.z - a.z) + c.x * (a.z - b.z));
            // A near-zero determinant means collinear points, which would make the circumcenter
            // divide by about zero.
            if (Math.Abs(d) < 1e-12)
            {
                // Degenerate triangle: the points are collinear. The largest pairwise
                // diameter circle contains all three points.
                Circle d01 = FromDiameter(a, b);
                Circle d02 = FromDiameter(a, c);
                Circle d12 = FromDiameter(b, c);
                Circle best = d01;
                if (d02.R > best.R) best = d02;
                if (d12.R > best.R) best = d12;
                return best;
            }
            double a2 = a.x * a.x + a.z * a.z, b2 = b.x * b.x + b.z * b.z, c2 = c.x * c.x + c.z * c.z;
            // This is the standard circumcenter formula; for example (0,0), (2,0), (0,2) gives
            // centre (1,1) and radius √2.
            double ux = (a2 * (b.z - c.z) + b2 * (c.z - a.z) + c2 * (a.z - b.z)) / d;
            double uz = (a2 * (c.x - b.x) + b2 * (a.x - c.x) + c2 * (b.x - a.x)) / d;
            double dr = a.x - ux, dz = a.z - uz;
            return new Circle(ux, uz, Math.Sqrt(dr * dr + dz * dz));
        }
    }
}
