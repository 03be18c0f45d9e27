// Plain stand-in for the game's math tools: positions, vectors and facings.
using System;

namespace Vintagestory.API.MathTools
{
    public class BlockPos : IEquatable<BlockPos>
    {
        public int X, Y, Z;
        public int dimension;
        public BlockPos() { }
        public BlockPos(int dim) { dimension = dim; }
        public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }
        public void SetDimension(int dim) => dimension = dim;
        public int InternalY => Y + dimension * 32768;
        public Vec3f ToVec3f() => new Vec3f(X, Y, Z);
        public BlockPos(int x, int y, int z, int dim) { X = x; Y = y; Z = z; dimension = dim; }
        public int dimensionAware => dimension;
        public BlockPos Copy() => new BlockPos(X, Y, Z, dimension);
        public BlockPos Set(int x, int y, int z) { X = x; Y = y; Z = z; return this; }
        public BlockPos Set(BlockPos p) { X = p.X; Y = p.Y; Z = p.Z; return this; }
        public BlockPos Add(int dx, int dy, int dz) { X += dx; Y += dy; Z += dz; return this; }
        public BlockPos Add(BlockPos p) => Add(p.X, p.Y, p.Z);
        public BlockPos AddCopy(int dx, int dy, int dz) => new BlockPos(X + dx, Y + dy, Z + dz, dimension);
        public BlockPos AddCopy(float dx, float dy, float dz) => AddCopy((int)dx, (int)dy, (int)dz);
        public BlockPos AddCopy(BlockFacing f) => AddCopy(f.Normali.X, f.Normali.Y, f.Normali.Z);
        public BlockPos Offset(BlockFacing f) => Add(f.Normali.X, f.Normali.Y, f.Normali.Z);
        public BlockPos UpCopy(int d = 1) => AddCopy(0, d, 0);
        public BlockPos DownCopy(int d = 1) => AddCopy(0, -d, 0);
        public BlockPos Up(int d = 1) => Add(0, d, 0);
        public BlockPos Down(int d = 1) => Add(0, -d, 0);
        public Vec3d ToVec3d() => new Vec3d(X, Y, Z);
        public Vec3d ToVec3d_Center() => new Vec3d(X + 0.5, Y + 0.5, Z + 0.5);
        public int ManhattenDistance(BlockPos o) => Math.Abs(X - o.X) + Math.Abs(Y - o.Y) + Math.Abs(Z - o.Z);
        public double DistanceSqTo(double x, double y, double z) { double dx = X - x, dy = Y - y, dz = Z - z; return dx * dx + dy * dy + dz * dz; }
        public double DistanceSqToNearerEdge(double x, double y, double z)
        {
            double dx = x - Math.Clamp(x, X, X + 1), dy = y - Math.Clamp(y, Y, Y + 1), dz = z - Math.Clamp(z, Z, Z + 1);
            return dx * dx + dy * dy + dz * dz;
        }
        public float DistanceTo(BlockPos o) => (float)Math.Sqrt((double)(X - o.X) * (X - o.X) + (double)(Y - o.Y) * (Y - o.Y) + (double)(Z - o.Z) * (Z - o.Z));
        public double DistanceTo(Vec3d o) => Math.Sqrt((X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y) + (Z - o.Z) * (Z - o.Z));
        public bool Equals(BlockPos o) => o != null && o.X == X && o.Y == Y && o.Z == Z && o.dimension == dimension;
        public override bool Equals(object obj) => obj is BlockPos o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z, dimension);
        public override string ToString() => $"{X}, {Y}, {Z}";
        public static bool operator ==(BlockPos a, BlockPos b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(BlockPos a, BlockPos b) => !(a == b);
    }

    public class Vec3d
    {
        public double X, Y, Z;
        public Vec3d() { }
        public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vec3d(Vintagestory.API.Common.Entities.EntityPos pos) : this(pos.X, pos.Y, pos.Z) { }
        public static Vec3d Zero => new Vec3d();
        public Vec3d Clone() => new Vec3d(X, Y, Z);
        public Vec3d Add(double x, double y, double z) { X += x; Y += y; Z += z; return this; }
        public Vec3d Add(Vec3d v) => Add(v.X, v.Y, v.Z);
        public Vec3d AddCopy(double x, double y, double z) => new Vec3d(X + x, Y + y, Z + z);
        public Vec3d AddCopy(Vec3d v) => AddCopy(v.X, v.Y, v.Z);
        public Vec3d Sub(Vec3d v) { X -= v.X; Y -= v.Y; Z -= v.Z; return this; }
        public Vec3d SubCopy(Vec3d v) => new Vec3d(X - v.X, Y - v.Y, Z - v.Z);
        public Vec3d Set(double x, double y, double z) { X = x; Y = y; Z = z; return this; }
        public Vec3d Mul(double f) { X *= f; Y *= f; Z *= f; return this; }
        public double Length() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double LengthSq() => X * X + Y * Y + Z * Z;
        public Vec3d Normalize() { var l = Length(); if (l > 0) { X /= l; Y /= l; Z /= l; } return this; }
        public double DistanceTo(Vec3d o) => Math.Sqrt(SquareDistanceTo(o));
        public double SquareDistanceTo(Vec3d o) => (X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y) + (Z - o.Z) * (Z - o.Z);
        public double Dot(Vec3d o) => X * o.X + Y * o.Y + Z * o.Z;
        public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z));
        public Vec3f ToVec3f() => new Vec3f((float)X, (float)Y, (float)Z);
        public override string ToString() => $"{X}, {Y}, {Z}";
    }

    public class Vec3f
    {
        public float X, Y, Z;
        public Vec3f() { }
        public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static Vec3f Zero => new Vec3f();
        public Vec3f Add(float x, float y, float z) { X += x; Y += y; Z += z; return this; }
        public float Length() => (float)Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vec3f Normalize() { var l = Length(); if (l > 0) { X /= l; Y /= l; Z /= l; } return this; }
        public Vec3f Clone() => new Vec3f(X, Y, Z);
        public Vec3f Set(float x, float y, float z) { X = x; Y = y; Z = z; return this; }
        public float Dot(Vec3f o) => X * o.X + Y * o.Y + Z * o.Z;
        public override string ToString() => $"{X}, {Y}, {Z}";
    }

    public class Vec3i
    {
        public int X, Y, Z;
        public Vec3i() { }
        public Vec3i(int x, int y, int z) { X = x; Y = y; Z = z; }
    }

    public class Vec2f
    {
        public float X, Y;
        public Vec2f() { }
        public Vec2f(float x, float y) { X = x; Y = y; }
    }

    public class Vec4f
    {
        public float R, G, B, A;
        public Vec4f() { }
        public Vec4f(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
        public float X { get => R; set => R = value; }
        public float Y { get => G; set => G = value; }
        public float Z { get => B; set => B = value; }
        public float W { get => A; set => A = value; }
    }

    public enum EnumAxis { X, Y, Z }

    public class BlockFacing
    {
        public static readonly BlockFacing NORTH = new BlockFacing("north", 0, new Vec3i(0, 0, -1), 90, EnumAxis.Z);
        public static readonly BlockFacing EAST = new BlockFacing("east", 1, new Vec3i(1, 0, 0), 0, EnumAxis.X);
        public static readonly BlockFacing SOUTH = new BlockFacing("south", 2, new Vec3i(0, 0, 1), 270, EnumAxis.Z);
        public static readonly BlockFacing WEST = new BlockFacing("west", 3, new Vec3i(-1, 0, 0), 180, EnumAxis.X);
        public static readonly BlockFacing UP = new BlockFacing("up", 4, new Vec3i(0, 1, 0), 0, EnumAxis.Y);
        public static readonly BlockFacing DOWN = new BlockFacing("down", 5, new Vec3i(0, -1, 0), 0, EnumAxis.Y);
        public static readonly BlockFacing[] ALLFACES = { NORTH, EAST, SOUTH, WEST, UP, DOWN };
        public static readonly BlockFacing[] HORIZONTALS = { NORTH, EAST, SOUTH, WEST };
        public static readonly BlockFacing[] VERTICALS = { UP, DOWN };

        public string Code { get; }
        public int Index { get; }
        public Vec3i Normali { get; }
        public Vec3f Normalf => new Vec3f(Normali.X, Normali.Y, Normali.Z);
        /// <summary>
        /// Gives Index here, so north is 0 and east is 1, although HorizontalAngleDeg / 90 gives
        /// north 1 and east 0. The game ties this index to the angle order: east 0, north 1, west
        /// 2, south 3.
        /// </summary>
        public int HorizontalAngleIndex => Index < 4 ? Index : 0;
        public float HorizontalAngleDeg { get; }
        public EnumAxis Axis { get; }
        public bool IsHorizontal => Index < 4;
        public bool IsVertical => Index >= 4;
        BlockFacing(string code, int index, Vec3i n, float angle, EnumAxis axis) { Code = code; Index = index; Normali = n; HorizontalAngleDeg = angle; Axis = axis; }
        public BlockFacing Opposite => Index switch { 0 => SOUTH, 1 => WEST, 2 => NORTH, 3 => EAST, 4 => DOWN, _ => UP };
        public BlockFacing GetCW() => IsHorizontal ? HORIZONTALS[(Index + 1) % 4] : this;
        public BlockFacing GetCCW() => IsHorizontal ? HORIZONTALS[(Index + 3) % 4] : this;
        public static BlockFacing FromCode(string code) { foreach (var f in ALLFACES) if (f.Code == code?.ToLowerInvariant()) return f; return null; }
        public static BlockFacing FromFirstLetter(char c) { foreach (var f in ALLFACES) if (f.Code[0] == char.ToLowerInvariant(c)) return f; return null; }
        public static BlockFacing HorizontalFromAngle(float radians)
        {
            int i = (int)Math.Round(radians * 180 / Math.PI / 90) & 3;
            return new[] { EAST, NORTH, WEST, SOUTH }[i];
        }
        public override string ToString() => Code;
    }

    public class Cuboidf
    {
        public float XSize => X2 - X1; public float YSize => Y2 - Y1; public float ZSize => Z2 - Z1;
        public float X1, Y1, Z1, X2, Y2, Z2;
        public Cuboidf() { }
        public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }
        public static Cuboidf Default() => new Cuboidf(0, 0, 0, 1, 1, 1);
        public float MidX => (X1 + X2) / 2;
        public float MidZ => (Z1 + Z2) / 2;
        public float Width => X2 - X1;
        public float Length => Z2 - Z1;
        public Cuboidd ToDouble() => new Cuboidd { X1 = X1, Y1 = Y1, Z1 = Z1, X2 = X2, Y2 = Y2, Z2 = Z2 };
    }

    public class Cuboidi
    {
        public int X1, Y1, Z1, X2, Y2, Z2;
        public Cuboidi() { }
        public Cuboidi(int x1, int y1, int z1, int x2, int y2, int z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }
        public int MinX => Math.Min(X1, X2); public int MinY => Math.Min(Y1, Y2); public int MinZ => Math.Min(Z1, Z2);
        public int MaxX => Math.Max(X1, X2); public int MaxY => Math.Max(Y1, Y2); public int MaxZ => Math.Max(Z1, Z2);
        public int SizeX => MaxX - MinX; public int SizeY => MaxY - MinY; public int SizeZ => MaxZ - MinZ;
        public bool Contains(BlockPos pos) => pos.X >= MinX && pos.X <= MaxX && pos.Y >= MinY && pos.Y <= MaxY && pos.Z >= MinZ && pos.Z <= MaxZ;
    }
}
