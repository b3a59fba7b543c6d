/*
 * Converts one IslandSpawner into an unmanaged struct for world generation and computes its
 * checksum. Setup copies the spawn settings and turns the island's fragment-unlock and
 * fragment-lock groups into nested arrays of fragment IDs, allocated with the caller's allocator.
 * Dispose runs after Setup and frees the inner arrays, then the outer ones. GetChecksum folds the
 * scalar fields and then every inner array, in order.
 */
using System;
using GGUtil.Containers;
using GGUtil.Hash;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using Hash = GGUtil.Hash;
using GGUtil;

namespace ValdaLia {
    internal struct IslandSpawnerStruct: IDisposable, ICustomChecksum
    {
        public int islandID;
        public int minCount;
        public int maxCount;
        public float2 spawnPosition;
        public float minRandomOffset;
        public float maxRandomOffset;
        public float spawnProbability;
        /// <summary>
        /// Index of the parent spawner as passed to Setup, stored unchanged.
        /// </summary>
        public int parentIndex;

        public UnsafeNativeArray<UnsafeNativeArray<int>> worldFragmentsUnlockArray;
        public UnsafeNativeArray<UnsafeNativeArray<int>> worldFragmentsLockArray;

        /// <summary>
        /// Mutates this instance and returns a copy of it, so callers can use either one.
        /// islandSpawner.island must be non-null because both fragment lists are read from it.
        /// </summary>
        internal IslandSpawnerStruct Setup(int id, IslandSpawner islandSpawner, int parent, Allocator allocator)
        {
            islandID = id;
            minCount = islandSpawner.minCount;
            maxCount = islandSpawner.maxCount;
            spawnPosition = islandSpawner.spawnPosition;
            minRandomOffset = islandSpawner.minRandomOffset;
            maxRandomOffset = islandSpawner.maxRandomOffset;
            spawnProbability = islandSpawner.spawnProbability;
            parentIndex = parent;

            // Allocate NativeArray of NativeArrays of world fragment IDs that get unlocked by this island
            if ( islandSpawner.island.fragmentsThatUnlock != null ) {
                // One outer slot per fragment group, each holding an inner array sized to that
                // group's fragment count.
                worldFragmentsUnlockArray = new UnsafeNativeArray<UnsafeNativeArray<int>>(
                    islandSpawner.island.fragmentsThatUnlock.Length, allocator);

                for ( var i = 0; i < islandSpawner.island.fragmentsThatUnlock.Length; ++i ) {
                    var fragmentArray = islandSpawner.island.fragmentsThatUnlock[i].fragmentArray;
                    var fragmentIds = new UnsafeNativeArray<int>(fragmentArray.Length, allocator);

                    for ( var j = 0; j < fragmentArray.Length; ++j ) {
                        var worldFragment = fragmentArray[j];
                        // A null fragment is logged against the island and skipped, leaving slot j
                        // unwritten instead of shifting later IDs down.
                        if ( worldFragment == null ) {
                            Debug.LogError($"Fragment index {j} in unlock list for island {islandSpawner.island} is missing!", islandSpawner.island);
                            continue;
                        }
                        fragmentIds[j] = worldFragment.GetID();
                    }

                    // The inner arrays live inside the outer one, so Dispose has to reach them
                    // through it.
                    worldFragmentsUnlockArray[i] = fragmentIds;
                }
            } else {
                // A null group list still creates a zero-length outer array, so Dispose and
                // GetChecksum can loop over it without a creation check.
                worldFragmentsUnlockArray =
                    new UnsafeNativeArray<UnsafeNativeArray<int>>(0, allocator);
            }


            // Allocate NativeArray of NativeArrays of world fragment IDs that get locked by this island

            if ( islandSpawner.island.fragmentsThatLock != null ) {
                // Same conversion as the unlock groups, for the fragments this island locks.
                worldFragmentsLockArray =
                    new UnsafeNativeArray<UnsafeNativeArray<int>>(
                        islandSpawner.island.fragmentsThatLock.Length, allocator);

                for ( var i = 0; i < islandSpawner.island.fragmentsThatLock.Length; ++i ) {
                    var fragmentArray = islandSpawner.island.fragmentsThatLock[i].fragmentArray;
                    var fragmentIds = new UnsafeNativeArray<int>(fragmentArray.Length, allocator);

                    for ( var j = 0; j < fragmentArray.Length; ++j ) {
                        var worldFragment = fragmentArray[j];
                        if ( worldFragment == null ) {
                            Debug.LogError($"Fragment index {j} in lock list for island {islandSpawner.island} is missing!", islandSpawner.island);
                            continue;
                        }
                        fragmentIds[j] = worldFragment.GetID();
                    }

                    worldFragmentsLockArray[i] = fragmentIds;
                }
            } else {
                worldFragmentsLockArray =
                    new UnsafeNativeArray<UnsafeNativeArray<int>>(0, allocator);
            }

            // Returning this hands back a copy that includes the new allocations.
            return this;
        }

        /// <summary>
        /// Inner arrays are released before their outer array, since their handles are read from
        /// the outer array.
        /// </summary>
        public void Dispose()
        {
            for ( var i = 0; i < worldFragmentsUnlockArray.Length; i++ ) {
                worldFragmentsUnlockArray[i].Dispose();
            }
            worldFragmentsUnlockArray.Dispose();

            for ( var i = 0; i < worldFragmentsLockArray.Length; i++ ) {
                worldFragmentsLockArray[i].Dispose();
            }
            worldFragmentsLockArray.Dispose();
        }
        
        #region Hashing
        
        public uint GetChecksum()
        {
            // Scalar fields come first, in a fixed order; changing the order changes every
            // checksum.
            var hash = Hash.GGHash.Combine(
                    Hash.GGHash.CalculateChecksum(islandID),
                    Hash.GGHash.CalculateChecksum(minCount),
                    Hash.GGHash.CalculateChecksum(maxCount),
                    Hash.GGHash.CalculateChecksum(spawnPosition),
                    Hash.GGHash.CalculateChecksum(minRandomOffset),
                    Hash.GGHash.CalculateChecksum(maxRandomOffset),
                    Hash.GGHash.CalculateChecksum(spawnProbability),
                    Hash.GGHash.CalculateChecksum(parentIndex)
            );
            
            // Each inner array is folded into the running hash one at a time, unlock groups before
            // lock groups, so both the group order and the split between the two lists affect the
            // result.
            for (var i = 0; i < worldFragmentsUnlockArray.Length; i++) {
                hash = Hash.GGHash.Combine(hash, Hash.GGHash.CalculateChecksum(worldFragmentsUnlockArray[i]));
            }

            for (var i = 0; i < worldFragmentsLockArray.Length; i++) {
                hash = Hash.GGHash.Combine(hash, Hash.GGHash.CalculateChecksum(worldFragmentsLockArray[i]));
            }
            
            return hash;
        }
        
        #endregion
    }
}
