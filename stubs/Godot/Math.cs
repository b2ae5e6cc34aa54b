// Stands in for the Godot engine: its math types (vectors, bases, transforms, colours, rectangles, Mathf), written plainly.
using System;
using System.Globalization;

namespace Godot;

/// <summary>Order in which Euler angles apply; only Godot's default YXZ is used.</summary>
public enum EulerOrder : long { Yxz = 2 }

/// <summary>A 2D vector.</summary>
public struct Vector2 : IEquatable<Vector2>
{
    public float X, Y;
    public Vector2(float x, float y) { X = x; Y = y; }
    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);
    public static Vector2 Right => new(1, 0);
    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
    public readonly float LengthSquared() => X * X + Y * Y;
    public readonly float DistanceTo(Vector2 to) => (to - this).Length();
    public readonly Vector2 Normalized() { float l = Length(); return l == 0 ? Zero : this / l; }
    public readonly Vector2 LimitLength(float length = 1) { float l = Length(); return l > length && l > 0 ? this * (length / l) : this; }
    public readonly Vector2 Lerp(Vector2 to, float weight) => this + (to - this) * weight;
    public readonly Vector2 Clamp(Vector2 min, Vector2 max) => new(Math.Clamp(X, min.X, max.X), Math.Clamp(Y, min.Y, max.Y));
    public readonly Vector2 Clamp(float min, float max) => new(Math.Clamp(X, min, max), Math.Clamp(Y, min, max));
    public readonly Vector2 Rotated(float angle) { float c = MathF.Cos(angle), s = MathF.Sin(angle); return new(X * c - Y * s, X * s + Y * c); }
    public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.X + right.X, left.Y + right.Y);
    public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.X - right.X, left.Y - right.Y);
    public static Vector2 operator -(Vector2 vec) => new(-vec.X, -vec.Y);
    public static Vector2 operator *(Vector2 vec, float scale) => new(vec.X * scale, vec.Y * scale);
    public static Vector2 operator *(float scale, Vector2 vec) => vec * scale;
    public static Vector2 operator *(Vector2 left, Vector2 right) => new(left.X * right.X, left.Y * right.Y);
    public static Vector2 operator /(Vector2 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor);
    public static Vector2 operator /(Vector2 vec, Vector2 divisorv) => new(vec.X / divisorv.X, vec.Y / divisorv.Y);
    public static bool operator ==(Vector2 left, Vector2 right) => left.Equals(right);
    public static bool operator !=(Vector2 left, Vector2 right) => !left.Equals(right);
    public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object? obj) => obj is Vector2 v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X}, {Y})");
}

