/*
 * Holds the authoring data for one biome's ground tiles, object spawns and regions, and converts
 * it into unmanaged structs built from IDs that world generation can read and hash. Convert sorts
 * ground tiles by threshold and resolves tile and world-object references to IDs. It fills a
 * BiomePaletteStruct whose arrays use the caller's allocator and are released through Dispose.
 * Regions are converted one entry at a time by RegionDistributionStruct's constructor, which turns
 * region assets into a list of IDs and marks count-based entries with a density of -1. GetChecksum
 * on both structs combines every field in a fixed order, so reordering the terms changes the
 * result.
 */
using System;
using GGUtil.Containers;
using GGUtil.Hash;
using Sirenix.Utilities;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.Tilemaps;
using Random = Unity.Mathematics.Random;
using Hash = GGUtil.Hash;
using GGUtil;
using ValdaLia.Tools;

namespace ValdaLia {
    [CreateAssetMenu(menuName = "Data/WorldGen/BiomePalette")]
    public class BiomePalette : ScriptableObject, IConvertToStruct<BiomePaletteStruct>
    {
        [Header("Ground")]
        public GroundTileDistribution[] groundTiles;

        [Tooltip("This value sets the scale of noise on biome ground generation.")]
        public float groundPerlinScale = .06f;
        
        [Header("Objects")]
        public float objectDensity;
        public ObjectDistribution[] objects;
        
        [Header("Regions")]
        public RegionDistribution[] regions;

        /// <summary>
        /// Copies the scalar settings, then allocates each array with the given allocator at the
        /// source length; the returned struct owns them until Dispose. objectDistribution is not
        /// created here, which is why Dispose checks IsCreated before releasing it.
        /// </summary>
        public BiomePaletteStruct Convert(Allocator allocator)
        {
            var bp = new BiomePaletteStruct();
            
            bp.objectDensity = objectDensity;
            bp.groundPerlinScale = groundPerlinScale;
            
            bp.groundTiles = new UnsafeNativeArray<GroundTileDistributionStruct>(groundTiles.Length, allocator);
            // Sorts the asset's own array in place, ascending by threshold, so output index order
            // follows threshold order: thresholds 0.7, 0.3, 1.0 become 0.3, 0.7, 1.0. The
            // allocation above depends only on the length, so it can come before the sort.
            groundTiles.Sort((x, y) => x.threshold.CompareTo(y.threshold));
            for (var i = 0; i < groundTiles.Length; ++i) {
                var groundTileDist = groundTiles[i];
                // A null or unregistered tile is logged and skipped, leaving that output slot
                // unwritten while later tiles keep their sorted indices.
                if (groundTileDist.tile == null || !Assets<TileBase>.TryGet(groundTileDist.tile, out var tile)) {
                    Debug.LogError("Missing ground tile in biome palette: " + name);
                    continue;
                }
                bp.groundTiles[i] = new GroundTileDistributionStruct(tile.id, groundTiles[i].threshold);
            }
            
            bp.objects = new UnsafeNativeArray<ObjectDistributionStruct>(objects.Length, allocator);
            bp.objectDensities = new UnsafeNativeArray<float>(objects.Length, allocator);
            // A missing world object is logged but not skipped; the entry is still converted,
            // passing null to WorldDatabase.GetObjectId.
            for (var i = 0; i < objects.Length; ++i) {
                if (objects[i].worldObj == null) {
                    Debug.LogError($"BiomePallete {{{this.name}}} is missing a world object at {i}");
                }
                bp.objects[i] = new ObjectDistributionStruct(objects[i]);
                // Densities are copied into a parallel array, so index i here matches objects[i].
                bp.objectDensities[i] = bp.objects[i].density;
            }

            return bp;
        }
    }
    
    [Serializable]
    public struct GroundTileDistribution
    {
        public TileBase tile;
        [Range(0.0f, 1.0f)]
        [FormerlySerializedAs("density")]
        [Tooltip("The threshold sets the maximum level the tile will spawn.  Tiles are sorted by lowest threshold.")]
        public float threshold;
        
        internal GroundTileDistribution(TileBase tile, float threshold)
        {
            this.tile = tile;
            this.threshold = threshold;
        }
    }

    [Serializable]
    public struct ObjectDistribution
    {
        public WorldObject worldObj;

        public DistributionType distributionType;

        public ushort minCount;

        public ushort maxCount;

        public float density;

        public ObjectDistribution(WorldObject worldObj, DistributionType distributionType, ushort minCount, ushort maxCount, float density)
        {
            this.worldObj = worldObj;
            this.distributionType = distributionType;
            this.minCount = minCount;
            this.maxCount = maxCount;
            this.density = density;
        }

        public enum DistributionType
        {
            Count,
            Weight
        }
    }

    [Serializable]
    public struct RegionDistribution : IComparable<RegionDistribution>
    {
        public RegionData[] regionData;
        [Tooltip("Count is min/max.  Density is proportional to island area (ie 0.1 is 10% of the island will be this region.")]
        public DistributionType distributionType;

        public Priority priority;

        public ushort minCount;
        public ushort maxCount;
        public float density;

        /// <summary>
        /// Orders by descending priority: comparing Required (4) with Low (1) gives 1 - 4 = -3, so
        /// Required sorts first, and equal priorities compare as 0.
        /// </summary>
        public int CompareTo(RegionDistribution other) => (int)other.priority - (int)priority;

        public enum DistributionType
        {
            Count,
            Density
        }
        
        /// <summary>
        /// The numeric values matter, because CompareTo subtracts them and RegionDistributionStruct
        /// stores them as ints.
        /// </summary>
        public enum Priority
        {
            None = 0, 
            Low = 1, 
            Medium = 2, 
            High = 3, 
            Required = 4
        } 
    }

