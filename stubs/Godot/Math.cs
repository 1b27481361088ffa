// Stand-in for the Godot engine's C# API (no renderer, no physics solver, no sound): math types.
using System.Globalization;

namespace Godot;

public static class Mathf
{
    public const float Pi = MathF.PI, Tau = MathF.Tau;
    public static bool IsEqualApprox(float a, float b) => a == b || MathF.Abs(a - b) < MathF.Max(1e-6f * MathF.Abs(a), 1e-6f);
    public static float Abs(float s) => MathF.Abs(s);
    public static int Abs(int s) => Math.Abs(s);
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static int Max(int a, int b) => Math.Max(a, b);
    public static int Min(int a, int b) => Math.Min(a, b);
    public static float Max(float a, float b) => MathF.Max(a, b);
    public static float Min(float a, float b) => MathF.Min(a, b);
    internal static string F(float v) => v.ToString(CultureInfo.InvariantCulture);
}

public struct Vector2 : IEquatable<Vector2>
{
    public float X, Y;
    public Vector2(float x, float y) { X = x; Y = y; }
    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);
    public static Vector2 Up => new(0, -1);
    public static Vector2 Down => new(0, 1);
    public static Vector2 Left => new(-1, 0);
    public static Vector2 Right => new(1, 0);
    public static Vector2 FromAngle(float angle) => new(MathF.Cos(angle), MathF.Sin(angle));
    public readonly float Angle() => MathF.Atan2(Y, X);
    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
    public readonly Vector2 Normalized() { float l = Length(); return l == 0 ? this : this / l; }
    public readonly Vector2 Lerp(Vector2 to, float weight) => this + (to - this) * weight;
    public readonly Vector2 LimitLength(float length = 1) { float l = Length(); return l > 0 && l > length ? this / l * length : this; }
    public readonly Vector2 Max(Vector2 with) => new(MathF.Max(X, with.X), MathF.Max(Y, with.Y));
    public readonly Vector2 Min(Vector2 with) => new(MathF.Min(X, with.X), MathF.Min(Y, with.Y));
    public readonly Vector2 Orthogonal() => new(Y, -X);
    public readonly Vector2 Round() => new(MathF.Round(X, MidpointRounding.AwayFromZero), MathF.Round(Y, MidpointRounding.AwayFromZero));
    public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.X + right.X, left.Y + right.Y);
    public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.X - right.X, left.Y - right.Y);
    public static Vector2 operator -(Vector2 vec) => new(-vec.X, -vec.Y);
    public static Vector2 operator *(Vector2 left, Vector2 right) => new(left.X * right.X, left.Y * right.Y);
    public static Vector2 operator *(Vector2 vec, float scale) => new(vec.X * scale, vec.Y * scale);
    public static Vector2 operator *(float scale, Vector2 vec) => vec * scale;
    public static Vector2 operator /(Vector2 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor);
    public static Vector2 operator /(Vector2 vec, Vector2 divisorv) => new(vec.X / divisorv.X, vec.Y / divisorv.Y);
    public static bool operator ==(Vector2 left, Vector2 right) => left.Equals(right);
    public static bool operator !=(Vector2 left, Vector2 right) => !left.Equals(right);
    public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object obj) => obj is Vector2 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({Mathf.F(X)}, {Mathf.F(Y)})";
}

public struct Vector2I : IEquatable<Vector2I>
{
    public int X, Y;
    public Vector2I(int x, int y) { X = x; Y = y; }
    public static implicit operator Vector2(Vector2I value) => new(value.X, value.Y);
    public static explicit operator Vector2I(Vector2 value) => new((int)value.X, (int)value.Y);
    public static bool operator ==(Vector2I left, Vector2I right) => left.Equals(right);
    public static bool operator !=(Vector2I left, Vector2I right) => !left.Equals(right);
    public readonly bool Equals(Vector2I other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object obj) => obj is Vector2I other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X}, {Y})";
}

