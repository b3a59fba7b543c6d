/*
 * Defines the Island authoring asset and its job-friendly counterpart, IslandStruct. Convert
 * copies the island's radii, falloff and bridge settings into the struct, resolves the biome
 * palette to a database id, and merges the island's own regions with the palette's regions into
 * one sorted native array. It also converts only the object limiters that pass their integrity
 * check. All native containers in the result come from the allocator passed in, so whoever calls
 * Convert owns the struct and must call Dispose on it once. GetChecksum hashes the converted
 * values so two conversions can be compared.
 */
using System;
using UnityEngine;
using AOT;
using GGAI;
using GGECS;
using GGECS.Components;
using GGECS.Components.Physics;
using GGECS.Hooks;
using GGECS.UnityEGS;
using GGUtil;
using GGUtil.Containers;
using GGUtil.EGS;
using GGUtil.Hash;
using ValdaLia.Tools;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using Unity.Burst;
using Unity.Collections;
using Unity.Mathematics;
using GGECS.SystemGroups;
using GGECS.Systems;

namespace ValdaLia
{
    [CreateAssetMenu(menuName = "Data/WorldGen/Island")]
    public class Island : ScriptableObject, IConvertToStruct<IslandStruct>
    {
        /// <summary>
        /// Fraction of the island radius used for falloff, limited to 0..1 in the inspector.
        /// falloffCurve defaults to the identity line from (0,0) to (1,1).
        /// </summary>
        [Range(0, 1)]
        public float falloffRadius = 1;
        public AnimationCurve falloffCurve = AnimationCurve.Linear(0, 0, 1, 1);
        
        [Header("Island Size")]
        public float colliderRadius;
        public float generationRadius;
        [Tooltip("Only affects generation radius.")]
        public float radiusRandomness;

        [Header("Map Properties")]
        [Tooltip("Is this island connected by bridges to all other connected islands?")]
        public bool isConnected;
        public WorldFragments[] fragmentsThatUnlock;
        public WorldFragments[] fragmentsThatLock;
        

        [Header("Generation Data")]
        public BiomePalette biomePalette;
        public bool useCustomBridge;
        public Bridge customBridge;
        public BridgeSizing bridgeSize;
        public RegionDistribution[] regions;

        [Header("Object and Region Limiting")]
        public IslandRegionLimiter[] objectLimiters;
        

        [Header("Fine-tuning Numbers")]
        public float perlinScale;

        #region Methods

