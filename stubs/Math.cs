// Stand-in for the Godot engine (not Godot's code): the value types and collections the game uses.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Godot
{
    public readonly struct Vector2 : IEquatable<Vector2>
    {
        public static readonly Vector2 Zero = new(0, 0);
        public static readonly Vector2 Inf = new(float.PositiveInfinity, float.PositiveInfinity);

        /// <summary>
        /// Read-only here, while Godot's Vector2 has writable X and Y fields.
        /// </summary>
        public float X { get; }
        public float Y { get; }

        public Vector2(float x, float y) { X = x; Y = y; }

        public Vector2 Lerp(Vector2 to, float weight) => this + (to - this) * weight;

        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
        public static Vector2 operator *(Vector2 a, float s) => new(a.X * s, a.Y * s);
        public static Vector2 operator /(Vector2 a, float s) => new(a.X / s, a.Y / s);
        public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
        public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);

        public bool Equals(Vector2 other) => X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is Vector2 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1})", X, Y);
    }

    public readonly struct Vector2I
    {
        public int X { get; }
        public int Y { get; }

        public Vector2I(int x, int y) { X = x; Y = y; }
    }

    public readonly struct Color
    {
        public float R { get; }
        public float G { get; }
        public float B { get; }
        public float A { get; }

        public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###}, {3:0.###})", R, G, B, A);
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static double Max(double a, double b) => Math.Max(a, b);
    }
}

namespace Godot.Collections
{
    /// <summary>
    /// Godot's Dictionary and Array wrap engine collections of Variant-compatible values; these are
    /// plain .NET collections that take any type.
    /// </summary>
    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue> { }

    public class Array<T> : List<T>
    {
        public Array(IEnumerable<T> items) : base(items) { }
    }
}
