/*
 * Holds static registries of world-generation assets and gives each asset an integer id equal to
 * its index in its loaded list. InitializeAsync prepares the asset stores, and LoadDatabase
 * fetches the lists in play mode. PopulateDatabase then builds the asset-to-id dictionaries and
 * reloads WorldGenSettings. Lookups by asset use those dictionaries, lookups by id scan them, and
 * the Get...(Allocator) methods turn each list into a native struct array whose slots match the
 * ids. UninitializeDatabase drops the lists and ids so that the next LoadDatabase runs in full.
 */
using System;
using System.Collections.Generic;
using GGUtil;
using GGUtil.Containers;
using ValdaLia.Tools;
using UnityEngine;
using UnityEngine.Tilemaps;
using Unity.Collections;
using System.Collections;
using GGECS.BlittableClasses;

namespace ValdaLia.Tools
{
    public static class WorldDatabase
    {
		/// <summary>
		/// Set by LoadDatabase and cleared by UninitializeDatabase; it keeps LoadDatabase from
		/// running again unless forced.
		/// </summary>
		public static bool initialized { get; private set; } = false;
		/// <summary>
		/// These properties hand out the live lists, not copies, so any edit a caller makes changes
		/// what PopulateDatabase numbers and what the struct arrays contain.
		/// </summary>
		public static List<WorldFragment> worldFragmentList => _worldFragmentsList;
		public static List<WorldObject> objectList => _objectList;
        public static List<PathAnchor> pathAnchorList => _pathAnchorList;
        public static List<TileBase> groundTileList => _groundTileList;
        public static List<RegionData> regionList => _regionList;
        public static List<RegionGroup> regionGroupList => _regionGroupList;
        public static List<BiomePalette> biomeList => _biomeList;
        public static List<PathType> pathTypeList => _pathTypeList;
        public static List<Island> islandList => _islandList;

        private static List<WorldFragment> _worldFragmentsList;
        private static List<WorldObject> _objectList;
        private static List<PathAnchor> _pathAnchorList;
        private static List<TileBase> _groundTileList;
        private static List<RegionData> _regionList;
        private static List<RegionGroup> _regionGroupList;
        private static List<BiomePalette> _biomeList;
        private static List<PathType> _pathTypeList;
        private static List<Island> _islandList;
        
        /// <summary>
        /// With force set, reloads even when already initialized.
        /// </summary>
        public static void LoadDatabase(bool force = false)
        {
			if (initialized && !force)
			{
				return;
			}
            
			// Outside play mode the lists are not fetched here, and PopulateDatabase indexes
			// whatever the fields already hold.
			if (Application.isPlaying)
			{
				_pathTypeList = Assets<PathType>.GetAssetList();
				_pathAnchorList = Assets<PathAnchor>.GetAssetList();
				_objectList = Assets<WorldObject>.GetAssetList();
				_groundTileList = Assets<TileBase>.GetAssetList();
				_regionList = Assets<RegionData>.GetAssetList();
				_regionGroupList = Assets<RegionGroup>.GetAssetList();
				_biomeList = Assets<BiomePalette>.GetAssetList();
				_islandList = Assets<Island>.GetAssetList();
				_worldFragmentsList = Assets<WorldFragment>.GetAssetList();
			}

            initialized = true;

            PopulateDatabase();
		}

        /// <summary>
        /// After this, id lookups log missing-id errors and return their fallback values, and
        /// LoadDatabase runs in full again.
        /// </summary>
        public static void UninitializeDatabase()
        {
            _pathTypeList = null;
            _pathAnchorList = null;
			_objectList = null;
			_groundTileList = null;
			_regionList = null;
			_regionGroupList = null;
			_biomeList = null;
			_islandList = null;
			_worldFragmentsList = null;

            _islandIds.Clear();
            _biomeIds.Clear();
            _regionIds.Clear();
            _regionGroupIds.Clear();
            _objectIds.Clear();
            _fragmentIds.Clear();
            _pathTypeIds.Clear();
            _pathAnchorIds.Clear();

            initialized = false;
		}