/// <summary>A 3D vector.</summary>
public struct Vector3 : IEquatable<Vector3>
{
    public float X, Y, Z;
    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
    public static Vector3 Zero => new(0, 0, 0);
    public static Vector3 One => new(1, 1, 1);
    public static Vector3 Up => new(0, 1, 0);
    public static Vector3 Down => new(0, -1, 0);
    public static Vector3 Left => new(-1, 0, 0);
    public static Vector3 Right => new(1, 0, 0);
    public static Vector3 Forward => new(0, 0, -1);
    public static Vector3 Back => new(0, 0, 1);
    public readonly float Length() => MathF.Sqrt(LengthSquared());
    public readonly float LengthSquared() => X * X + Y * Y + Z * Z;
    public readonly float DistanceTo(Vector3 to) => (to - this).Length();
    public readonly float DistanceSquaredTo(Vector3 to) => (to - this).LengthSquared();
    public readonly float Dot(Vector3 with) => X * with.X + Y * with.Y + Z * with.Z;
    public readonly Vector3 Cross(Vector3 with) => new(Y * with.Z - Z * with.Y, Z * with.X - X * with.Z, X * with.Y - Y * with.X);
    public readonly float AngleTo(Vector3 to) => MathF.Atan2(Cross(to).Length(), Dot(to));
    public readonly Vector3 Normalized() { float l = Length(); return l == 0 ? Zero : this / l; }
    public readonly Vector3 LimitLength(float length = 1) { float l = Length(); return l > length && l > 0 ? this * (length / l) : this; }
    public readonly Vector3 Lerp(Vector3 to, float weight) => this + (to - this) * weight;
    public readonly Vector3 MoveToward(Vector3 to, float delta)
    {
        var d = to - this; float l = d.Length();
        return l <= delta || l < 1e-6f ? to : this + d / l * delta;
    }
    /// <summary>
    /// Godot's own Vector3.Rotated rejects an axis that is not normalized in debug builds, but this
    /// stub uses the axis as given, so a non-unit axis both scales and rotates the vector.
    /// </summary>
    public readonly Vector3 Rotated(Vector3 axis, float angle) => new Basis(axis, angle) * this;
    public static Vector3 operator +(Vector3 left, Vector3 right) => new(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
    public static Vector3 operator -(Vector3 left, Vector3 right) => new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
    public static Vector3 operator -(Vector3 vec) => new(-vec.X, -vec.Y, -vec.Z);
    public static Vector3 operator *(Vector3 vec, float scale) => new(vec.X * scale, vec.Y * scale, vec.Z * scale);
    public static Vector3 operator *(float scale, Vector3 vec) => vec * scale;
    public static Vector3 operator *(Vector3 left, Vector3 right) => new(left.X * right.X, left.Y * right.Y, left.Z * right.Z);
    public static Vector3 operator /(Vector3 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor, vec.Z / divisor);
    public static Vector3 operator /(Vector3 vec, Vector3 divisorv) => new(vec.X / divisorv.X, vec.Y / divisorv.Y, vec.Z / divisorv.Z);
    public static bool operator ==(Vector3 left, Vector3 right) => left.Equals(right);
    public static bool operator !=(Vector3 left, Vector3 right) => !left.Equals(right);
    public readonly bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
    public override readonly bool Equals(object? obj) => obj is Vector3 v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X}, {Y}, {Z})");
}

/// <summary>A 3×3 matrix held as its three columns X, Y, Z.</summary>
public struct Basis : IEquatable<Basis>
{
    private Vector3 _x, _y, _z;
    public Vector3 X { readonly get => _x; set => _x = value; }
    public Vector3 Y { readonly get => _y; set => _y = value; }
    public Vector3 Z { readonly get => _z; set => _z = value; }
    public static Basis Identity => new(Vector3.Right, Vector3.Up, Vector3.Back);

    public Basis(Vector3 column0, Vector3 column1, Vector3 column2) { _x = column0; _y = column1; _z = column2; }

    /// <summary>A rotation by <paramref name="angle"/> about a unit axis (Rodrigues).</summary>
    public Basis(Vector3 axis, float angle)
    {
        float c = MathF.Cos(angle), s = MathF.Sin(angle), t = 1 - c;
        float x = axis.X, y = axis.Y, z = axis.Z;
        _x = new(t * x * x + c, t * x * y + s * z, t * x * z - s * y);
        _y = new(t * x * y - s * z, t * y * y + c, t * y * z + s * x);
        _z = new(t * x * z + s * y, t * y * z - s * x, t * z * z + c);
    }

    /// <summary>Y, then X, then Z rotations composed as Ry·Rx·Rz.</summary>
    public static Basis FromEuler(Vector3 euler, EulerOrder order = EulerOrder.Yxz) =>
        new Basis(Vector3.Up, euler.Y) * new Basis(Vector3.Right, euler.X) * new Basis(Vector3.Back, euler.Z);

