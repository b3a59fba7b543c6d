/*
 * Holds the state of one world generation: the map size and tile map, object grid, placed island
 * circles, paths, world objects and failure counters. It also holds read-only tables loaded from
 * WorldDatabase, which the Get methods index by id. The constructor allocates the containers with
 * one allocator, flattens the nested island spawner lists into a parent-indexed array and builds
 * the fragment and limited-populator maps. Jobs such as the bridge builder read and write these
 * containers. Dispose frees element contents before their containers, and GetChecksum folds the
 * state into one hash.
 */
using System;
using System.Collections.Generic;
using GGUtil.Containers;
using GGUtil.Hash;
using ValdaLia.Tools;
using Unity.Collections;
using Unity.Mathematics;

namespace ValdaLia {
    public struct WorldStruct : IDisposable, ICustomChecksum
    {
        /// <summary>
        /// Map size in tiles; mapTiles is row-major, indexed x + width * y, as ConvertToTilePos
        /// reverses.
        /// </summary>
        public ushort width;
        public ushort height;
        public float perlinOffset;
        /// <summary>
        /// The bridge builder adds extra bridges only between circles whose SpaceBetween is at most
        /// this.
        /// </summary>
        public uint maxBridgeDistance;
        public uint maxIslandPackingIterations;
        public UnsafeNativeItem<int> failedRequiredRegionCount;
        public UnsafeNativeItem<int> failedLimitedRegionCount;
        public UnsafeNativeItem<int> failedOptionalRegionCount;
        public UnsafeNativeList<FailedRegion> failedRequiredRegions;
        public UnsafeNativeList<FailedLimitedRegion> failedLimitedRegions;
        public UnsafeNativeList<BridgePoints> debugBridges;
        public UnsafeNativeList<Path> paths;
        /// <summary>
        /// Spawner tree stored in pre-order with parent indices, built by FlattenIslands.
        /// </summary>
        internal UnsafeNativeArray<IslandSpawnerStruct> islands;
        /// <summary>
        /// Placed island circles; Dispose disposes each element before the list itself.
        /// </summary>
        internal UnsafeNativeList<IslandCircle> circles;
        internal UnsafeNativeList<PlacedPathAnchor> placedPathAnchors;
        public UnsafeNativeArray<int> mapTiles;
        /// <summary>
        /// Holds the grid by value; Dispose frees the grid's own contents before this item.
        /// </summary>
        public UnsafeNativeItem<WorldObjGrid> objectGrid;
        /// <summary>
        /// Fragment ids passed to the constructor, each mapped to true.
        /// </summary>
        public UnsafeNativeHashMap<int, bool> worldFragmentHashMap;
        public UnsafeNativeList<Rectangle> worldObjects;
        public UnsafeNativeHashSet<int> removedWorldObjects;
        /// <summary>
        /// One populator per region group id; when the settings repeat a group id, the constructor
        /// keeps only the first populator.
        /// </summary>
        public UnsafeNativeHashMap<int, LimitedRegionPopulator> limitedRegionPopulator;
        /// <summary>
        /// Database tables loaded in the constructor and reached by id through the Get methods.
        /// </summary>
        [ReadOnly]
        public UnsafeNativeArray<IslandStruct> islandArray;
        [ReadOnly]
        public UnsafeNativeArray<RegionDataStruct> regionArray;
        [ReadOnly]
        public UnsafeNativeArray<RegionGroupStruct> regionGroupArray;
        [ReadOnly]
        public UnsafeNativeArray<PathTypeStruct> pathTypeArray;
        [ReadOnly]
        public UnsafeNativeArray<PathAnchorStruct> pathAnchorArray;
        [ReadOnly]
        public UnsafeNativeArray<BiomePaletteStruct> biomeArray;
        [ReadOnly]
        public UnsafeNativeArray<WorldObjectStruct> worldObjectArray;
        /// <summary>
        /// Path costs cached by tile and path type, starting with room for 256 entries.
        /// </summary>
        public UnsafeNativeHashMap<TileAndPathType, float> pathCostCache;

