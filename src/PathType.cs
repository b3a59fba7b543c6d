/*
 * Turns a PathType asset, which describes a path's width, priority, pathfinding costs and tile
 * bands, into PathTypeStruct for jobs. Convert resolves every tile and the type itself to
 * WorldDatabase ids and calls Convert on each nested PathfindingWeight and PathTileDistribution.
 * Ownership is layered: PathTypeStruct owns its two arrays, and each PathTileDistributionStruct
 * owns its own objects array, all from the allocator passed in. Disposing the PathTypeStruct
 * therefore frees every level.
 */
using System;
using AOT;
using GGAI;
using GGECS;
using GGECS.Components;
using GGECS.Hooks;
using GGECS.UnityEGS;
using GGUtil;
using GGUtil.Containers;
using GGUtil.EGS;
using GGUtil.Hash;
using ValdaLia.Tools;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine.Tilemaps;
using Unity.Burst;
using Unity.Collections;
using Unity.Mathematics;
using GGECS.SystemGroups;
using GGECS.Systems;
using UnityEngine;


namespace ValdaLia
{
	[CreateAssetMenu(menuName = "Data/WorldGen/Path Type")]
	public class PathType : ScriptableObject, IConvertToStruct<PathTypeStruct>
	{
		public float width;
		public int priority;
		public float defaultTileCost;
		/// <summary>
		/// Per-tile cost overrides, stored after conversion as tile id and weight pairs.
		/// </summary>
		public PathfindingWeight[] pathfindingWeights;
		public float voidTilePathfindingWeight;
		public float collisionOccupiedTilesWeight;
		public float regionPlacedTilesWeight;
		/// <summary>
		/// Defaults to the identity line from (0,0) to (1,1).
		/// </summary>
		public AnimationCurve perlinWeightForDistanceFromCenter = AnimationCurve.Linear(0, 0, 1,1);

		public PathTileDistribution[] pathTileDistribution;
		
		public float perlinScale;

		public PathTypeStruct Convert(Allocator allocator)
		{
			var pathTypeStruct = new PathTypeStruct();
			// The id is looked up in WorldDatabase from this asset, not stored on the asset
			// itself.
			pathTypeStruct.id = WorldDatabase.GetPathTypeId(this);
			pathTypeStruct.width = width;
			pathTypeStruct.priority = priority;
			pathTypeStruct.perlinScale = perlinScale;
			pathTypeStruct.defaultTileCost = defaultTileCost;
			// pathfindingWeights and pathTileDistribution must not be null, because reading Length
			// on a null array throws here and no fallback exists.
			pathTypeStruct.pathfindingWeights = new UnsafeNativeArray<PathfindingWeightStruct>(pathfindingWeights.Length, allocator);
			pathTypeStruct.voidTilePathfindingWeight = voidTilePathfindingWeight;
			pathTypeStruct.collisionOccupiedTilesWeight = collisionOccupiedTilesWeight;
			pathTypeStruct.regionPlacedTilesWeight = regionPlacedTilesWeight;
			pathTypeStruct.perlinWeightForDistanceFromCenter = new Curve(perlinWeightForDistanceFromCenter);
			pathTypeStruct.pathTileDistribution = new UnsafeNativeArray<PathTileDistributionStruct>(pathTileDistribution.Length, allocator);
			for (int i = 0; i < pathfindingWeights.Length; i++)
			{
				pathTypeStruct.pathfindingWeights[i] = pathfindingWeights[i].Convert();
			}

			for (int i = 0; i < pathTileDistribution.Length; i++)
			{
				// Each distribution allocates its own objects array with the same allocator, and
				// that array is freed through PathTypeStruct.Dispose.
				pathTypeStruct.pathTileDistribution[i] = pathTileDistribution[i].Convert(allocator);
			}
			
			return pathTypeStruct;
		}
	}

	/// <summary>
	/// Job-side path type. It owns pathfindingWeights, pathTileDistribution, and every objects
	/// array inside the distributions.
	/// </summary>
	public struct PathTypeStruct : IDisposable, ICustomChecksum
	{
		public int id;
		public float width;
		public float perlinScale;
		public int priority;
		public float defaultTileCost;
		public UnsafeNativeArray<PathfindingWeightStruct> pathfindingWeights;
		public float voidTilePathfindingWeight;
		public float collisionOccupiedTilesWeight;
		public float regionPlacedTilesWeight;
		public Curve perlinWeightForDistanceFromCenter;
		
		public UnsafeNativeArray<PathTileDistributionStruct> pathTileDistribution;

