using GGUtil.Hash;
using Unity.Collections;
using UnityEngine;
using GGUtil.Containers;
using ValdaLia.Tools;

namespace ValdaLia
{
    /// <summary>
    /// Restricts the allowable number of regions of a certain type.
    /// Allows for setting a minimum number of regions to guarantee spawn.
    /// </summary>
    public struct LimitedRegionPopulator : System.IDisposable, ICustomChecksum
    {
        /// <summary>
        /// Each fragment group becomes its own inner native array, so Dispose must free every inner
        /// array before the outer one.
        /// </summary>
        public LimitedRegionPopulator(WorldRegionLimiter objLimiter, Allocator allocator)
        {
            // Counting starts at zero on every conversion; numberAdded is per-run state, not asset
            // data.
            min = objLimiter.min;
            max = objLimiter.max;
            chance = objLimiter.chance;
            numberAdded = 0;

            availableIslands = new UnsafeNativeList<IslandPopulator>(allocator);

            // A null group list becomes an empty array rather than staying uncreated, so Dispose
            // and later loops can always read Length.
            if (objLimiter.fragmentsThatUnlock != null)
            {
                fragmentsThatUnlock = new UnsafeNativeArray<UnsafeNativeArray<int>>(objLimiter.fragmentsThatUnlock.Length, allocator, NativeArrayOptions.ClearMemory);
                for (int i = 0; i < objLimiter.fragmentsThatUnlock.Length; i++)
                {
                    // A null fragmentArray or a null fragment inside it throws here, because
                    // neither is checked.
                    WorldFragment[] fragmentArray = objLimiter.fragmentsThatUnlock[i].fragmentArray;
                    UnsafeNativeArray<int> fragmentIds = new UnsafeNativeArray<int>(fragmentArray.Length, allocator, NativeArrayOptions.ClearMemory);
                    for (int j = 0; j < fragmentArray.Length; j++)
                    {
                        // Fragment ids come from WorldDatabase and are only valid after
                        // PopulateDatabase has run.
                        fragmentIds[j] = fragmentArray[j].GetID();
                    }
                    fragmentsThatUnlock[i] = fragmentIds;
                }
            }
            else
            {
                fragmentsThatUnlock = new UnsafeNativeArray<UnsafeNativeArray<int>>(0, allocator, NativeArrayOptions.ClearMemory);
            }

            if (objLimiter.fragmentsThatLock != null)
            {
                fragmentsThatLock = new UnsafeNativeArray<UnsafeNativeArray<int>>(objLimiter.fragmentsThatLock.Length, allocator, NativeArrayOptions.ClearMemory);
                for (int i = 0; i < objLimiter.fragmentsThatLock.Length; i++)
                {
                    WorldFragment[] fragmentArray = objLimiter.fragmentsThatLock[i].fragmentArray;
                    UnsafeNativeArray<int> fragmentIds = new UnsafeNativeArray<int>(fragmentArray.Length, allocator, NativeArrayOptions.ClearMemory);
                    for (int j = 0; j < fragmentArray.Length; j++)
                    {
                        fragmentIds[j] = fragmentArray[j].GetID();
                    }
                    fragmentsThatLock[i] = fragmentIds;
                }
            }
            else
            {
                fragmentsThatLock = new UnsafeNativeArray<UnsafeNativeArray<int>>(0, allocator, NativeArrayOptions.ClearMemory);
            }
        }
		
        /// <summary>
        /// Inner arrays are freed before the outer arrays that hold them; after the outer array is
        /// disposed the inner handles can no longer be reached.
        /// </summary>
        public void Dispose()
        {
            if(availableIslands.IsCreated)
                availableIslands.Dispose();

            for (int i = 0; i < fragmentsThatLock.Length; i++)
            {
                fragmentsThatLock[i].Dispose();
            }
            for (int i = 0; i < fragmentsThatUnlock.Length; i++)
            {
                fragmentsThatUnlock[i].Dispose();
            }

            if (fragmentsThatLock.IsCreated)
            {
                fragmentsThatLock.Dispose();
            }

            if (fragmentsThatUnlock.IsCreated)
            {
                fragmentsThatUnlock.Dispose();
            }
        }

        /// <summary>
        /// The fragment lock and unlock groups are left out of the checksum, so two limiters that
        /// differ only in those groups give the same value.
        /// </summary>
        public uint GetChecksum()
        {
            return GGHash.Combine(
                min.CalculateChecksum(),
                max.CalculateChecksum(),
                chance.CalculateChecksum(),
                numberAdded.CalculateChecksum(),
                availableIslands.CalculateChecksum()
                );
        }

        /// <summary>
        /// The minimum number of regions of a certain type to be able to reach the target goal.
        /// </summary>
        public ushort min;
        /// <summary>
        /// The maximum number of Regions of a certain type.
        /// </summary>
        public ushort max;
        /// <summary>
        /// The chance that a Region of a certain type will spawn.
        /// </summary>
        public float chance;
        /// <summary>
        /// Tracks the current number of Regions of a certain type that have been spawned.
        /// </summary>
        public ushort numberAdded;
        /// <summary>
        /// All of the islands that this limiter applies to and the associated data.
        /// </summary>
        public UnsafeNativeList<IslandPopulator> availableIslands;
        /// <summary>
        /// Groups of fragment ids that lock this limiter.
        /// </summary>
        public UnsafeNativeArray<UnsafeNativeArray<int>> fragmentsThatLock;
        /// <summary>
        /// Groups of fragment ids that unlock this limiter.
        /// </summary>
        public UnsafeNativeArray<UnsafeNativeArray<int>> fragmentsThatUnlock;
    }
}
