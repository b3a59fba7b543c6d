using System;
using Unity.Collections;

/// <summary>
/// Convention for structs that are converted to and from a burstable nonmanaged struct format,
/// generally for using Burst with other structs, or for indexing into a struct array.
/// </summary>
public interface IConvertToStruct<T> where T : System.IDisposable
{
    /// <summary>
    /// Converts a non-bursted (managed) version of a struct to a burstable struct format.
    /// Not to be confused with reading from a NativeArray results array.
    /// </summary>
    /// <param name="allocator">Best to use job.WorldUpdateAllocator.</param>
    /// <returns>The readonly bursted struct data.</returns>
    T Convert(Allocator allocator);
}
