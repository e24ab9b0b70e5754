/*
 * Stand-in for the game: the maths types (vectors, block positions, entity positions, boxes,
 * matrices) that this mod's code uses, written from its calls.
 */
using System;

namespace Vintagestory.API.MathTools
{
    public class Vec3d
    {
        public double X, Y, Z;
        public Vec3d() { }
        public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vec3d Add(double x, double y, double z) { X += x; Y += y; Z += z; return this; }
        public Vec3d Add(Vec3d v) => Add(v.X, v.Y, v.Z);
        public Vec3d AddCopy(double x, double y, double z) => new Vec3d(X + x, Y + y, Z + z);
        public Vec3d SubCopy(Vec3d v) => new Vec3d(X - v.X, Y - v.Y, Z - v.Z);
        public Vec3d Set(double x, double y, double z) { X = x; Y = y; Z = z; return this; }
        public Vec3d Set(Vec3d v) => Set(v.X, v.Y, v.Z);
        public Vec3d Clone() => new Vec3d(X, Y, Z);
        public double Length() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double LengthSq() => X * X + Y * Y + Z * Z;
        public Vec3d Normalize() { double l = Length(); if (l > 0) { X /= l; Y /= l; Z /= l; } return this; }
        public float SquareDistanceTo(Vec3d v) => (float)((X - v.X) * (X - v.X) + (Y - v.Y) * (Y - v.Y) + (Z - v.Z) * (Z - v.Z));
        public float DistanceTo(Vec3d v) => (float)Math.Sqrt(SquareDistanceTo(v));
        public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z));
        public override string ToString() => $"({X:0.###}, {Y:0.###}, {Z:0.###})";
    }

    public class Vec3f
    {
        public float X, Y, Z;
        public Vec3f() { }
        public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public class BlockPos
    {
        public int X, Y, Z, dimension;
        public BlockPos() { }
        public BlockPos(int dim) { dimension = dim; }
        public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }
        public BlockPos Set(int x, int y, int z) { X = x; Y = y; Z = z; return this; }
        public BlockPos UpCopy(int n = 1) => new BlockPos(X, Y + n, Z);
        public BlockPos DownCopy(int n = 1) => new BlockPos(X, Y - n, Z);
        public BlockPos Copy() => new BlockPos(X, Y, Z);
        public override bool Equals(object o) => o is BlockPos p && p.X == X && p.Y == Y && p.Z == Z;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"{X}, {Y}, {Z}";
    }

    /// <summary>
    /// Position, facing and motion of an entity; motion is in blocks per 1/60 s. A level look has
    /// Pitch pi: pi minus the pitch is the look's elevation, as the mod's shield cover reads it.
    /// </summary>
    public class EntityPos
    {
        public double X, Y, Z;
        public float Yaw, Pitch = (float)Math.PI, Roll;
        public Vec3d Motion = new Vec3d();
        public Vec3d XYZ => new Vec3d(X, Y, Z);
        public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z));
        public void SetPos(double x, double y, double z) { X = x; Y = y; Z = z; }
        public void SetFrom(EntityPos p) { X = p.X; Y = p.Y; Z = p.Z; Yaw = p.Yaw; Pitch = p.Pitch; Roll = p.Roll; Motion.Set(p.Motion); }
        /// <summary>Yaw 0 looks along +Z, yaw pi/2 along +X; a pitch above pi looks down.</summary>
        public Vec3f GetViewVector()
        {
            double elevation = Math.PI - Pitch, cp = Math.Cos(elevation);
            return new Vec3f((float)(Math.Sin(Yaw) * cp), (float)Math.Sin(elevation), (float)(Math.Cos(Yaw) * cp));
        }
        public float SquareDistanceTo(EntityPos p) => (float)((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y) + (Z - p.Z) * (Z - p.Z));
        public float DistanceTo(EntityPos p) => (float)Math.Sqrt(SquareDistanceTo(p));
    }

    public class Cuboidf
    {
        public float X1, Y1, Z1, X2, Y2, Z2;
        public Cuboidf() { }
        public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }
        public float XSize => X2 - X1;
    }

    public class Matrixf
    {
        public float[] Values = Identity();
        public static float[] Identity() => new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
    }

    public class BlockFacing
    {
        /// <summary>
        /// Only north is defined in this stub, whereas the game's BlockFacing also defines east,
        /// south, west, up and down.
        /// </summary>
        public static readonly BlockFacing NORTH = new BlockFacing("north");
        public string Code;
        BlockFacing(string code) { Code = code; }
    }

    public static class GameMath
    {
        public const float PI = (float)Math.PI, TWOPI = (float)(Math.PI * 2), DEG2RAD = (float)Math.PI / 180f, RAD2DEG = 180f / (float)Math.PI;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static double Clamp(double v, double min, double max) => v < min ? min : v > max ? max : v;
        /// <summary>The signed shortest angle from start to end, in -pi..pi.</summary>
        public static float AngleRadDistance(float start, float end)
        {
            double d = (end - start) % TWOPI;
            if (d > Math.PI) d -= TWOPI;
            if (d < -Math.PI) d += TWOPI;
            return (float)d;
        }
    }
}