    /// <summary>A basis whose -Z (or +Z with <paramref name="useModelFront"/>) points at <paramref name="target"/>.</summary>
    public static Basis LookingAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
    {
        var z = target.Normalized() * (useModelFront ? 1 : -1);
        var x = (up ?? Vector3.Up).Cross(z);
        // Godot's LookingAt throws in debug builds when the target is zero or parallel to the up
        // vector, but this stub falls back to crossing +X with the forward axis instead. A zero
        // target still gives a zero x here, so the result has all-zero columns.
        if (x.LengthSquared() < 1e-12f) x = Vector3.Right.Cross(z);
        x = x.Normalized();
        return new Basis(x, z.Cross(x), z);
    }

    internal readonly Vector3 GetEuler()
    {
        float m12 = _z.Y;
        if (MathF.Abs(m12) < 0.99999f)
            return new(MathF.Asin(-m12), MathF.Atan2(_z.X, _z.Z), MathF.Atan2(_x.Y, _y.Y));
        return new(m12 < 0 ? MathF.PI / 2 : -MathF.PI / 2, MathF.Atan2(-_x.Z, _x.X), 0);
    }

    internal readonly Vector3 GetScale()
    {
        float det = _x.Dot(_y.Cross(_z));
        return new Vector3(_x.Length(), _y.Length(), _z.Length()) * (det < 0 ? -1 : 1);
    }

    public readonly Basis Transposed() => new(new(_x.X, _y.X, _z.X), new(_x.Y, _y.Y, _z.Y), new(_x.Z, _y.Z, _z.Z));

    public readonly Basis Inverse()
    {
        var c0 = _y.Cross(_z); var c1 = _z.Cross(_x); var c2 = _x.Cross(_y);
        // A singular basis (det 0) is not rejected here, unlike Godot, which refuses to invert it.
        // The divisions below then fill the result with infinities or NaN.
        float det = _x.Dot(c0);
        var t = new Basis(c0 / det, c1 / det, c2 / det);
        return t.Transposed();
    }

    public readonly Basis Orthonormalized()
    {
        var x = _x.Normalized();
        var y = (_y - x * x.Dot(_y)).Normalized();
        var z = (_z - x * x.Dot(_z) - y * y.Dot(_z)).Normalized();
        return new Basis(x, y, z);
    }

    /// <summary>Rotated about a global axis: R·this.</summary>
    public readonly Basis Rotated(Vector3 axis, float angle) => new Basis(axis, angle) * this;

    /// <summary>Scaled along the global axes: S·this.</summary>
    public readonly Basis Scaled(Vector3 scale) => new(_x * scale, _y * scale, _z * scale);

    public static Basis operator *(Basis left, Basis right) => new(left * right._x, left * right._y, left * right._z);
    public static Vector3 operator *(Basis basis, Vector3 vector) => basis._x * vector.X + basis._y * vector.Y + basis._z * vector.Z;
    public static Vector3 operator *(Vector3 vector, Basis basis) => new(basis._x.Dot(vector), basis._y.Dot(vector), basis._z.Dot(vector));
    public static bool operator ==(Basis left, Basis right) => left.Equals(right);
    public static bool operator !=(Basis left, Basis right) => !left.Equals(right);
    public readonly bool Equals(Basis other) => _x == other._x && _y == other._y && _z == other._z;
    public override readonly bool Equals(object? obj) => obj is Basis b && Equals(b);
    public override readonly int GetHashCode() => HashCode.Combine(_x, _y, _z);
    public override readonly string ToString() => $"[X: {_x}, Y: {_y}, Z: {_z}]";
}

/// <summary>A basis and an origin.</summary>
public struct Transform3D : IEquatable<Transform3D>
{
    public Basis Basis;
    public Vector3 Origin;
    public static Transform3D Identity => new(Basis.Identity, Vector3.Zero);
    public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }
    public readonly Transform3D AffineInverse() { var inv = Basis.Inverse(); return new(inv, inv * -Origin); }
    public static Transform3D operator *(Transform3D left, Transform3D right) => new(left.Basis * right.Basis, left * right.Origin);
    public static Vector3 operator *(Transform3D transform, Vector3 vector) => transform.Basis * vector + transform.Origin;
    public static bool operator ==(Transform3D left, Transform3D right) => left.Equals(right);
    public static bool operator !=(Transform3D left, Transform3D right) => !left.Equals(right);
    public readonly bool Equals(Transform3D other) => Basis == other.Basis && Origin == other.Origin;
    public override readonly bool Equals(object? obj) => obj is Transform3D t && Equals(t);
    public override readonly int GetHashCode() => HashCode.Combine(Basis, Origin);
    public override readonly string ToString() => $"{Basis} - {Origin}";
}