    /// <summary>
    /// Unmanaged form of a palette produced by BiomePalette.Convert; its arrays use the allocator
    /// passed to Convert and stay valid until Dispose.
    /// </summary>
    public struct BiomePaletteStruct: IDisposable, ICustomChecksum
    {
        public UnsafeNativeArray<GroundTileDistributionStruct> groundTiles;
        public float objectDensity;
        public float groundPerlinScale;
        public UnsafeNativeArray<ObjectDistributionStruct> objects;
        public UnsafeNativeArray<float> objectDensities;
        /// <summary>
        /// Not set by Convert, so it may still be uncreated.
        /// </summary>
        public UnsafeNativeArray<Alias> objectDistribution;
        
        /// <summary>
        /// The first three arrays are disposed without a check, so this relies on Convert having
        /// created them.
        /// </summary>
        public void Dispose()
        {
            objects.Dispose();
            groundTiles.Dispose();
            objectDensities.Dispose();
            if (objectDistribution.IsCreated) {
                objectDistribution.Dispose();
            }
        }

        #region Hashing
        
        /// <summary>
        /// Combines the per-field checksums in this fixed order; objectDistribution is included
        /// even when Convert has not filled it.
        /// </summary>
        public uint GetChecksum() => Hash.GGHash.Combine(
            Hash.GGHash.CalculateChecksum(groundTiles      ),
            Hash.GGHash.CalculateChecksum(objects          ),
            Hash.GGHash.CalculateChecksum(groundPerlinScale),
            Hash.GGHash.CalculateChecksum(objectDensity    ),
            Hash.GGHash.CalculateChecksum(objectDensities  ),
            Hash.GGHash.CalculateChecksum(objectDistribution)
        );

        #endregion
    }

    /// <summary>
    /// ID-based copy of an ObjectDistribution; distributionType is not carried over.
    /// </summary>
    public struct ObjectDistributionStruct
    {
        public int worldObjId;
        public ushort minCount;
        public ushort maxCount;
        public float density;
        
        public ObjectDistributionStruct(ObjectDistribution objectDistribution)
        {
            // Resolves the world object asset to its database ID, so the struct holds only an int
            // instead of an asset reference.
            this.worldObjId = WorldDatabase.GetObjectId(objectDistribution.worldObj);
            this.minCount = objectDistribution.minCount;
            this.maxCount = objectDistribution.maxCount;
            this.density = objectDistribution.density;
        }

        /// <summary>
        /// Returns the number of objects that will exist in this distribution with the given random number generator.
        /// The returned value will be between this distribution's minCount and maxCount.
        /// </summary>
        /// <param name="random">The random number generator supplying randomness (likely seeded previously).</param>
        /// <returns>The number of objects of this distribution that can exist on a single island.</returns>
        public int GetRandomCount(ref Random random)
        {
            // NextInt's upper bound is exclusive, so adding one makes maxCount reachable: minCount
            // 2 and maxCount 4 yield 2, 3 or 4. The ushort sum is computed as an int, so a
            // maxCount of 65535 does not wrap.
            return random.NextInt(minCount, maxCount + 1);
        }
    }

    public struct GroundTileDistributionStruct
    {
        public int id;
        public float threshold;
        
        public GroundTileDistributionStruct(int id, float threshold)
        {
            this.id = id;
            this.threshold = threshold;
        }
    }
    
    /// <summary>
    /// Unmanaged form of one RegionDistribution, built by its constructor; the region ID list it
    /// allocates is released by Dispose.
    /// </summary>
    public struct RegionDistributionStruct: IDisposable, ICustomChecksum
    {
        public UnsafeNativeList<int> regionIDs;
        public int priority;
        public int minCount;
        public int maxCount;
        public float density;

        /// <summary>
        /// paletteName is used only in the error log for a null region entry.
        /// </summary>
        public RegionDistributionStruct(RegionDistribution region, Allocator allocator, string paletteName = "")
        {
            this.priority = (int)region.priority;
            
            if ( region.regionData != null ) {
                regionIDs = new UnsafeNativeList<int>(region.regionData.Length, allocator);
                for (int i = 0; i < region.regionData.Length; ++i) {
                    // Null entries are logged and skipped, so regionIDs can hold fewer items than
                    // regionData.
                    if ( region.regionData[i] != null ) {
                        regionIDs.Add(WorldDatabase.GetRegionId(region.regionData[i]));
                    } else {
                        Debug.LogError("Missing a region data in: " + paletteName);
                    }
                }
            } 
            else {
                // A null regionData array still gets an empty list, so after construction Dispose
                // and GetChecksum have a created list to work on.
                regionIDs = new UnsafeNativeList<int>(0, allocator);
            }

            // -1 marks a count-based entry; only the Density type keeps the authored value, while
            // minCount and maxCount are copied for both types.
            density = region.distributionType != RegionDistribution.DistributionType.Density ? -1f : region.density;
            minCount = region.minCount;
            maxCount = region.maxCount;
        }
        
        #region Hashing
        
        public uint GetChecksum() => Hash.GGHash.Combine(
                                                         Hash.GGHash.CalculateChecksum(regionIDs),
                                                         Hash.GGHash.CalculateChecksum(priority),
                                                         Hash.GGHash.CalculateChecksum(minCount),
                                                         Hash.GGHash.CalculateChecksum(maxCount),
                                                         Hash.GGHash.CalculateChecksum(density)
                                                        );
        
        #endregion
        
        public void Dispose()
        {
            regionIDs.Dispose();
        }
    }
}