        /// <summary>
        /// Allocates every container with allocator; the three counters, mapTiles and the object
        /// grid item start zero-cleared.
        /// </summary>
        public WorldStruct(GeneratedWorld world, int[] worldFragments, float perlinOffset, Allocator allocator)
        {
            maxIslandPackingIterations = world.maxIslandPackingIterations;
            maxBridgeDistance = world.maxBridgeDistance;
            islandArray = WorldDatabase.GetIslands(allocator);
            regionArray = WorldDatabase.GetRegions(allocator);
            regionGroupArray = WorldDatabase.GetRegionGroups(allocator);
            pathTypeArray = WorldDatabase.GetPathTypes(allocator);
            biomeArray = WorldDatabase.GetBiomes(allocator);
            pathAnchorArray = WorldDatabase.GetPathAnchors(allocator);
            worldObjectArray = WorldDatabase.GetWorldObjects(allocator);
            failedRequiredRegionCount = new UnsafeNativeItem<int>(allocator, NativeArrayOptions.ClearMemory);
            failedOptionalRegionCount = new UnsafeNativeItem<int>(allocator, NativeArrayOptions.ClearMemory);
            failedLimitedRegionCount = new UnsafeNativeItem<int>(allocator, NativeArrayOptions.ClearMemory);
            failedRequiredRegions = new UnsafeNativeList<FailedRegion>(allocator);
            failedLimitedRegions = new UnsafeNativeList<FailedLimitedRegion>(allocator);
            debugBridges = new UnsafeNativeList<BridgePoints>(allocator);
            paths = new UnsafeNativeList<Path>(allocator);
            width = world.width;
            height = world.height;
            this.perlinOffset = perlinOffset;
            // One int per tile, cleared to zero.
            mapTiles = new UnsafeNativeArray<int>(world.width * world.height, allocator, NativeArrayOptions.ClearMemory);
            circles = new UnsafeNativeList<IslandCircle>(allocator);
            placedPathAnchors = new UnsafeNativeList<PlacedPathAnchor>(allocator);
            worldObjects = new UnsafeNativeList<Rectangle>(allocator);
            removedWorldObjects = new UnsafeNativeHashSet<int>(0, allocator);
            objectGrid = new UnsafeNativeItem<WorldObjGrid>(allocator, NativeArrayOptions.ClearMemory);
            // The item is created first and then given a fresh grid sized to the map.
            objectGrid.SetValue(new WorldObjGrid(width, height, allocator));
            islands = FlattenIslands(world.islands, allocator);
            worldFragmentHashMap = new UnsafeNativeHashMap<int, bool>(worldFragments.Length, allocator);
            for (int i = 0; i < worldFragments.Length; i++)
            {
                worldFragmentHashMap.Add(worldFragments[i], true);
            }
            // A null limitedObjects array is treated as empty.
            int limitedCount = world.limitedObjects == null ? 0 : world.limitedObjects.Length;
            limitedRegionPopulator = new UnsafeNativeHashMap<int, LimitedRegionPopulator>(limitedCount, allocator);
            for (int i = 0; i < limitedCount; i++)
            {
                int groupId = WorldDatabase.GetRegionGroupId(world.limitedObjects[i].regionGroup);
                LimitedRegionPopulator populator = new LimitedRegionPopulator(world.limitedObjects[i], allocator);
                // For a duplicate group id, only the first populator is kept; the other is freed.
                if (limitedRegionPopulator.ContainsKey(groupId))
                {
                    _ = (FixedString128)string.Format("Limited region populator {0} in world {1} has a duplicate ID {2} in it! One of these populators will be ignored", i, world.name, groupId);
                    populator.Dispose();
                }
                else
                {
                    limitedRegionPopulator[groupId] = populator;
                }
            }
            pathCostCache = new UnsafeNativeHashMap<TileAndPathType, float>(256, allocator);
        }

        /// <summary>
        /// Two passes over the same tree: the first, with an uncreated array, only counts nodes so
        /// the array can be sized exactly; the second fills it.
        /// </summary>
        private static UnsafeNativeArray<IslandSpawnerStruct> FlattenIslands(List<IslandSpawner> islands, Allocator allocator)
        {
            int count = FlattenRecursive(islands, default(UnsafeNativeArray<IslandSpawnerStruct>), Allocator.None, 0, -1);
            UnsafeNativeArray<IslandSpawnerStruct> spawnerArray = new UnsafeNativeArray<IslandSpawnerStruct>(count, allocator, NativeArrayOptions.ClearMemory);
            FlattenRecursive(islands, spawnerArray, allocator, 0, -1);
            return spawnerArray;
        }