		/// <summary>
		/// Copies the fragment list into a new array, so changes to the result do not touch the
		/// registry.
		/// </summary>
		public static WorldFragment[] GetWorldFragments()
		{
			return _worldFragmentsList.ToArray();
		}

		/// <summary>
		/// On a miss this logs an error and returns 0, the default of the out parameter. A null
		/// argument makes TryGetValue throw ArgumentNullException before anything is logged.
		/// </summary>
		public static int GetFragmentID(WorldFragment fragment)
		{
			if (!_fragmentIds.TryGetValue(fragment, out int id))
			{
				Debug.LogError($"Missing an id for fragment: {fragment.name}");
			}
			return id;
		}

		/// <summary>
		/// Same miss and null behaviour as GetFragmentID; the biome, path type, region and region
		/// group lookups below follow it too.
		/// </summary>
		public static int GetIslandId(Island island)
        {
            if (!_islandIds.TryGetValue(island, out int id))
            {
                Debug.LogError($"Missing an id for island: {island.name}");
            }
            return id;
        }

        public static int GetBiomeId(BiomePalette biome)
        {
            if (!_biomeIds.TryGetValue(biome, out int id))
            {
                Debug.LogError($"Missing an id for biome palette: {biome.name}");
            }
            return id;
        }

        public static int GetPathTypeId(PathType pathType)
        {
            if (!_pathTypeIds.TryGetValue(pathType, out int id))
            {
                Debug.LogError($"Missing an id for path type: {pathType.name}");
            }
            return id;
        }

        /// <summary>
        /// Reverse lookup scans every entry, so its cost grows with the number of path types. It
        /// returns null for an unknown id, including after UninitializeDatabase.
        /// </summary>
        public static PathType GetPathTypeById(int id)
        {
            foreach (var item in _pathTypeIds)
            {
                if (item.Value == id)
                {
                    return item.Key;
                }
            }

            return null;
        }

        public static int GetRegionId(RegionData region)
        {
            if (!_regionIds.TryGetValue(region, out int id))
            {
                Debug.LogError($"Missing an id for region: {region.name}");
            }
            return id;
        }

        /// <summary>
        /// Called by the IslandRegionLimiterStruct constructor; passing a null group here throws
        /// inside TryGetValue, the case that VerifyIntegrity reports as a content error.
        /// </summary>
        public static int GetRegionGroupId(RegionGroup regionGroup)
        {
            if (!_regionGroupIds.TryGetValue(regionGroup, out int id))
            {
                Debug.LogError($"Missing an id for region group: {regionGroup.name}");
            }
            return id;
        }

        /// <summary>
        /// Same linear scan as GetPathTypeById; the region group, island and world object versions
        /// below work the same way.
        /// </summary>
        public static RegionData GetRegionByID(int id)
        {
            foreach (var item in _regionIds)
            {
                if (item.Value == id)
                {
                    return item.Key;
                }
            }

            return null;
        }

        public static RegionGroup GetRegionGroupByID(int id)
        {
            foreach (var item in _regionGroupIds)
            {
                if (item.Value == id)
                {
                    return item.Key;
                }
            }

            return null;
        }

        public static Island GetIslandByID(int id)
        {
            foreach (var item in _islandIds)
            {
                if (item.Value == id)
                {
                    return item.Key;
                }
            }

            return null;
        }

