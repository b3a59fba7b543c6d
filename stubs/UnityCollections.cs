// Stand-in for the Unity engine's Unity.Collections, Unity.Jobs and Unity.Burst packages: only the
// members this project's sources call. Containers are managed: every copy of a container shares
// one storage object, as copies of the engine's native containers share one pointer.
using System;
using System.Collections.Generic;
using StandIns;
using Unity.Jobs;

namespace Unity.Collections
{
    public enum Allocator { None, Temp, TempJob, Persistent }

    public enum NativeArrayOptions { UninitializedMemory, ClearMemory }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ReadOnlyAttribute : Attribute { }

    /// <summary>Text of at most 125 characters; a longer string is cut, as its capacity is fixed.</summary>
    public struct FixedString128
    {
        private const int CAPACITY = 125;
        private readonly string _value;
        /// <summary>
        /// Length here counts UTF-16 characters, while the engine's 125-byte limit counts UTF-8
        /// bytes, so text with non-ASCII characters can fit here and not in the engine.
        /// </summary>
        public FixedString128(string value) => _value = value.Length > CAPACITY ? value.Substring(0, CAPACITY) : value;
        public static implicit operator FixedString128(string value) => new FixedString128(value);
    }

    public struct NativeArray<T> : IElementSource where T : struct
    {
        internal Storage<T> storage;

        /// <summary>
        /// The allocator and options are ignored: a new array is always zeroed, even with
        /// UninitializedMemory, which in the engine leaves the contents undefined.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            storage = new Storage<T>(length) { length = length };
        }

        internal NativeArray(Storage<T> storage) => this.storage = storage;

        public int Length => storage.Count();
        public T this[int index] { get => storage.Get(index); set => storage.Set(index, value); }

        public void Sort<U>(U comparer) where U : IComparer<T> => Array.Sort(storage.items, 0, storage.length, comparer);

        public void Dispose() { storage.Free(); storage = null; }
        public JobHandle Dispose(JobHandle dependsOn) { var s = storage; storage = null; return JobHandle.After(dependsOn, s.Free); }
        System.Collections.IEnumerable IElementSource.Elements => storage.Elements();
    }

    public struct NativeList<T> where T : struct
    {
        internal Storage<T> storage;

        public NativeList(Allocator allocator) => storage = new Storage<T>(8);

        public int Length => storage.Count();
        /// <summary>
        /// Read-only in this stub, unlike the engine's NativeList, whose indexer can also write an
        /// element.
        /// </summary>
        public T this[int index] => storage.Get(index);
        public void Add(T value) => storage.Add(value);
        public void Sort<U>(U comparer) where U : IComparer<T> => Array.Sort(storage.items, 0, storage.length, comparer);
        public void Dispose() { storage.Free(); storage = null; }
    }

    public struct NativeHashMap<TKey, TValue> where TKey : struct, IEquatable<TKey> where TValue : struct
    {
        internal MapStorage<TKey, TValue> map;

        public NativeHashMap(int capacity, Allocator allocator) => map = new MapStorage<TKey, TValue>(capacity);

        /// <summary>
        /// Write-only in this stub; the engine's indexer also reads, throwing on a missing key.
        /// </summary>
        public TValue this[TKey key] { set => map.Live()[key] = value; }
        public void Add(TKey key, TValue value) => map.Live().Add(key, value);
        public bool TryGetValue(TKey key, out TValue value) => map.Live().TryGetValue(key, out value);
        public bool Remove(TKey key) => map.Live().Remove(key);
        public NativeArray<TValue> GetValueArray(Allocator allocator) => MapStorage<TKey, TValue>.ToArray(map.Live().Values);
        public NativeKeyValueArrays<TKey, TValue> GetKeyValueArrays(Allocator allocator) =>
            new NativeKeyValueArrays<TKey, TValue>(MapStorage<TKey, TValue>.ToArray(map.Live().Keys), MapStorage<TKey, TValue>.ToArray(map.Live().Values));
        public void Dispose() { map?.Free(); map = null; }
        public JobHandle Dispose(JobHandle dependsOn) { var m = map; map = null; return JobHandle.After(dependsOn, () => m?.Free()); }
    }

    public struct NativeKeyValueArrays<TKey, TValue> where TKey : struct where TValue : struct
    {
        public NativeArray<TKey> Keys;
        public NativeArray<TValue> Values;
        public NativeKeyValueArrays(NativeArray<TKey> keys, NativeArray<TValue> values) { Keys = keys; Values = values; }
        public int Length => Keys.Length;
        public void Dispose() { Keys.Dispose(); Values.Dispose(); }
    }

    public struct NativeHashSet<T> where T : struct, IEquatable<T>
    {
        internal HashSet<T> set;

        public NativeHashSet(int capacity, Allocator allocator) => set = new HashSet<T>(capacity);

        public bool Add(T value) => set.Add(value);
        public bool Contains(T value) => set.Contains(value);
        public void Dispose() { set = null; }
        public JobHandle Dispose(JobHandle dependsOn) { set = null; return JobHandle.After(dependsOn, () => { }); }
    }

    namespace LowLevel.Unsafe { }
}

