// Stand-in for the Unity engine's Unity.Mathematics package: only the members this project's sources call.
using System;

#pragma warning disable CS8981 // lowercase type names (math, noise) mirror the engine package

namespace Unity.Mathematics
{
    public struct float2 : IEquatable<float2>
    {
        public float x, y;
        public static readonly float2 zero = new float2(0f, 0f);

        public float2(float x, float y) { this.x = x; this.y = y; }

        public static float2 operator +(float2 a, float2 b) => new float2(a.x + b.x, a.y + b.y);
        public static float2 operator -(float2 a, float2 b) => new float2(a.x - b.x, a.y - b.y);
        public static float2 operator -(float2 a) => new float2(-a.x, -a.y);
        public static float2 operator *(float2 a, float s) => new float2(a.x * s, a.y * s);
        public static float2 operator *(float s, float2 a) => new float2(a.x * s, a.y * s);
        public static float2 operator /(float2 a, float s) => new float2(a.x / s, a.y / s);

        public static implicit operator float2(int2 v) => new float2(v.x, v.y);
        public static explicit operator int2(float2 v) => new int2((int)v.x, (int)v.y);
        public static implicit operator float2(UnityEngine.Vector2 v) => new float2(v.x, v.y);

        public bool Equals(float2 o) => x == o.x && y == o.y;
        public override bool Equals(object o) => o is float2 f && Equals(f);
        public override int GetHashCode() =>
            unchecked(BitConverter.SingleToInt32Bits(x) * 73856093 ^ BitConverter.SingleToInt32Bits(y) * 19349663);
        public override string ToString() => $"float2({x}, {y})";
    }

    public struct float3
    {
        public float x, y, z;
    }

    public struct int2 : IEquatable<int2>
    {
        public int x, y;

        public int2(int x, int y) { this.x = x; this.y = y; }

        public static int2 operator +(int2 a, int2 b) => new int2(a.x + b.x, a.y + b.y);
        public static int2 operator -(int2 a, int2 b) => new int2(a.x - b.x, a.y - b.y);

        public bool Equals(int2 o) => x == o.x && y == o.y;
        public override bool Equals(object o) => o is int2 i && Equals(i);
        public override int GetHashCode() => unchecked(x * 73856093 ^ y * 19349663);
    }

    public struct int3
    {
        public int x, y, z;

        public int3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }

        public override int GetHashCode() => unchecked(x * 73856093 ^ y * 19349663 ^ z * 83492791);
    }

    public static class math
    {
        public const float PI = 3.14159265358979323846f;
        public const float EPSILON = 1.1920929e-7f;

        public static float abs(float x) => Math.Abs(x);
        public static int abs(int x) => Math.Abs(x);
        public static float clamp(float x, float a, float b) => max(a, min(b, x));
        public static float saturate(float x) => clamp(x, 0f, 1f);
        public static float sin(float x) => MathF.Sin(x);
        public static float cos(float x) => MathF.Cos(x);
        public static float sqrt(float x) => MathF.Sqrt(x);
        public static float floor(float x) => MathF.Floor(x);
        public static float round(float x) => MathF.Round(x);
        public static float atan2(float y, float x) => MathF.Atan2(y, x);
        public static float pow(float x, float y) => MathF.Pow(x, y);
        public static float min(float a, float b) => a < b ? a : b;
        public static float max(float a, float b) => a > b ? a : b;
        public static float lerp(float a, float b, float t) => a + (b - a) * t;
        public static float dot(float2 a, float2 b) => a.x * b.x + a.y * b.y;
        public static float lengthsq(float2 v) => dot(v, v);
        public static float length(float2 v) => MathF.Sqrt(dot(v, v));
        public static float distancesq(float2 a, float2 b) => lengthsq(b - a);
        public static float distance(float2 a, float2 b) => length(b - a);
        public static float2 normalize(float2 v) => v / length(v);
        public static float2 float2(float x, float y) => new float2(x, y);
    }

    public static class noise
    {
        // Classic 2D Perlin gradient noise; deterministic hash-picked unit gradients.
        public static float cnoise(float2 p)
        {
            // The gradients and hash are not the engine's, so this gives other values than the
            // engine's cnoise at the same point, and anything built on it will not match the
            // engine's output.
            float fx = MathF.Floor(p.x), fy = MathF.Floor(p.y);
            int ix = (int)fx, iy = (int)fy;
            float dx = p.x - fx, dy = p.y - fy;

            float n00 = Grad(ix, iy, dx, dy);
            float n10 = Grad(ix + 1, iy, dx - 1f, dy);
            float n01 = Grad(ix, iy + 1, dx, dy - 1f);
            float n11 = Grad(ix + 1, iy + 1, dx - 1f, dy - 1f);

            float u = Fade(dx), v = Fade(dy);
            float nx0 = n00 + (n10 - n00) * u;
            float nx1 = n01 + (n11 - n01) * u;
            float r = (nx0 + (nx1 - nx0) * v) * 1.41421356f;
            return r < -1f ? -1f : (r > 1f ? 1f : r);
        }

        static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

        static uint Hash(int x, int y)
        {
            unchecked
            {
                uint h = (uint)x * 0x8da6b343u ^ (uint)y * 0xd8163841u ^ 0x9e3779b9u;
                h ^= h >> 16; h *= 0x7feb352du;
                h ^= h >> 15; h *= 0x846ca68bu;
                h ^= h >> 16;
                return h;
            }
        }

        const float D = 0.70710678f;

        static float Grad(int ix, int iy, float dx, float dy)
        {
            switch (Hash(ix, iy) & 7u)
            {
                case 0: return dx;
                case 1: return -dx;
                case 2: return dy;
                case 3: return -dy;
                case 4: return (dx + dy) * D;
                case 5: return (dx - dy) * D;
                case 6: return (-dx + dy) * D;
                default: return (-dx - dy) * D;
            }
        }
    }

    public struct Random
    {
        public uint state;

        public Random(uint seed)
        {
            if (seed == 0) throw new ArgumentException("Random seed must be non-zero.", nameof(seed));
            // The engine's constructor advances the state once after storing the seed; this one
            // does not, so with the same seed the engine's first number is this stub's second.
            state = seed;
        }

        uint NextState()
        {
            uint t = state;
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return t;
        }

        public float NextFloat() => BitConverter.Int32BitsToSingle(0x3f800000 | (int)(NextState() >> 9)) - 1f;
        public float NextFloat(float max) => NextFloat() * max;
        public float NextFloat(float min, float max) => NextFloat() * (max - min) + min;
        public int NextInt() => (int)NextState() ^ int.MinValue;
        public int NextInt(int max) => (int)((NextState() * (ulong)max) >> 32);
        public int NextInt(int min, int max) => min + (int)((NextState() * (ulong)(uint)(max - min)) >> 32);
    }
}