        public static WorldObject GetWorldObjectById(int id)
        {
            foreach (var item in _objectIds)
            {
                if (item.Value == id)
                {
                    return item.Key;
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike the lookups above, a miss returns EMPTY_OBJECT (-1) rather than 0, and because
        /// real ids start at 0 the two cannot be confused.
        /// </summary>
        public static int GetObjectId(WorldObject worldObject)
        {
            if (!_objectIds.TryGetValue(worldObject, out int id))
            {
                Debug.LogError($"Missing an id for object: {worldObject.name}");
                return WorldGenSettings.EMPTY_OBJECT;
            }
            return id;
        }

        /// <summary>
        /// A miss returns INVALID_PATH_ANCHOR (-1).
        /// </summary>
        public static int GetPathAnchorId(PathAnchor pathAnchor)
        {
            if (!_pathAnchorIds.TryGetValue(pathAnchor, out int id))
            {
                Debug.LogError($"Missing an id for object: {pathAnchor.name}");
                return WorldGenSettings.INVALID_PATH_ANCHOR;
            }

            return id;
        }

        /// <summary>
        /// Ids run from 0 to Count - 1, so this is one past the highest object id: with 3 objects
        /// the ids are 0, 1 and 2, and this returns 3.
        /// </summary>
        public static int GetMaxItemID()
        {
            return _objectList.Count;
        }

        /// <summary>
        /// Returns the list count. The ids from GetTileId come from Assets&lt;TileBase&gt;, and
        /// this class keeps no tile-to-id dictionary.
        /// </summary>
        public static int GetMaxTileID()
        {
            return _groundTileList.Count;
        }

        /// <summary>
        /// Throws InvalidOperationException outside play mode instead of reading the tile asset
        /// store.
        /// </summary>
        public static int GetTileId(TileBase tile)
        {
            if (Application.isPlaying)
            {
                return Assets<TileBase>.Get(tile).id;
            }
            else
            {
                throw new System.InvalidOperationException();
            }
        }

        /// <summary>
        /// Clears every dictionary first, so a repeated call numbers from 0 again instead of
        /// failing on existing keys. Dictionary.Add throws ArgumentException if a list holds the
        /// same asset twice, which stops indexing partway.
        /// </summary>
        public static void PopulateDatabase()
        {
            _islandIds.Clear();
            _biomeIds.Clear();
            _regionIds.Clear();
            _regionGroupIds.Clear();
            _objectIds.Clear();
			_fragmentIds.Clear();
            _pathTypeIds.Clear();
            _pathAnchorIds.Clear();

            // Each id is the asset's list index. For example, the third island in _islandList gets
            // id 2, which is also its slot in the array from GetIslands.
            for (int i = 0; i < _islandList.Count; i++)
            {
                _islandIds.Add(_islandList[i], i);
            }
            for (int i = 0; i < _biomeList.Count; i++)
            {
                _biomeIds.Add(_biomeList[i], i);
            }
            for (int i = 0; i < _regionList.Count; i++)
            {
                _regionIds.Add(_regionList[i], i);
            }
            for (int i = 0; i < _regionGroupList.Count; i++)
            {
                _regionGroupIds.Add(_regionGroupList[i], i);
            }
            for (int i = 0; i < _objectList.Count; i++)
            {
                _objectIds.Add(_objectList[i], i);
            }
            for (int i = 0; i < _worldFragmentsList.Count; i++)
            {
                _fragmentIds.Add(_worldFragmentsList[i], i);
            }
            for(int i = 0; i < _pathTypeList.Count; i++)
            {
                _pathTypeIds.Add(_pathTypeList[i], i);
            }
            for(int i = 0; i < _pathAnchorList.Count; i++)
            {
                _pathAnchorIds.Add(_pathAnchorList[i], i);
            }

            // Reloads the settings asset after every rebuild, which replaces
            // WorldGenSettings.instance.
            WorldGenSettings.Reload();
        }

        /// <summary>
        /// Allocates a zeroed array of list.Count slots and fills slot i with list[i].Convert using
        /// the same allocator, so slot order equals id order. The caller owns the array, and each
        /// element is IDisposable and may hold native allocations of its own.
        /// </summary>
        private static UnsafeNativeArray<T> ConvertListToStructArray<T, U>(List<U> list, Allocator allocator) where T : struct, System.IDisposable where U : IConvertToStruct<T>, new()
        {
            var arr = new UnsafeNativeArray<T>(list.Count, allocator, NativeArrayOptions.ClearMemory);

            for (int i = 0; i < list.Count; i++)
            {
                arr[i] = list[i].Convert(allocator);
            }
            return arr;
        }

        /// <summary>
        /// Each Get...(Allocator) method converts one registry list through
        /// ConvertListToStructArray; an empty list gives an empty array.
        /// </summary>
        public static UnsafeNativeArray<IslandStruct> GetIslands(Allocator allocator)
        {
            return ConvertListToStructArray<IslandStruct, Island>(_islandList, allocator);
        }

        public static UnsafeNativeArray<RegionDataStruct> GetRegions(Allocator allocator)
        {
            return ConvertListToStructArray<RegionDataStruct, RegionData>(_regionList, allocator);
        }

        public static UnsafeNativeArray<RegionGroupStruct> GetRegionGroups(Allocator allocator)
        {
            return ConvertListToStructArray<RegionGroupStruct, RegionGroup>(_regionGroupList, allocator);
        }

        public static UnsafeNativeArray<BiomePaletteStruct> GetBiomes(Allocator allocator)
        {
            return ConvertListToStructArray<BiomePaletteStruct, BiomePalette>(_biomeList, allocator);
        }

        public static UnsafeNativeArray<PathTypeStruct> GetPathTypes(Allocator allocator)
        {
            return ConvertListToStructArray<PathTypeStruct, PathType>(_pathTypeList, allocator);
        }

        public static UnsafeNativeArray<PathAnchorStruct> GetPathAnchors(Allocator allocator)
        {
            return ConvertListToStructArray<PathAnchorStruct, PathAnchor>(_pathAnchorList, allocator);
        }

        public static UnsafeNativeArray<WorldObjectStruct> GetWorldObjects(Allocator allocator)
        {
            return ConvertListToStructArray<WorldObjectStruct, WorldObject>(_objectList, allocator);
        }

        /// <summary>
        /// These asset-to-id maps are created when the class is initialized and are only ever
        /// cleared in this class, so they exist even before LoadDatabase.
        /// </summary>
        private static Dictionary<WorldFragment, int> _fragmentIds = new Dictionary<WorldFragment, int>();
        private static Dictionary<PathAnchor, int> _pathAnchorIds = new Dictionary<PathAnchor, int>();
        private static Dictionary<Island, int> _islandIds = new Dictionary<Island, int>();
        private static Dictionary<BiomePalette, int> _biomeIds = new Dictionary<BiomePalette, int>();
        private static Dictionary<PathType, int> _pathTypeIds = new Dictionary<PathType, int>();
        private static Dictionary<RegionData, int> _regionIds = new Dictionary<RegionData, int>();
        private static Dictionary<RegionGroup, int> _regionGroupIds = new Dictionary<RegionGroup, int>();
        private static Dictionary<WorldObject, int> _objectIds = new Dictionary<WorldObject, int>();

		/// <summary>
		/// Coroutine that yields nine asset-store initializations in a fixed order, each with a
		/// label and the same assetDB argument. LoadDatabase later reads those stores through
		/// GetAssetList.
		/// </summary>
		public static IEnumerator InitializeAsync()
		{
			yield return Assets<WorldObject>.InitializeAsync("World Objects", "assetDB");
			yield return Assets<PathAnchor>.InitializeAsync("Path Anchors", "assetDB");
			yield return Assets<RegionData>.InitializeAsync("Regions", "assetDB");
			yield return Assets<RegionGroup>.InitializeAsync("RegionGroups", "assetDB");
			yield return Assets<Island>.InitializeAsync("Islands", "assetDB");
			yield return Assets<BiomePalette>.InitializeAsync("Biomes", "assetDB");
			yield return Assets<PathType>.InitializeAsync("Path Types", "assetDB");
			yield return Assets<TileBase>.InitializeAsync("TileBase", "assetDB");
			yield return Assets<WorldFragment>.InitializeAsync("WorldFragment", "assetDB");
		}
	}
}
