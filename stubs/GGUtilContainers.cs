// Stand-in for the maker's in-house container library (GGUtil.Containers): only the members this
// project's sources call. Like the engine's containers, every copy of a container shares its
// contents and length, and a default container is not created.
using System;
using System.Collections.Generic;
using StandIns;
using Unity.Collections;
using UnityEngine;
using Random = Unity.Mathematics.Random;

namespace GGUtil.Containers
{
    public struct UnsafeNativeArray<T> : IElementSource where T : struct
    {
        internal Storage<T> storage;

        public UnsafeNativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            storage = new Storage<T>(length) { length = length };
        }

        public int Length => storage.Count();
        public bool IsCreated => storage.Alive();
        public T this[int index] { get => storage.Get(index); set => storage.Set(index, value); }

        public void CopyFrom(UnsafeNativeArray<T> source)
        {
            if (source.Length != Length) throw new ArgumentException($"Cannot copy {source.Length} elements into an array of {Length}.");
            Array.Copy(source.storage.Live(), storage.Live(), Length);
        }

        public void Dispose() { storage.Free(); storage = null; }
        System.Collections.IEnumerable IElementSource.Elements => storage.Alive() ? storage.Elements() : Array.Empty<object>();
    }

    public struct UnsafeNativeList<T> : IElementSource where T : struct
    {
        internal Storage<T> storage;

        public UnsafeNativeList(Allocator allocator) : this(8, allocator) { }
        public UnsafeNativeList(int capacity, Allocator allocator) => storage = new Storage<T>(capacity);

        public int Length => storage.Count();
        public bool IsCreated => storage.Alive();
        public T this[int index] { get => storage.Get(index); set => storage.Set(index, value); }

        public void Add(T value) => storage.Add(value);

        public void RemoveAt(int index)
        {
            storage.Get(index);
            Array.Copy(storage.items, index + 1, storage.items, index, storage.length - index - 1);
            storage.Resize(storage.length - 1);
        }

        public void RemoveAtSwapBack(int index)
        {
            storage.Set(index, storage.Get(storage.length - 1));
            storage.Resize(storage.length - 1);
        }

        public void Resize(int length, NativeArrayOptions options) => storage.Resize(length);

        /// <summary>A view of this list's own storage: sorting it sorts the list.</summary>
        public NativeArray<T> AsArray() => new NativeArray<T>(storage);

        public void Dispose() { storage.Free(); storage = null; }
        System.Collections.IEnumerable IElementSource.Elements => storage.Alive() ? storage.Elements() : Array.Empty<object>();
    }

    public static class UnsafeNativeListExtensions
    {
        /// <summary>Shuffles the list in place (Fisher-Yates), driven by the given generator.</summary>
        public static void Randomize<T>(this UnsafeNativeList<T> list, ref Random random) where T : struct
        {
            for (int i = list.Length - 1; i > 0; i--)
            {
                int j = random.NextInt(i + 1);
                T swap = list[i];
                list[i] = list[j];
                list[j] = swap;
            }
        }
    }

    public struct UnsafeNativeItem<T> : IElementSource where T : struct
    {
        internal Storage<T> storage;

        public UnsafeNativeItem(Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            storage = new Storage<T>(1) { length = 1 };
        }

        public T GetValue() => storage.Get(0);
        public void SetValue(T value) => storage.Set(0, value);
        public void Dispose() { storage.Free(); storage = null; }
        System.Collections.IEnumerable IElementSource.Elements => storage.Alive() ? storage.Elements() : Array.Empty<object>();
    }

    public struct NativeItem<T> where T : struct
    {
        internal Storage<T> storage;

        public NativeItem(Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            storage = new Storage<T>(1) { length = 1 };
        }

        public T GetValue() => storage.Get(0);
        public void SetValue(T value) => storage.Set(0, value);
        public void Dispose() { storage.Free(); storage = null; }
    }

    public struct UnsafeNativeHashMap<TKey, TValue> where TKey : struct, IEquatable<TKey> where TValue : struct
    {
        internal MapStorage<TKey, TValue> map;

        public UnsafeNativeHashMap(int capacity, Allocator allocator) => map = new MapStorage<TKey, TValue>(capacity);

        public TValue this[TKey key] { get => map.Live()[key]; set => map.Live()[key] = value; }
        public void Add(TKey key, TValue value) => map.Live().Add(key, value);
        public bool ContainsKey(TKey key) => map.Live().ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => map.Live().TryGetValue(key, out value);
        public NativeArray<TKey> GetKeyArray(Allocator allocator) => MapStorage<TKey, TValue>.ToArray(map.Live().Keys);
        public NativeArray<TValue> GetValueArray(Allocator allocator) => MapStorage<TKey, TValue>.ToArray(map.Live().Values);
        public void Dispose() { map?.Free(); map = null; }
    }

    public struct UnsafeNativeHashSet<T> where T : struct, IEquatable<T>
    {
        internal HashSet<T> set;

        public UnsafeNativeHashSet(int capacity, Allocator allocator) => set = new HashSet<T>(capacity);

        public int Count => set.Count;
        public bool Add(T value) => set.Add(value);
        public bool Contains(T value) => set.Contains(value);
        public void Dispose() { set = null; }
    }

    public enum PriorityQueueType { Min }

    /// <summary>Hands on to the framework's PriorityQueue; Pop gives the smallest by CompareTo.</summary>
    public struct UnsafeNativePriorityQueue<T> where T : struct, IComparable<T>
    {
        private PriorityQueue<T, T> _queue;

        public UnsafeNativePriorityQueue(PriorityQueueType type, Allocator allocator)
        {
            _queue = new PriorityQueue<T, T>(Comparer<T>.Create((a, b) => a.CompareTo(b)));
        }

        public int Count => _queue.Count;
        public void Push(T value) => _queue.Enqueue(value, value);
        public T Pop() => _queue.Dequeue();
        public void Dispose() { _queue = null; }
    }

    /// <summary>A copy of an AnimationCurve's keys that jobs can evaluate.</summary>
    public struct Curve
    {
        private readonly Keyframe[] _keys;

        public Curve(AnimationCurve curve) => _keys = (Keyframe[])curve.keys.Clone();

        public float Evaluate(float time) => AnimationCurve.Evaluate(_keys, time);
    }
}
