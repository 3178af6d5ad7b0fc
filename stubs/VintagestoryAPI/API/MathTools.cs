// Stand-in for Vintagestory.API.MathTools: positions, vectors and boxes.
using System;

namespace Vintagestory.API.MathTools
{
    public class BlockPos : IEquatable<BlockPos>
    {
        public int X;
        public int Y;
        public int Z;
        public int dimension;

        public BlockPos(int x, int y, int z, int dim = 0)
        {
            X = x;
            Y = y;
            Z = z;
            dimension = dim;
        }

        public BlockPos DownCopy(int length = 1) => new BlockPos(X, Y - length, Z, dimension);

        public Vec3d ToVec3d() => new Vec3d(X, Y, Z);

        public bool Equals(BlockPos other) => other != null && X == other.X && Y == other.Y && Z == other.Z && dimension == other.dimension;

        public override bool Equals(object obj) => Equals(obj as BlockPos);

        public override int GetHashCode() => HashCode.Combine(X, Y, Z, dimension);

        public override string ToString() => $"{X}, {Y}, {Z}";
    }

    public class Vec3d
    {
        public double X;
        public double Y;
        public double Z;

        public Vec3d()
        {
        }

        public Vec3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public Vec3d Add(double x, double y, double z)
        {
            X += x;
            Y += y;
            Z += z;
            return this;
        }

        public Vec3d AddCopy(double x, double y, double z) => new Vec3d(X + x, Y + y, Z + z);

        public Vec3d AddCopy(Vec3d other) => AddCopy(other.X, other.Y, other.Z);

        public Vec3d SubCopy(double x, double y, double z) => new Vec3d(X - x, Y - y, Z - z);

        public double Length() => Math.Sqrt(X * X + Y * Y + Z * Z);

        public float DistanceTo(Vec3d other) => (float)SubCopy(other.X, other.Y, other.Z).Length();

        public override string ToString() => $"({X:0.###}, {Y:0.###}, {Z:0.###})";
    }

    public class Vec3f
    {
        public static Vec3f Zero => new Vec3f(0, 0, 0);

        public float X;
        public float Y;
        public float Z;

        public Vec3f(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    public class Cuboidd
    {
        public double X1, Y1, Z1, X2, Y2, Z2;

        public Cuboidd(double x1, double y1, double z1, double x2, double y2, double z2)
        {
            X1 = x1;
            Y1 = y1;
            Z1 = z1;
            X2 = x2;
            Y2 = y2;
            Z2 = z2;
        }

        public double ShortestDistanceFrom(double x, double y, double z)
        {
            double dx = Math.Max(Math.Max(X1 - x, 0), x - X2);
            double dy = Math.Max(Math.Max(Y1 - y, 0), y - Y2);
            double dz = Math.Max(Math.Max(Z1 - z, 0), z - Z2);
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    public class Cuboidf
    {
        public float X1, Y1, Z1, X2, Y2, Z2;

        public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2)
        {
            X1 = x1;
            Y1 = y1;
            Z1 = z1;
            X2 = x2;
            Y2 = y2;
            Z2 = z2;
        }

        public float MaxY => Math.Max(Y1, Y2);
    }
}