        /// <summary>
        /// Pre-order walk that stores each node at startIndex + count, with its children right
        /// after it and the node's index as their parent, and returns the node count of this
        /// subtree. For roots A (children B, C) and D: A gets 0, B 1 and C 2 with parent 0, and D
        /// gets 3 with parent -1. A null list adds nothing.
        /// </summary>
        private static int FlattenRecursive(List<IslandSpawner> islands, UnsafeNativeArray<IslandSpawnerStruct> spawnerArray, Allocator allocator, int startIndex, int parentIndex)
        {
            if (islands == null)
                return 0;
            int count = 0;
            for (int i = 0; i < islands.Count; i++)
            {
                // In the counting pass nothing is written.
                if (spawnerArray.IsCreated)
                {
                    IslandSpawner spawner = islands[i];
                    if (spawner.island == null)
                    {
                        UnityEngine.Debug.LogError(string.Format("Null island found at index {0} while generating world!", i));
                    }
                    int islandId = WorldDatabase.GetIslandId(spawner.island);
                    // The element is read, set up, then stored back so the change lands in the
                    // array.
                    IslandSpawnerStruct spawnerStruct = spawnerArray[startIndex + count];
                    spawnerStruct.Setup(islandId, spawner, parentIndex, allocator);
                    spawnerArray[startIndex + count] = spawnerStruct;
                }
                int index = startIndex + count;
                count++;
                // count already includes this node, so its children start right after it.
                count += FlattenRecursive(islands[i].children, spawnerArray, allocator, startIndex + count, index);
            }
            return count;
        }

        /// <summary>
        /// The next object's id equals worldObjects.Length, which is its index once appended.
        /// </summary>
        public int GetNextObjectId()
        {
            return worldObjects.Length;
        }

        /// <summary>
        /// Direct index into islandArray by database id, with no check beyond the container's own.
        /// </summary>
        public IslandStruct GetIsland(int id)
        {
            return islandArray[id];
        }

        public BiomePaletteStruct GetBiome(int id)
        {
            return biomeArray[id];
        }

        public RegionDataStruct GetRegion(int id)
        {
            return regionArray[id];
        }

        public RegionGroupStruct GetRegionGroup(int id)
        {
            return regionGroupArray[id];
        }

        public WorldObjectStruct GetObject(int id)
        {
            return worldObjectArray[id];
        }

        /// <summary>
        /// False for unknown keys; every key added by the constructor maps to true.
        /// </summary>
        public bool IsFragmentUnlocked(int key)
        {
            return worldFragmentHashMap.ContainsKey(key) && worldFragmentHashMap[key];
        }

        /// <summary>
        /// Inverse of x + width * y: with width 100, index 250 gives (50, 2).
        /// </summary>
        public int2 ConvertToTilePos(int index)
        {
            return new int2 { x = index % width, y = index / width };
        }