		/// <summary>
		/// The nested objects arrays are released before the distribution array that holds them.
		/// </summary>
		public void Dispose()
		{
			pathfindingWeights.Dispose();
			for (int i = 0; i < pathTileDistribution.Length; i++)
			{
				pathTileDistribution[i].Dispose();
			}
			pathTileDistribution.Dispose();
		}

		public uint GetChecksum()
		{
			// Width, priority, the three weights and both arrays feed the hash. The distributions
			// go through their own custom checksum.
			return GGHash.Combine(
				GGHash.CalculateChecksum(width),
				GGHash.CalculateChecksum(priority),
				GGHash.CalculateChecksum(pathfindingWeights),
				GGHash.CalculateChecksum(voidTilePathfindingWeight),
				GGHash.CalculateChecksum(collisionOccupiedTilesWeight),
				GGHash.CalculateChecksum(regionPlacedTilesWeight),
				GGHash.CalculateCustomChecksum(pathTileDistribution));
		}
	}

	/// <summary>
	/// Authored cost for walking over one tile. Convert swaps the tile reference for its database
	/// id.
	/// </summary>
	[Serializable]
	public struct PathfindingWeight
	{
		public TileBase tile;
		public float weight;

		public PathfindingWeightStruct Convert()
		{
			return new PathfindingWeightStruct()
			{
				tileId = WorldDatabase.GetTileId(tile),
				weight = weight
			};
		}
	}
	[Serializable]
	public struct PathTileDistribution
	{
		public TileBase tile;
		[Range(0, 1)]
		[Tooltip("The threshold sets the maximum level the tile will spawn.")]
		public float threshold;
		public float objectDensity;
		public ObjectDistribution[] objectDistributions;

		/// <summary>
		/// When set, the converted struct carries this flag so path tiles from this band keep their
		/// place instead of being taken over by another path.
		/// </summary>
		public bool doNotReplaceWithAnotherPath;

		public bool replacesVoid;
		public TileBase voidReplacingTile;
		
		public bool replacesLiquid;
		public TileBase liquidReplacingTile;

		public PathTileDistributionStruct Convert(Allocator allocator)
		{
			var dist = new PathTileDistributionStruct();
			dist.threshold = threshold;
			dist.doNotReplaceWithAnotherPath = doNotReplaceWithAnotherPath;
			dist.objectDensity = objectDensity;
			// A null list still gets a zero-length array, so Dispose and the checksum always see
			// an allocated array.
			if (objectDistributions != null)
			{
				// Allocated with the owning PathType's allocator. This array is freed by
				// PathTileDistributionStruct.Dispose.
				dist.objects = new UnsafeNativeArray<ObjectDistributionStruct>(objectDistributions.Length, allocator);
				for (int j = 0; j < objectDistributions.Length; j++)
				{
					dist.objects[j] = new ObjectDistributionStruct(objectDistributions[j]);
				}
			}
			else
			{
				dist.objects =
					new UnsafeNativeArray<ObjectDistributionStruct>(0, allocator);
			}
			
			dist.tileId = WorldDatabase.GetTileId(tile);

			// If replacesVoid is off, the id is EMPTY_TILE even when a replacing tile is assigned.
			// The same rule applies to the liquid pair below.
			if (replacesVoid)
			{
				dist.voidReplacingTileId = WorldDatabase.GetTileId(voidReplacingTile);
			}
			else
			{
				dist.voidReplacingTileId = WorldGenSettings.EMPTY_TILE;
			}

			if (replacesLiquid)
			{
				dist.liquidReplacingTileId = WorldDatabase.GetTileId(liquidReplacingTile);
			}
			else
			{
				dist.liquidReplacingTileId = WorldGenSettings.EMPTY_TILE;
			}

			return dist;
		}
	}

	/// <summary>
	/// One converted tile band of a path type. objects is the only field holding native memory.
	/// </summary>
	public struct PathTileDistributionStruct : IDisposable, ICustomChecksum
	{
		public int tileId;
		public float threshold;
		public float objectDensity;
		public UnsafeNativeArray<ObjectDistributionStruct> objects;

		public bool doNotReplaceWithAnotherPath;
		public int voidReplacingTileId;
		public int liquidReplacingTileId;

		public void Dispose()
		{
			objects.Dispose();
		}

		public uint GetChecksum()
		{
			return GGHash.Combine(
				GGHash.CalculateChecksum(tileId),
				GGHash.CalculateChecksum(threshold),
				GGHash.CalculateChecksum(objectDensity),
				GGHash.CalculateChecksum(objects),
				GGHash.CalculateChecksum(doNotReplaceWithAnotherPath),
				GGHash.CalculateChecksum(voidReplacingTileId),
				GGHash.CalculateChecksum(liquidReplacingTileId));
		}
	}
}