        /// <summary>
        /// True when the given radius reaches generationRadius. For example, with generationRadius
        /// 10, a radius of 10 returns true and 9.9 returns false.
        /// </summary>
        public bool CompareRadiuses(float radius)
        {
            return radius >= generationRadius;
        }
        
        
        /// <summary>
        /// Builds a fresh IslandStruct whose native item, arrays and lists are all allocated from
        /// the given allocator and released by IslandStruct.Dispose.
        /// </summary>
        public IslandStruct Convert(Allocator allocator)
        {
            var islandStruct = new IslandStruct();
            islandStruct.colliderRadius = colliderRadius;
            islandStruct.generationRadius = generationRadius;
            islandStruct.radiusRandomness = radiusRandomness;
            
            islandStruct.falloffCurve = new Curve(falloffCurve);
            islandStruct.falloffRadius = falloffRadius;

            // The flag is stored in an allocated item, not a plain bool, and that item is freed in
            // Dispose.
            islandStruct.isConnected = new UnsafeNativeItem<bool>(allocator);
            islandStruct.isConnected.SetValue(isConnected);
            
            islandStruct.useCustomBridgeBiome = useCustomBridge;
            // With a custom bridge, all of bridgeData comes from the bridge's own Convert.
            // Otherwise only size is set, and the remaining bridge fields keep their default
            // values.
            if (useCustomBridge)
            {
                islandStruct.bridgeData = customBridge.Convert();
            }
            else
            {
                islandStruct.bridgeData.size = bridgeSize;
            }
            

            // A missing palette does not stop the conversion. It logs an error and stores -1 as
            // the palette id.
            if (biomePalette != null)
            {
                islandStruct.biomePaletteId = WorldDatabase.GetBiomeId(biomePalette);
            }
            else
            {
                Debug.LogError(name + " doesn't have a biome palette!");
                islandStruct.biomePaletteId = -1;
            }
            
            int idx = 0;

            // Counts slots for both sources first. For example, 2 island regions and 3 palette
            // regions give 5 slots: the island's fill indices 0-1 and the palette's fill 2-4
            // before sorting.
            int total = 0;
            if (regions != null)
            {
                total += regions.Length;
            }
            if (biomePalette != null && biomePalette.regions != null)
            {
                total += biomePalette.regions.Length;
            }

            RegionDistribution[] regionDistributions = new RegionDistribution[total];

            if (regions != null)
            {
                for (int i = 0; i < regions.Length; i++)
                {
                    regionDistributions[idx] = regions[i];
                    idx++;
                }
            }

            if (biomePalette != null && biomePalette.regions != null)
            {
                for (int i = 0; i < biomePalette.regions.Length; i++)
                {
                    regionDistributions[idx] = biomePalette.regions[i];
                    idx++;
                }
            }

            // Sorting happens after the merge, so the final index of each region follows the sort
            // order, not which list it came from.
            regionDistributions.Sort();

            islandStruct.regions = new UnsafeNativeArray<RegionDistributionStruct>(regionDistributions.Length, allocator);


            for (int i = 0; i < regionDistributions.Length; i++)
            {
                // Each region is converted with the same allocator and the island's name, and each
                // entry owns memory that Dispose frees one by one.
                islandStruct.regions[i] = new RegionDistributionStruct(regionDistributions[i], allocator, name);
            }



            islandStruct.perlinScale = perlinScale;
            islandStruct.objectLimiters = new UnsafeNativeList<IslandRegionLimiterStruct>(allocator);

            // A null limiter array counts as zero length. Limiters that fail VerifyIntegrity
            // against this island are left out, so the native list can be shorter than the
            // authored array and its indices need not match.
            int length = objectLimiters == null ? 0 : objectLimiters.Length;
            for (int i = 0; i < length; i++)
            {
                if (objectLimiters[i].VerifyIntegrity(this))
                {
                    islandStruct.objectLimiters.Add(new IslandRegionLimiterStruct(objectLimiters[i], allocator));
                }
            }

            return islandStruct;
        }
        #endregion
    }
    
    /// <summary>
    /// Job-side island data. regions, objectLimiters and isConnected own native memory from the
    /// allocator passed to Island.Convert.
    /// </summary>
    public struct IslandStruct : IDisposable, ICustomChecksum
    {
        public float colliderRadius;
        public float generationRadius;
        public float radiusRandomness;

        public float falloffRadius;
        public Curve falloffCurve;
        
        public UnsafeNativeItem<bool> isConnected;
        
        public int biomePaletteId;
        public bool useCustomBridgeBiome;
        public BridgeDataStruct bridgeData;
        public float perlinScale;
        public UnsafeNativeArray<RegionDistributionStruct> regions;
        public UnsafeNativeList<IslandRegionLimiterStruct> objectLimiters;
    
        /// <summary>
        /// Each region is disposed before the array that holds it, because the regions own
        /// allocations of their own. Calling this once frees everything Convert allocated.
        /// </summary>
        public void Dispose()
        {
            isConnected.Dispose();
            for (int i = 0; i < regions.Length; i++)
            {
                regions[i].Dispose();
            }
            regions.Dispose();
            objectLimiters.Dispose();
        }

        /// <summary>
        /// Scalar fields, the connection item and bridgeData are hashed directly. Regions and
        /// limiters go through their own custom checksums, combined in a nested call whose result
        /// is folded into the outer combine.
        /// </summary>
        public uint GetChecksum()
        {
            return GGHash.Combine(
                GGHash.CalculateChecksum(colliderRadius),
                GGHash.CalculateChecksum(generationRadius),
                GGHash.CalculateChecksum(radiusRandomness),
                GGHash.CalculateChecksum(falloffRadius),
                GGHash.CalculateChecksum(isConnected),
                GGHash.CalculateChecksum(biomePaletteId),
                GGHash.CalculateChecksum(useCustomBridgeBiome),
                GGHash.CalculateChecksum(bridgeData),
                GGHash.CalculateChecksum(perlinScale),
                GGHash.Combine(
                    GGHash.CalculateCustomChecksum(regions),
                    GGHash.CalculateCustomChecksum(objectLimiters)
                    ));
        }
    }
    
}
