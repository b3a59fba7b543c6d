using System;

namespace ValdaLia
{
    /// <summary>
    /// Id paired with a value, sorted by the value.
    /// </summary>
    internal struct SortableStruct : IComparable<SortableStruct>
    {
        public int id;
        public float value;

        public SortableStruct(int id, float value)
        {
            this.id = id;
            this.value = value;
        }

        /// <summary>
        /// Only the value decides the order, so ids with equal values keep no set order among
        /// themselves.
        /// </summary>
        public int CompareTo(SortableStruct other)
        {
            return value.CompareTo(other.value);
        }
    }
}