/// <summary>An RGBA colour with float channels.</summary>
public struct Color : IEquatable<Color>
{
    public float R, G, B, A;
    public Color(float r, float g, float b, float a = 1) { R = r; G = g; B = b; A = a; }
    public Color(Color c, float a = 1) : this(c.R, c.G, c.B, a) { }
    public readonly bool IsEqualApprox(Color other) =>
        Mathf.IsEqualApprox(R, other.R) && Mathf.IsEqualApprox(G, other.G) && Mathf.IsEqualApprox(B, other.B) && Mathf.IsEqualApprox(A, other.A);
    internal readonly Color Lerp(Color to, float w) => new(R + (to.R - R) * w, G + (to.G - G) * w, B + (to.B - B) * w, A + (to.A - A) * w);
    public static Color operator *(Color color, float scale) => new(color.R * scale, color.G * scale, color.B * scale, color.A * scale);
    public static Color operator *(float scale, Color color) => color * scale;
    public static Color operator *(Color left, Color right) => new(left.R * right.R, left.G * right.G, left.B * right.B, left.A * right.A);
    public static bool operator ==(Color left, Color right) => left.Equals(right);
    public static bool operator !=(Color left, Color right) => !left.Equals(right);
    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly bool Equals(object? obj) => obj is Color c && Equals(c);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override readonly string ToString() => string.Create(CultureInfo.InvariantCulture, $"({R}, {G}, {B}, {A})");
}

/// <summary>Named colours.</summary>
public static class Colors
{
    public static Color White => new(1, 1, 1);
}

/// <summary>A 2D rectangle.</summary>
public struct Rect2
{
    public Vector2 Position { get; set; }
    public Vector2 Size { get; set; }
    public Vector2 End { readonly get => Position + Size; set => Size = value - Position; }
    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
    public readonly Vector2 GetCenter() => Position + Size / 2;
    public readonly Rect2 Grow(float by) => new(Position - new Vector2(by, by), Size + new Vector2(by, by) * 2);
    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}

/// <summary>An axis-aligned 3D box.</summary>
public struct Aabb
{
    public Vector3 Position { get; set; }
    public Vector3 Size { get; set; }
    public Aabb(Vector3 position, Vector3 size) { Position = position; Size = size; }
}

/// <summary>A handle to a server-side object; the stand-in has none, so every Rid is invalid.</summary>
public readonly struct Rid
{
    public bool IsValid => false;
}

/// <summary>Math helpers with Godot's names and overloads.</summary>
public static class Mathf
{
    public const float Pi = MathF.PI;
    public const float Tau = MathF.PI * 2;
    private const double Epsilon = 1e-06;