        /// <summary>
        /// Containers whose elements own memory have those elements disposed first, then the
        /// container; the object grid's value is disposed before the item holding it.
        /// </summary>
        public void Dispose()
        {
            for (int i = 0; i < circles.Length; i++)
            {
                circles[i].Dispose();
            }
            failedOptionalRegionCount.Dispose();
            failedRequiredRegionCount.Dispose();
            failedLimitedRegionCount.Dispose();
            failedRequiredRegions.Dispose();
            failedLimitedRegions.Dispose();
            debugBridges.Dispose();
            circles.Dispose();
            // The elements are walked only when the array exists.
            if (islands.IsCreated)
            {
                for (int i = 0; i < islands.Length; i++)
                {
                    islands[i].Dispose();
                }
            }
            islands.Dispose();
            mapTiles.Dispose();
            objectGrid.GetValue().Dispose();
            objectGrid.Dispose();
            worldObjects.Dispose();
            removedWorldObjects.Dispose();
            for (int i = 0; i < islandArray.Length; i++)
            {
                islandArray[i].Dispose();
            }
            islandArray.Dispose();
            for (int i = 0; i < regionArray.Length; i++)
            {
                regionArray[i].Dispose();
            }
            regionArray.Dispose();
            for (int i = 0; i < regionGroupArray.Length; i++)
            {
                regionGroupArray[i].Dispose();
            }
            regionGroupArray.Dispose();
            for (int i = 0; i < biomeArray.Length; i++)
            {
                biomeArray[i].Dispose();
            }
            biomeArray.Dispose();
            for (int i = 0; i < worldObjectArray.Length; i++)
            {
                worldObjectArray[i].Dispose();
            }
            worldObjectArray.Dispose();
            for (int i = 0; i < pathTypeArray.Length; i++)
            {
                pathTypeArray[i].Dispose();
            }
            pathTypeArray.Dispose();
            for (int i = 0; i < pathAnchorArray.Length; i++)
            {
                pathAnchorArray[i].Dispose();
            }
            pathAnchorArray.Dispose();
            worldFragmentHashMap.Dispose();
            // The map's values are copied to a temporary array so each populator can be disposed
            // before the map.
            NativeArray<LimitedRegionPopulator> populators = limitedRegionPopulator.GetValueArray(Allocator.Temp);
            for (int i = 0; i < populators.Length; i++)
            {
                populators[i].Dispose();
            }
            populators.Dispose();
            limitedRegionPopulator.Dispose();
            for (int i = 0; i < placedPathAnchors.Length; i++)
            {
                placedPathAnchors[i].Dispose();
            }
            placedPathAnchors.Dispose();
            for (int i = 0; i < paths.Length; i++)
            {
                paths[i].Dispose();
            }
            paths.Dispose();
            pathCostCache.Dispose();
        }

        /// <summary>
        /// Combines sizes, settings, counters, spawners, failures, circles, tiles, object grid,
        /// world objects, database tables, paths and placed anchors through nested Combine calls.
        /// debugBridges, removedWorldObjects, the fragment map, the populators and pathCostCache do
        /// not contribute.
        /// </summary>
        public uint GetChecksum()
        {
            return GGHash.Combine(
                GGHash.CalculateChecksum<ushort>(width),
                GGHash.CalculateChecksum<ushort>(height),
                GGHash.CalculateChecksum<float>(perlinOffset),
                GGHash.CalculateChecksum<uint>(maxBridgeDistance),
                GGHash.CalculateChecksum<uint>(maxIslandPackingIterations),
                GGHash.CalculateChecksum<int>(failedRequiredRegionCount),
                GGHash.CalculateChecksum<int>(failedOptionalRegionCount),
                GGHash.CalculateChecksum<int>(failedLimitedRegionCount),
                GGHash.CalculateCustomChecksum<IslandSpawnerStruct>(islands),
                GGHash.Combine(
                    GGHash.CalculateChecksum<FailedLimitedRegion>(failedLimitedRegions),
                    GGHash.CalculateChecksum<FailedRegion>(failedRequiredRegions),
                    GGHash.CalculateCustomChecksum<IslandCircle>(circles),
                    GGHash.CalculateChecksum<int>(mapTiles),
                    objectGrid.GetValue().GetChecksum(),
                    GGHash.CalculateChecksum<Rectangle>(worldObjects),
                    GGHash.CalculateCustomChecksum<IslandStruct>(islandArray),
                    GGHash.CalculateCustomChecksum<RegionDataStruct>(regionArray),
                    GGHash.CalculateCustomChecksum<RegionGroupStruct>(regionGroupArray),
                    GGHash.CalculateCustomChecksum<BiomePaletteStruct>(biomeArray),
                    GGHash.CalculateCustomChecksum<WorldObjectStruct>(worldObjectArray),
                    GGHash.Combine(
                        GGHash.CalculateCustomChecksum<PathTypeStruct>(pathTypeArray),
                        GGHash.CalculateChecksum<PathAnchorStruct>(pathAnchorArray),
                        GGHash.CalculateCustomChecksum<Path>(paths),
                        GGHash.CalculateCustomChecksum<PlacedPathAnchor>(placedPathAnchors))));
        }
    }
}
