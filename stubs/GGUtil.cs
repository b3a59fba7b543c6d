// Stand-in for the maker's in-house utility library (GGUtil, GGUtil.Hash, GGUtil.Math and the
// namespaces that are only imported): only the members this project's sources call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GGUtil.Containers;
using StandIns;
using Unity.Mathematics;

namespace GGUtil
{
    public interface IAssetsComponent
    {
        string assetsCompId { get; }
    }

    /// <summary>
    /// Registry of the loaded assets of one type. Ids start at 1, so 0 is left free for "no asset"
    /// (the empty tile).
    /// </summary>
    public static class Assets<T> where T : UnityEngine.Object
    {
        public struct Info
        {
            public int id;
        }

        private static List<T> _list = new List<T>();
        private static Dictionary<T, Info> _infos = new Dictionary<T, Info>();

        /// <summary>
        /// Gathers every asset of type T that the host has loaded, in the order they were made.
        /// The label and database name select nothing here: the host loads only this game's assets.
        /// </summary>
        public static IEnumerator InitializeAsync(string label, string database)
        {
            _list = UnityEngine.Object.loaded.OfType<T>().ToList();
            _infos = new Dictionary<T, Info>();
            for (int i = 0; i < _list.Count; i++)
                _infos.Add(_list[i], new Info { id = i + 1 });
            yield break;
        }

        public static List<T> GetAssetList() => new List<T>(_list);

        public static bool TryGet(T asset, out Info info)
        {
            info = default;
            return asset != null && _infos.TryGetValue(asset, out info);
        }

        public static Info Get(T asset) =>
            TryGet(asset, out var info) ? info : throw new KeyNotFoundException($"{asset} was not gathered into the {typeof(T).Name} assets");
    }
}

namespace GGUtil.Hash
{
    public interface ICustomChecksum
    {
        uint GetChecksum();
    }

    /// <summary>
    /// Deterministic checksums: a value counts by the bits of its fields, in declaration order, and
    /// a container by its elements, never by an address.
    /// </summary>
    public static class GGHash
    {
        public static uint Combine(params uint[] values)
        {
            uint hash = ValueHasher.Seed;
            foreach (uint value in values)
                ValueHasher.Mix(ref hash, value);
            return ValueHasher.Finish(hash);
        }

        public static uint CalculateChecksum<T>(this T value) where T : struct => ValueHasher.Hash(value);
        public static uint CalculateChecksum<T>(this UnsafeNativeArray<T> array) where T : struct => ValueHasher.Hash(array);
        public static uint CalculateChecksum<T>(this UnsafeNativeList<T> list) where T : struct => ValueHasher.Hash(list);
        public static uint CalculateChecksum<T>(this UnsafeNativeItem<T> item) where T : struct => ValueHasher.Hash(item);

        public static uint CalculateCustomChecksum<T>(UnsafeNativeArray<T> array) where T : struct, ICustomChecksum
        {
            var sums = new uint[array.Length + 1];
            sums[0] = (uint)array.Length;
            for (int i = 0; i < array.Length; i++) sums[i + 1] = array[i].GetChecksum();
            return Combine(sums);
        }

        public static uint CalculateCustomChecksum<T>(UnsafeNativeList<T> list) where T : struct, ICustomChecksum
        {
            var sums = new uint[list.Length + 1];
            sums[0] = (uint)list.Length;
            for (int i = 0; i < list.Length; i++) sums[i + 1] = list[i].GetChecksum();
            return Combine(sums);
        }
    }
}

namespace GGUtil.Math
{
    public static class MathUtil
    {
        /// <summary>The same generator for the same seed; any int is a valid seed, 0 included.</summary>
        public static Unity.Mathematics.Random GetRandom(int seed)
        {
            uint state = (uint)seed;
            state ^= state >> 16; state *= 0x85ebca6b;
            state ^= state >> 13; state *= 0xc2b2ae35;
            state ^= state >> 16;
            return new Unity.Mathematics.Random(state == 0 ? 0x6E624EB7u : state);
        }
    }

    /// <summary>
    /// A 2D rotation. The one made by FromRadians(a) turns vectors clockwise by a, so that
    /// FromRadians(-a) * (1, 0) is (cos a, sin a).
    /// </summary>
    public struct spinor
    {
        public float cos, sin;

        public static spinor FromRadians(float radians) => new spinor { cos = (float)System.Math.Cos(radians), sin = (float)System.Math.Sin(radians) };

        public static float2 operator *(spinor s, float2 v) => new float2(s.cos * v.x + s.sin * v.y, -s.sin * v.x + s.cos * v.y);
    }
}

namespace GGUtil.Attributes { }
namespace GGUtil.Debug { }
namespace GGUtil.EGS { }
namespace GGUtil.IO { }
namespace GGUtil.Jobs { }
namespace GGUtil.UniRx { }
namespace GGUtil.Utilities { }

namespace StandIns
{
    internal static class ValueHasher
    {
        public const uint Seed = 2166136261;

        private static readonly Dictionary<Type, FieldInfo[]> _fields = new Dictionary<Type, FieldInfo[]>();

        public static void Mix(ref uint hash, uint value)
        {
            hash = (hash ^ value) * 16777619;
            hash ^= hash >> 15;
        }

        public static uint Finish(uint hash)
        {
            hash ^= hash >> 16; hash *= 0x85ebca6b;
            hash ^= hash >> 13; hash *= 0xc2b2ae35;
            return hash ^ (hash >> 16);
        }

        public static uint Hash(object value)
        {
            uint hash = Seed;
            Feed(ref hash, value);
            return Finish(hash);
        }

        private static void Feed(ref uint hash, object value)
        {
            switch (value)
            {
                case null: Mix(ref hash, 0); return;
                case bool b: Mix(ref hash, b ? 1u : 0u); return;
                case float f: Mix(ref hash, (uint)BitConverter.SingleToInt32Bits(f)); return;
                // The integer types and enums.
                case IConvertible number: Mix(ref hash, (uint)Convert.ToInt64(number)); return;
                case IElementSource container: FeedAll(ref hash, container.Elements); return;
            }
            Type type = value.GetType();
            if (!type.IsValueType)
                throw new NotSupportedException($"No checksum for the reference type {type}");
            foreach (FieldInfo field in FieldsOf(type))
                Feed(ref hash, field.GetValue(value));
        }

        private static void FeedAll(ref uint hash, IEnumerable elements)
        {
            uint count = 0;
            foreach (object element in elements)
            {
                Feed(ref hash, element);
                count++;
            }
            Mix(ref hash, count);
        }

        private static FieldInfo[] FieldsOf(Type type)
        {
            if (!_fields.TryGetValue(type, out var fields))
            {
                fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .OrderBy(f => f.MetadataToken).ToArray();
                _fields[type] = fields;
            }
            return fields;
        }
    }
}