    public static int Abs(int s) => Math.Abs(s);
    public static float Abs(float s) => Math.Abs(s);
    public static double Abs(double s) => Math.Abs(s);
    public static float AngleDifference(float from, float to) { float d = (to - from) % Tau; return 2 * d % Tau - d; }
    public static double AngleDifference(double from, double to) { double d = (to - from) % Math.Tau; return 2 * d % Math.Tau - d; }
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static double Atan2(double y, double x) => Math.Atan2(y, x);
    public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
    public static int CeilToInt(double s) => (int)Math.Ceiling(s);
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    public static float Cos(float s) => MathF.Cos(s);
    public static double Cos(double s) => Math.Cos(s);
    public static float DegToRad(float deg) => deg * (Pi / 180);
    public static double DegToRad(double deg) => deg * (Math.PI / 180);
    public static float Floor(float s) => MathF.Floor(s);
    public static double Floor(double s) => Math.Floor(s);
    public static bool IsEqualApprox(float a, float b) => a == b || Math.Abs(a - b) < Math.Max(Epsilon * Math.Abs(a), Epsilon);
    public static bool IsEqualApprox(double a, double b) => a == b || Math.Abs(a - b) < Math.Max(Epsilon * Math.Abs(a), Epsilon);
    public static bool IsEqualApprox(float a, float b, float tolerance) => a == b || Math.Abs(a - b) < tolerance;
    public static bool IsEqualApprox(double a, double b, double tolerance) => a == b || Math.Abs(a - b) < tolerance;
    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static double Lerp(double from, double to, double weight) => from + (to - from) * weight;
    public static float LerpAngle(float from, float to, float weight) => from + AngleDifference(from, to) * weight;
    public static double LerpAngle(double from, double to, double weight) => from + AngleDifference(from, to) * weight;
    public static float LinearToDb(float linear) => MathF.Log(linear) * 8.685889638f;
    public static double LinearToDb(double linear) => Math.Log(linear) * 8.685889638065037;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static double Max(double a, double b) => a > b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static double Min(double a, double b) => a < b ? a : b;
    public static float MoveToward(float from, float to, float delta) => Math.Abs(to - from) <= delta ? to : from + Math.Sign(to - from) * delta;
    public static double MoveToward(double from, double to, double delta) => Math.Abs(to - from) <= delta ? to : from + Math.Sign(to - from) * delta;
    public static int PosMod(int a, int b) { int c = a % b; return (c < 0 && b > 0) || (c > 0 && b < 0) ? c + b : c; }
    public static float PosMod(float a, float b) { float c = a % b; return (c < 0 && b > 0) || (c > 0 && b < 0) ? c + b : c; }
    public static double PosMod(double a, double b) { double c = a % b; return (c < 0 && b > 0) || (c > 0 && b < 0) ? c + b : c; }
    public static float Pow(float x, float y) => MathF.Pow(x, y);
    public static double Pow(double x, double y) => Math.Pow(x, y);
    public static float RadToDeg(float rad) => rad * (180 / Pi);
    public static double RadToDeg(double rad) => rad * (180 / Math.PI);
    public static int RoundToInt(float s) => (int)MathF.Round(s, MidpointRounding.AwayFromZero);
    public static int RoundToInt(double s) => (int)Math.Round(s, MidpointRounding.AwayFromZero);
    public static float Sin(float s) => MathF.Sin(s);
    public static double Sin(double s) => Math.Sin(s);
    public static float SmoothStep(float from, float to, float weight) => (float)SmoothStep((double)from, to, weight);
    public static double SmoothStep(double from, double to, double weight)
    {
        if (IsEqualApprox(from, to)) return from;
        double s = Clamp((weight - from) / (to - from), 0.0, 1.0);
        return s * s * (3 - 2 * s);
    }
    public static float Snapped(float s, float step) => step != 0 ? MathF.Floor(s / step + 0.5f) * step : s;
    public static double Snapped(double s, double step) => step != 0 ? Math.Floor(s / step + 0.5) * step : s;
    public static float Sqrt(float s) => MathF.Sqrt(s);
    public static double Sqrt(double s) => Math.Sqrt(s);
    public static float Tan(float s) => MathF.Tan(s);
    public static double Tan(double s) => Math.Tan(s);
    public static int Wrap(int value, int min, int max) { int r = max - min; return r == 0 ? min : min + PosMod(value - min, r); }
    public static float Wrap(float value, float min, float max) { float r = max - min; return r == 0 ? min : value - r * MathF.Floor((value - min) / r); }
    public static double Wrap(double value, double min, double max) { double r = max - min; return r == 0 ? min : value - r * Math.Floor((value - min) / r); }
}
