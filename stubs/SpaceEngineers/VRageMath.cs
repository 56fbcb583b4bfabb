// Stand-in for Space Engineers (VRage.Math): vectors, colors, matrices and bounding volumes.
namespace VRageMath;

public enum ContainmentType { Disjoint, Contains, Intersects }

public struct Vector3
{
	public float X, Y, Z;
	public static readonly Vector3 Zero = default;
	public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
	public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
	public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
	public static bool operator ==(Vector3 a, Vector3D b) => (Vector3D)a == b;
	public static bool operator !=(Vector3 a, Vector3D b) => (Vector3D)a != b;
	public static implicit operator Vector3D(Vector3 v) => new(v.X, v.Y, v.Z);
	public override bool Equals(object o) => o is Vector3 v && v == this;
	public override int GetHashCode() => HashCode.Combine(X, Y, Z);
}

public struct Vector3D
{
	public double X, Y, Z;
	public static readonly Vector3D Zero = default;
	public Vector3D(double x, double y, double z) { X = x; Y = y; Z = z; }
	public Vector3D(double value) : this(value, value, value) { }
	public static Vector3D operator +(Vector3D a, Vector3D b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
	public static Vector3D operator -(Vector3D a, Vector3D b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
	public static Vector3D operator +(Vector3D a, double d) => a + new Vector3D(d);
	public static Vector3D operator -(Vector3D a, double d) => a - new Vector3D(d);
	public static Vector3D operator *(Vector3D a, double d) => new(a.X * d, a.Y * d, a.Z * d);
	public static Vector3D operator /(Vector3D a, double d) => a * (1 / d);
	public static Vector3D operator *(Vector3D a, Vector3D b) => new(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
	public static Vector3D operator /(Vector3D a, Vector3D b) => new(a.X / b.X, a.Y / b.Y, a.Z / b.Z);
	public static bool operator ==(Vector3D a, Vector3D b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
	public static bool operator !=(Vector3D a, Vector3D b) => !(a == b);
	public static implicit operator Vector3(Vector3D v) => new((float)v.X, (float)v.Y, (float)v.Z);
	public double LengthSquared() => X * X + Y * Y + Z * Z;
	public double Length() => Math.Sqrt(LengthSquared());
	/// <summary>
	/// A zero-length vector is left as it is and 0 is returned; VRageMath divides by the length
	/// with no check, so a zero vector turns into NaN components.
	/// </summary>
	public double Normalize() { double l = Length(); if (l > 0) this /= l; return l; }
	public static Vector3D Normalize(Vector3D v) { v.Normalize(); return v; }
	public static double Distance(Vector3D a, Vector3D b) => (a - b).Length();
	public double AbsMax() => Math.Max(Math.Abs(X), Math.Max(Math.Abs(Y), Math.Abs(Z)));
	public int AbsMaxComponent() => Math.Abs(X) >= Math.Abs(Y) ? (Math.Abs(X) >= Math.Abs(Z) ? 0 : 2) : (Math.Abs(Y) >= Math.Abs(Z) ? 1 : 2);
	public override bool Equals(object o) => o is Vector3D v && v == this;
	public override int GetHashCode() => HashCode.Combine(X, Y, Z);
	public override string ToString() => $"{{X:{X} Y:{Y} Z:{Z}}}";
}

public struct Vector3I
{
	public int X, Y, Z;
	public static readonly Vector3I Zero = default;
	public Vector3I(int x, int y, int z) { X = x; Y = y; Z = z; }
}

public struct Color
{
	public uint PackedValue;
	public Color(uint packedValue) { PackedValue = packedValue; }
	public Color(Vector3 rgb) => PackedValue = B(rgb.X) | B(rgb.Y) << 8 | B(rgb.Z) << 16 | 0xFF000000u;
	static uint B(float f) => (uint)Math.Clamp(MathF.Round(f * 255f), 0f, 255f);
	public Vector3 ToVector3() => new((PackedValue & 0xFF) / 255f, (PackedValue >> 8 & 0xFF) / 255f, (PackedValue >> 16 & 0xFF) / 255f);
	public static explicit operator Vector3(Color c) => c.ToVector3();
	public static Color Magenta => new(0xFFFF00FFu);
	public static Color Orange => new(0xFF00A5FFu);
}

public struct MatrixD
{
	public Vector3D Translation, Forward, Up;
	/// <summary>
	/// Only the three vectors are stored as given: forward and up are not normalized and no right
	/// vector is derived. VRageMath's CreateWorld normalizes them and builds a full 4x4 world
	/// matrix from their cross products.
	/// </summary>
	public static MatrixD CreateWorld(Vector3D position, Vector3 forward, Vector3 up) => new() { Translation = position, Forward = forward, Up = up };
}

public struct BoundingBoxD
{
	public Vector3D Min, Max;
	public BoundingBoxD(Vector3D min, Vector3D max) { Min = min; Max = max; }
	public Vector3D Center => (Min + Max) * 0.5;
	public Vector3D HalfExtents => (Max - Min) * 0.5;
	public ContainmentType Contains(Vector3D p) => p.X >= Min.X && p.X <= Max.X && p.Y >= Min.Y && p.Y <= Max.Y && p.Z >= Min.Z && p.Z <= Max.Z ? ContainmentType.Contains : ContainmentType.Disjoint;
	public bool Intersects(BoundingBoxD b) => Max.X >= b.Min.X && Min.X <= b.Max.X && Max.Y >= b.Min.Y && Min.Y <= b.Max.Y && Max.Z >= b.Min.Z && Min.Z <= b.Max.Z;
	public BoundingBoxD Include(BoundingBoxD b)
	{
		Min = new(Math.Min(Min.X, b.Min.X), Math.Min(Min.Y, b.Min.Y), Math.Min(Min.Z, b.Min.Z));
		Max = new(Math.Max(Max.X, b.Max.X), Math.Max(Max.Y, b.Max.Y), Math.Max(Max.Z, b.Max.Z));
		return this;
	}
	public BoundingBoxD Inflate(double d) { Min -= d; Max += d; return this; }
	public BoundingBoxD GetInflated(Vector3D v) => new(Min - v, Max + v);
	public BoundingBoxD Translate(Vector3D v) { Min += v; Max += v; return this; }
	public static BoundingBoxD CreateFromSphere(BoundingSphereD s) => new(s.Center - s.Radius, s.Center + s.Radius);
	public static void CreateFromSphere(ref BoundingSphereD s, out BoundingBoxD box) => box = CreateFromSphere(s);
}

public struct BoundingSphereD
{
	public Vector3D Center;
	public double Radius;
	public BoundingSphereD(Vector3D center, double radius) { Center = center; Radius = radius; }
	public BoundingBoxD GetBoundingBox() => BoundingBoxD.CreateFromSphere(this);
	public BoundingSphereD Include(BoundingSphereD s)
	{
		double d = Vector3D.Distance(Center, s.Center);
		if (d + s.Radius <= Radius) return this;
		if (d + Radius <= s.Radius) return s;
		double r = (d + Radius + s.Radius) / 2;
		return new(Center + (s.Center - Center) * ((r - Radius) / d), r);
	}
}