namespace Unity.Jobs
{
    public interface IJob
    {
        void Execute();
    }

    /// <summary>
    /// A scheduled piece of work. Nothing runs until Complete: then every job it depends on runs
    /// first, in order, each once.
    /// </summary>
    public struct JobHandle
    {
        internal JobNode node;

        public void Complete() => node?.Run();

        internal static JobHandle After(JobHandle dependsOn, Action work) => new JobHandle { node = new JobNode(dependsOn.node, work) };
    }

    public static class IJobExtensions
    {
        /// <summary>The job runs on a copy taken now, as the engine copies a job when it is scheduled.</summary>
        public static JobHandle Schedule<T>(this T job, JobHandle dependsOn = default) where T : struct, IJob
        {
            T copy = job;
            return JobHandle.After(dependsOn, () => copy.Execute());
        }
    }
}

namespace Unity.Burst
{
    /// <summary>
    /// Only a marker here: nothing is compiled by Burst, so jobs run as plain managed code.
    /// </summary>
    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class BurstCompileAttribute : Attribute { }
}

namespace Unity.Entities { }
namespace Unity.Profiling { }
namespace AOT { }

namespace StandIns
{
    /// <summary>The shared storage behind the stand-in containers.</summary>
    internal sealed class Storage<T>
    {
        public T[] items;
        public int length;

        public Storage(int capacity) => items = new T[Math.Max(capacity, 0)];

        public T[] Live() => items ?? throw new ObjectDisposedException(typeof(T).Name + " container");

        public T Get(int index)
        {
            if ((uint)index >= (uint)length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{length}' Length.");
            return Live()[index];
        }

        public void Set(int index, T value)
        {
            if ((uint)index >= (uint)length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{length}' Length.");
            Live()[index] = value;
        }

        public void Add(T value)
        {
            Resize(length + 1);
            items[length - 1] = value;
        }

        public void Resize(int newLength)
        {
            if (newLength > Live().Length) Array.Resize(ref items, Math.Max(newLength, items.Length * 2));
            if (newLength < length) Array.Clear(items, newLength, length - newLength);
            length = newLength;
        }

        public void Free() { items = null; length = 0; }

        public System.Collections.IEnumerable Elements()
        {
            for (int i = 0; i < length; i++) yield return items[i];
        }
    }

    internal static class StorageChecks
    {
        public static int Count<T>(this Storage<T> s) => s == null || s.items == null ? 0 : s.length;
        public static bool Alive<T>(this Storage<T> s) => s != null && s.items != null;
        public static void Free<T>(this Storage<T> s) { if (s != null) s.items = null; }
    }

    internal sealed class MapStorage<TKey, TValue>
    {
        private Dictionary<TKey, TValue> _map;
        public MapStorage(int capacity) => _map = new Dictionary<TKey, TValue>(Math.Max(capacity, 0));
        public Dictionary<TKey, TValue> Live() => _map ?? throw new ObjectDisposedException("hash map");
        public void Free() => _map = null;

        public static Unity.Collections.NativeArray<T> ToArray<T>(ICollection<T> values) where T : struct
        {
            var storage = new Storage<T>(values.Count) { length = values.Count };
            values.CopyTo(storage.items, 0);
            return new Unity.Collections.NativeArray<T>(storage);
        }
    }

    internal sealed class JobNode
    {
        private readonly JobNode _dependsOn;
        private Action _work;

        public JobNode(JobNode dependsOn, Action work) { _dependsOn = dependsOn; _work = work; }

        public void Run()
        {
            _dependsOn?.Run();
            var work = _work;
            _work = null;
            work?.Invoke();
        }
    }

    /// <summary>A container whose elements count for a checksum, in order.</summary>
    internal interface IElementSource
    {
        System.Collections.IEnumerable Elements { get; }
    }
}
