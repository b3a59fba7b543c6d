// Stand-in for the Odin inspector library (Sirenix): only the members this project's sources call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sirenix.Utilities
{
    public static class ArraySortExtensions
    {
        /// <summary>Sorts the array in place; a stable sort, so equal items keep their order.</summary>
        public static void Sort<T>(this T[] array) where T : IComparable<T> => array.Sort((a, b) => a.CompareTo(b));

        public static void Sort<T>(this T[] array, Comparison<T> comparison)
        {
            T[] sorted = array.OrderBy(item => item, Comparer<T>.Create(comparison)).ToArray();
            Array.Copy(sorted, array, array.Length);
        }
    }
}

namespace Sirenix.OdinInspector { }
namespace Sirenix.OdinInspector.Editor
{
    public class OdinEditorWindow : UnityEditor.EditorWindow { }
}
namespace Sirenix.Utilities.Editor { }
