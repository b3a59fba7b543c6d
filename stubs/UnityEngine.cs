// Stand-in for the Unity engine's UnityEngine, UnityEngine.Tilemaps, UnityEngine.AddressableAssets
// and UnityEditor APIs: only the members this project's sources call, plus the few that the host's
// part (the example and tests, playing the engine) uses to make assets and enter play mode.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>Every object made so far, in the order it was made; the assets the host has loaded.</summary>
        internal static readonly List<Object> loaded = new List<Object>();

        public Object() => loaded.Add(this);

        public string name { get; set; } = "";

        public override string ToString() => $"{name} ({GetType().Name})";
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component { }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name) => this.name = name;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            _components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var component in _components)
                if (component is T found)
                    return found;
            return null;
        }
    }

    public static class Application
    {
        /// <summary>Set by the host when it enters play mode.</summary>
        public static bool isPlaying { get; set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
        /// <summary>
        /// The context object is ignored; the engine uses it to point at that object from the
        /// console message.
        /// </summary>
        public static void LogError(object message, Object context) => Console.Error.WriteLine(message);
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;

        /// <summary>A straight line from (timeStart, valueStart) to (timeEnd, valueEnd).</summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd == timeStart ? 0 : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0, slope), new Keyframe(timeEnd, valueEnd, slope, 0));
        }

        /// <summary>Cubic Hermite between the two keys around time; held flat before the first and after the last.</summary>
        internal static float Evaluate(Keyframe[] keys, float time)
        {
            if (keys.Length == 0) return 0;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
            {
                Keyframe a = keys[i - 1], b = keys[i];
                if (time > b.time) continue;
                float span = b.time - a.time;
                float t = span <= 0 ? 1 : (time - a.time) / span;
                float t2 = t * t, t3 = t2 * t;
                return (2 * t3 - 3 * t2 + 1) * a.value + (t3 - 2 * t2 + t) * span * a.outTangent
                     + (-2 * t3 + 3 * t2) * b.value + (t3 - t2) * span * b.inTangent;
            }
            return keys[keys.Length - 1].value;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector2Int
    {
        public int x, y;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator *(float d, Vector3 v) => new Vector3(d * v.x, d * v.y, d * v.z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        /// <summary>
        /// Euler angles in degrees: a rotation about z, then about x, then about y.
        /// </summary>
        public Vector3 eulerAngles
        {
            // Only a setter exists here, unlike the engine's Quaternion, whose eulerAngles can
            // also be read back.
            set
            {
                Quaternion about(float degrees, float ax, float ay, float az)
                {
                    double half = degrees * Math.PI / 360.0;
                    float s = (float)Math.Sin(half);
                    return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
                }
                this = about(value.y, 0, 1, 0) * about(value.x, 1, 0, 0) * about(value.z, 0, 0, 1);
            }
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    }

    public struct Color { }

    public class Texture : Object { }

    public class Sprite : Object { }

    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }

    /// <summary>Only named by an alias in the sources.</summary>
    public static class Random { }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }

    [AttributeUsage(AttributeTargets.Field)]
    public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }

    [AttributeUsage(AttributeTargets.Class)]
    public class CreateAssetMenuAttribute : Attribute { public string menuName { get; set; } }

    [AttributeUsage(AttributeTargets.Class)]
    public class ExecuteInEditMode : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    namespace Serialization
    {
        [AttributeUsage(AttributeTargets.Field)]
        public class FormerlySerializedAsAttribute : Attribute { public FormerlySerializedAsAttribute(string oldName) { } }
    }

    namespace Tilemaps
    {
        /// <summary>A tile asset; the host makes them with ScriptableObject.CreateInstance.</summary>
        public class TileBase : ScriptableObject { }

        /// <summary>
        /// A plain class holding only the Orientation enum, while the engine's Tilemap is a
        /// component on a GameObject.
        /// </summary>
        public class Tilemap
        {
            public enum Orientation { XY, XZ }
        }
    }

    namespace AddressableAssets
    {
        public static class Addressables
        {
            private static readonly Dictionary<object, Object> _assets = new Dictionary<object, Object>();

            /// <summary>The host's part: puts an asset at an address, or takes it away with null.</summary>
            public static void SetAsset(object key, Object asset)
            {
                if (asset == null) _assets.Remove(key);
                else _assets[key] = asset;
            }

            /// <summary>
            /// An unknown key, or an asset of another type, just gives a null result here; the
            /// engine's Addressables instead fails the operation and reports an invalid key error.
            /// </summary>
            public static ResourceManagement.AsyncOperations.AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object =>
                new ResourceManagement.AsyncOperations.AsyncOperationHandle<T>(_assets.TryGetValue(key, out var asset) ? asset as T : null);
        }
    }

    namespace ResourceManagement.AsyncOperations
    {
        public struct AsyncOperationHandle<T>
        {
            private readonly T _result;
            internal AsyncOperationHandle(T result) => _result = result;
            /// <summary>The load finishes at once: the asset at the address, or null where nothing is.</summary>
            public T WaitForCompletion() => _result;
        }
    }

    namespace Assertions { }
    namespace Pool { }
    namespace SceneManagement { }
    namespace Profiling { }
}

namespace UnityEditor
{
    public class EditorWindow : UnityEngine.ScriptableObject { }

    namespace Tilemaps { }
    namespace Rendering { }
}
