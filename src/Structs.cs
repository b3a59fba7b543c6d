using Location = GGECS.TypeAliases.Location;
using Sirenix.OdinInspector;
using System;
using UnityEngine;
using UnityEngine.Tilemaps;
using Unity.Mathematics;
using Unity.Collections;
using GGUtil.Containers;
using ValdaLia.Tools;

namespace ValdaLia
{
	public enum GridObjectType : byte
	{
		WorldObject = 0,
		Region = 1
	}

	/// <summary>
	/// Per-island spawn cap together with the number already added on that island.
	/// </summary>
	public struct IslandPopulator
	{
		public int id;
		public ushort max;
		public ushort numberAdded;
	}

    /// <summary>
    /// Used for path finding data that will influence the way that A* determines what path to take to connect two <see cref="Island"/>s of a world.
    /// </summary>
	public struct PathfindingWeightStruct
	{
		/// <summary>
		/// In world, the ID of the Tile at a specific point.
		/// </summary>
		public int tileId;
        /// <summary>
        /// Relative weight along a tile/path that a solution will traverse.
        /// </summary>
		public float weight;
	}

    /// <summary>
    /// Container object to organize <see cref="WorldFragment"/>s.
    /// </summary>
	[Serializable]
	public struct WorldFragments
	{
        /// <summary>
        /// The list of <see cref="WorldFragment"/> objects used to unlock generation of a region.
        /// </summary>
		public WorldFragment[] fragmentArray;
	}

    /// <summary>
    /// Container object to associate a tile position to a <see cref="UnityEngine.GameObject"/>.
    /// </summary>
	[Serializable]
	public struct ObjectPlacement
	{
		/// <summary>
		/// The reference to the object and information about it used in world generation.
		/// </summary>
		public UnityEngine.GameObject gObj;
		/// <summary>
		/// The tile position on the<see cref="Island"/> grid that a <see cref="WorldObject"/> will spawn at.
		/// </summary>
		public Vector3 tilePosition;
	}

    /// <summary>
    /// Defines the width of a bridge, either fixed or as a ratio.
    /// </summary>
    [Serializable]
    public struct BridgeSizing
    {
        /// <summary>
        /// When true, ratio in the range 0..1 sets the width; otherwise the fixed width in tiles is
        /// used.
        /// </summary>
        public bool byRatio;
        [Range(0,1)]
        public float ratio;
        public int width;
    }

	public struct BridgeDataStruct
	{
		public BridgeSizing size;
        public int biome;
	}

	public struct BridgePoints
	{
		public float2 p1;
		public float2 p2;
	}

    /// <summary>
    /// A <see cref="RegionData"/> that was not able to spawn on an <see cref="Island"/>.
    /// </summary>
	public struct FailedRegion
	{
        /// <summary>
        /// The ID of the <see cref="RegionData"/>/<see cref="RegionGroup"/> that was not able to spawn.
        /// </summary>
		public int regionId;

        /// <summary>
        /// The ID of the <see cref="Island"/> the region was not able to spawn on.
        /// </summary>
		public int islandId;
	}

    /// <summary>
    /// A limited <see cref="RegionData"/> that was not able to spawn on a set of <see cref="Island"/>s.
    /// </summary>
	public struct FailedLimitedRegion
	{
        /// <summary>
        /// The IDs of the <see cref="Island"/>s the region was not able to spawn on.
        /// </summary>
		public UnsafeNativeArray<int> islandIds;

        /// <summary>
        /// The ID of the <see cref="RegionData"/> that was not able to spawn.
        /// </summary>
		public int regionId;
	}
}