public struct Vector3 : IEquatable<Vector3>
{
    public float X, Y, Z;
    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
    public static Vector3 Zero => new(0, 0, 0);
    public static Vector3 One => new(1, 1, 1);
    public static Vector3 Up => new(0, 1, 0);
    public static Vector3 Right => new(1, 0, 0);
    public static Vector3 Back => new(0, 0, 1);
    /// <summary>
    /// Any axis other than 0 or 1 reads and writes Z here, whereas Godot's Vector3 indexer throws
    /// for an index outside 0 to 2.
    /// </summary>
    internal float this[int axis] { readonly get => axis == 0 ? X : axis == 1 ? Y : Z; set { if (axis == 0) X = value; else if (axis == 1) Y = value; else Z = value; } }
    public readonly float Dot(Vector3 with) => X * with.X + Y * with.Y + Z * with.Z;
    internal readonly Vector3 Cross(Vector3 with) => new(Y * with.Z - Z * with.Y, Z * with.X - X * with.Z, X * with.Y - Y * with.X);
    public readonly float Length() => MathF.Sqrt(Dot(this));
    public readonly float DistanceTo(Vector3 to) => (to - this).Length();
    public readonly Vector3 Normalized() { float l = Length(); return l == 0 ? this : this * (1 / l); }
    public readonly bool IsEqualApprox(Vector3 other) => Mathf.IsEqualApprox(X, other.X) && Mathf.IsEqualApprox(Y, other.Y) && Mathf.IsEqualApprox(Z, other.Z);
    public static Vector3 operator +(Vector3 left, Vector3 right) => new(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
    public static Vector3 operator -(Vector3 left, Vector3 right) => new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
    public static Vector3 operator -(Vector3 vec) => new(-vec.X, -vec.Y, -vec.Z);
    public static Vector3 operator *(Vector3 vec, float scale) => new(vec.X * scale, vec.Y * scale, vec.Z * scale);
    public static Vector3 operator *(float scale, Vector3 vec) => vec * scale;
    public static bool operator ==(Vector3 left, Vector3 right) => left.Equals(right);
    public static bool operator !=(Vector3 left, Vector3 right) => !left.Equals(right);
    public readonly bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
    public override readonly bool Equals(object obj) => obj is Vector3 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => $"({Mathf.F(X)}, {Mathf.F(Y)}, {Mathf.F(Z)})";
}

public struct Rect2 : IEquatable<Rect2>
{
    public Vector2 Position, Size;
    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
    public Rect2(float x, float y, float width, float height) : this(new(x, y), new(width, height)) { }
    public Vector2 End { readonly get => Position + Size; set => Size = value - Position; }
    public readonly Vector2 GetCenter() => Position + Size / 2;
    public readonly bool HasArea() => Size.X > 0 && Size.Y > 0;
    public readonly bool HasPoint(Vector2 point) => point.X >= Position.X && point.Y >= Position.Y && point.X < Position.X + Size.X && point.Y < Position.Y + Size.Y;
    public readonly bool Encloses(Rect2 b) => b.Position.X >= Position.X && b.Position.Y >= Position.Y && b.End.X <= End.X && b.End.Y <= End.Y;
    public readonly Rect2 Grow(float by) => new(Position.X - by, Position.Y - by, Size.X + 2 * by, Size.Y + 2 * by);
    public readonly Rect2 GrowIndividual(float left, float top, float right, float bottom) => new(Position.X - left, Position.Y - top, Size.X + left + right, Size.Y + top + bottom);
    public readonly bool Intersects(Rect2 b, bool includeBorders = false) => includeBorders
        ? Position.X <= b.Position.X + b.Size.X && b.Position.X <= Position.X + Size.X && Position.Y <= b.Position.Y + b.Size.Y && b.Position.Y <= Position.Y + Size.Y
        : Position.X < b.Position.X + b.Size.X && b.Position.X < Position.X + Size.X && Position.Y < b.Position.Y + b.Size.Y && b.Position.Y < Position.Y + Size.Y;
    public static bool operator ==(Rect2 left, Rect2 right) => left.Equals(right);
    public static bool operator !=(Rect2 left, Rect2 right) => !left.Equals(right);
    public readonly bool Equals(Rect2 other) => Position == other.Position && Size == other.Size;
    public override readonly bool Equals(object obj) => obj is Rect2 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
    public override readonly string ToString() => $"{Position}, {Size}";
}

public struct Color : IEquatable<Color>
{
    public float R, G, B, A;
    public Color(float r, float g, float b, float a = 1) { R = r; G = g; B = b; A = a; }
    public Color(Color c, float a = 1) : this(c.R, c.G, c.B, a) { }
    /// <summary>
    /// Only hex codes parse in this stub, whereas Godot's string constructor also accepts color
    /// names, which throw here.
    /// </summary>
    public Color(string code) : this(code, 1) { }
    public Color(string code, float alpha)
    {
        // HTML notation: #rgb, #rgba, #rrggbb or #rrggbbaa, the '#' optional; alpha is overridden.
        string hex = code.TrimStart('#');
        if (hex.Length is 3 or 4) hex = string.Concat(hex.Select(c => new string(c, 2)));
        if (hex.Length is not (6 or 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
            throw new ArgumentException("Invalid color code: " + code);
        if (hex.Length == 6) v = v << 8 | 0xff;
        R = (v >> 24) / 255f; G = (v >> 16 & 0xff) / 255f; B = (v >> 8 & 0xff) / 255f; A = alpha;
    }
    public static bool operator ==(Color left, Color right) => left.Equals(right);
    public static bool operator !=(Color left, Color right) => !left.Equals(right);
    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly bool Equals(object obj) => obj is Color other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override readonly string ToString() => $"({Mathf.F(R)}, {Mathf.F(G)}, {Mathf.F(B)}, {Mathf.F(A)})";
}

public static class Colors
{
    public static Color Transparent => new(1, 1, 1, 0);
    public static Color White => new(1, 1, 1);
}

public struct Quaternion
{
    public float X, Y, Z, W;
    public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    public Quaternion(Vector3 axis, float angle)
    {
        // Dividing by the axis length lets any nonzero axis through, whereas Godot's constructor
        // rejects an axis that is not normalized.
        float s = MathF.Sin(angle / 2) / MathF.Max(axis.Length(), 1e-12f);
        X = axis.X * s; Y = axis.Y * s; Z = axis.Z * s; W = MathF.Cos(angle / 2);
    }
    internal static Quaternion Identity => new(0, 0, 0, 1);
    internal readonly float Dot(Quaternion b) => X * b.X + Y * b.Y + Z * b.Z + W * b.W;
    /// <summary>
    /// A zero quaternion gives Identity here, whereas Godot divides by the zero length and gets NaN
    /// components.
    /// </summary>
    public readonly Quaternion Normalized() { float l = MathF.Sqrt(Dot(this)); return l == 0 ? Identity : new(X / l, Y / l, Z / l, W / l); }
    public readonly Quaternion Slerp(Quaternion to, float weight)
    {
        float cos = Dot(to);
        if (cos < 0) { cos = -cos; to = new(-to.X, -to.Y, -to.Z, -to.W); }
        float a = 1 - weight, b = weight;
        if (1 - cos > 1e-6f)
        {
            float omega = MathF.Acos(Math.Clamp(cos, -1, 1)), sin = MathF.Sin(omega);
            a = MathF.Sin((1 - weight) * omega) / sin; b = MathF.Sin(weight * omega) / sin;
        }
        return new(a * X + b * to.X, a * Y + b * to.Y, a * Z + b * to.Z, a * W + b * to.W);
    }
    public static Quaternion operator *(Quaternion l, Quaternion r) => new(
        l.W * r.X + l.X * r.W + l.Y * r.Z - l.Z * r.Y,
        l.W * r.Y + l.Y * r.W + l.Z * r.X - l.X * r.Z,
        l.W * r.Z + l.Z * r.W + l.X * r.Y - l.Y * r.X,
        l.W * r.W - l.X * r.X - l.Y * r.Y - l.Z * r.Z);
    public override readonly string ToString() => $"({Mathf.F(X)}, {Mathf.F(Y)}, {Mathf.F(Z)}, {Mathf.F(W)})";
}

/// <summary>3x3 matrix stored as its columns X, Y and Z.</summary>
public struct Basis
{
    public Vector3 X, Y, Z;
    internal Basis(Vector3 x, Vector3 y, Vector3 z) { X = x; Y = y; Z = z; }
    public Basis(Quaternion q)
    {
        float s = 2 / MathF.Max(q.Dot(q), 1e-12f), xs = q.X * s, ys = q.Y * s, zs = q.Z * s;
        float wx = q.W * xs, wy = q.W * ys, wz = q.W * zs, xx = q.X * xs, xy = q.X * ys, xz = q.X * zs, yy = q.Y * ys, yz = q.Y * zs, zz = q.Z * zs;
        X = new(1 - (yy + zz), xy + wz, xz - wy);
        Y = new(xy - wz, 1 - (xx + zz), yz + wx);
        Z = new(xz + wy, yz - wx, 1 - (xx + yy));
    }
    public Basis(Vector3 axis, float angle) : this(new Quaternion(axis, angle)) { }
    public static Basis Identity => new(new(1, 0, 0), new(0, 1, 0), new(0, 0, 1));
    internal readonly float Determinant() => X.Dot(Y.Cross(Z));
    public readonly Basis Inverse()
    {
        // The rows of the inverse are the cofactor cross products divided by the determinant.
        float inv = 1 / Determinant();
        Vector3 r0 = Y.Cross(Z) * inv, r1 = Z.Cross(X) * inv, r2 = X.Cross(Y) * inv;
        return new(new(r0.X, r1.X, r2.X), new(r0.Y, r1.Y, r2.Y), new(r0.Z, r1.Z, r2.Z));
    }
    public readonly Quaternion GetRotationQuaternion()
    {
        // Orthonormalize (Gram-Schmidt), flip a reflection, then read the rotation matrix.
        Vector3 x = X.Normalized(), y = (Y - x * x.Dot(Y)).Normalized(), z = (Z - x * x.Dot(Z) - y * y.Dot(Z)).Normalized();
        if (x.Dot(y.Cross(z)) < 0) { x = -x; y = -y; z = -z; }
        float trace = x.X + y.Y + z.Z;
        Quaternion q;
        if (trace > 0) { float s = MathF.Sqrt(trace + 1) * 2; q = new((y.Z - z.Y) / s, (z.X - x.Z) / s, (x.Y - y.X) / s, s / 4); }
        else if (x.X > y.Y && x.X > z.Z) { float s = MathF.Sqrt(1 + x.X - y.Y - z.Z) * 2; q = new(s / 4, (y.X + x.Y) / s, (z.X + x.Z) / s, (y.Z - z.Y) / s); }
        else if (y.Y > z.Z) { float s = MathF.Sqrt(1 + y.Y - x.X - z.Z) * 2; q = new((y.X + x.Y) / s, s / 4, (z.Y + y.Z) / s, (z.X - x.Z) / s); }
        else { float s = MathF.Sqrt(1 + z.Z - x.X - y.Y) * 2; q = new((z.X + x.Z) / s, (z.Y + y.Z) / s, s / 4, (x.Y - y.X) / s); }
        return q.Normalized();
    }
    internal static Basis LookingAt(Vector3 direction, Vector3 up)
    {
        Vector3 z = -direction.Normalized(), x = up.Cross(z).Normalized();
        return new(x, z.Cross(x), z);
    }
    public static Vector3 operator *(Basis basis, Vector3 vector) => basis.X * vector.X + basis.Y * vector.Y + basis.Z * vector.Z;
    public static Basis operator *(Basis left, Basis right) => new(left * right.X, left * right.Y, left * right.Z);
}

public struct Transform3D
{
    public Basis Basis;
    public Vector3 Origin;
    public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }
    internal static Transform3D Identity => new(Basis.Identity, Vector3.Zero);
    internal readonly Transform3D AffineInverse() { Basis inv = Basis.Inverse(); return new(inv, -(inv * Origin)); }
    public static Vector3 operator *(Transform3D transform, Vector3 vector) => transform.Basis * vector + transform.Origin;
    public static Transform3D operator *(Transform3D left, Transform3D right) => new(left.Basis * right.Basis, left * right.Origin);
}

public struct Transform2D
{
    public Vector2 X, Y, Origin;
    public Transform2D(Vector2 xAxis, Vector2 yAxis, Vector2 originPos) { X = xAxis; Y = yAxis; Origin = originPos; }
    public static Transform2D Identity => new(new(1, 0), new(0, 1), Vector2.Zero);
    internal readonly Vector2 BasisXform(Vector2 v) => X * v.X + Y * v.Y;
    internal readonly Vector2 Scale => new(X.Length(), Y.Length());
    public readonly Transform2D AffineInverse()
    {
        // A singular basis gives a zero inverse here, because inv is 0, and Origin then comes out
        // zero too, whereas Godot throws on a zero determinant.
        float det = X.X * Y.Y - X.Y * Y.X, inv = det == 0 ? 0 : 1 / det;
        Transform2D t = new(new(Y.Y * inv, -X.Y * inv), new(-Y.X * inv, X.X * inv), Vector2.Zero);
        t.Origin = -t.BasisXform(Origin);
        return t;
    }
    public static Vector2 operator *(Transform2D transform, Vector2 vector) => transform.BasisXform(vector) + transform.Origin;
    public static Transform2D operator *(Transform2D left, Transform2D right) => new(left.BasisXform(right.X), left.BasisXform(right.Y), left * right.Origin);
    public override readonly string ToString() => $"[X: {X}, Y: {Y}, O: {Origin}]";
}
