/*
 * Defines RegionData, an authored patch with a width, a height, a tile list and object placements,
 * and its struct form. Convert maps each tile to its asset id and each object prefab to a
 * WorldObject database id. It logs an error and skips any entry that can't be resolved, instead of
 * failing. RegionDataStruct owns the two resulting arrays and frees them in Dispose.
 */
using System;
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
using UnityEngine.Tilemaps;
using Unity.Burst;
using Unity.Collections;
using Unity.Mathematics;
using GGECS.SystemGroups;
using GGECS.Systems;
using UnityEngine;


namespace ValdaLia
{
	public class RegionData : ScriptableObject, IConvertToStruct<RegionDataStruct>
	{
		public int width;
		public int height;

		[Header("Region Tiles")]
		public TileBase[] tiles;

		[Header("Region Objects")]
		public ObjectPlacement[] objects;		
		
		public bool allowPaths;

		#region Methods

		public RegionDataStruct Convert(Allocator allocator)
		{
			var structData = new RegionDataStruct();
			structData.id = WorldDatabase.GetRegionId(this);
			structData.width = width;
			structData.height = height;

			structData.allowPaths = allowPaths;
			
			// The array is sized from tiles.Length, not width*height. Null tiles are skipped and
			// their slot is never written. A tile with no asset handle gets EMPTY_TILE and an
			// error log.
			structData.tiles = new UnsafeNativeArray<int>(tiles.Length, allocator);
			for (int i = 0; i < tiles.Length; i++)
			{
				TileBase tb = tiles[i];
				if (tb != null)
				{
					if(Assets<TileBase>.TryGet(tb, out var handle))
					{
						structData.tiles[i] = (int)handle.id;
					}
					else
					{
						Debug.LogError($"Could not get ID in Assets for tile {tb} in region {this}!");
						structData.tiles[i] = WorldGenSettings.EMPTY_TILE;
					}
				}
			}

			// The array length matches the authored objects, so indices line up. Entries skipped
			// below leave their slot unwritten.
			structData.objects = new UnsafeNativeArray<ObjectPlacementStruct>(objects.Length, allocator);
			for (int i = 0; i < objects.Length; i++)
			{
				// Three checks run in order: prefab assigned, WorldObject component present, then
				// database id found. The first failure logs an error and moves to the next entry.
				if (objects[i].gObj == null)
				{
					Debug.LogError("Help! There's an unassigned prefab field in the RegionData named: " + name, objects[i].gObj);
					continue;
				}

				WorldObject wobj = objects[i].gObj.GetComponent<WorldObject>();
				if (wobj == null)
				{
					Debug.LogError(objects[i].gObj.name + " does not have a World Object component!", objects[i].gObj);
					continue;
				}

				int id = WorldDatabase.GetObjectId(wobj);

				// EMPTY_OBJECT marks a WorldObject that the database returned no id for.
				if (id == WorldGenSettings.EMPTY_OBJECT)
				{
					Debug.LogError("Help! There's a missing prefab in the RegionData named: " + name, objects[i].gObj);
					continue;
				}

				structData.objects[i] = new ObjectPlacementStruct(objects[i], id);
			}

			return structData;
		}
		#endregion
	}
	
	public struct RegionDataStruct : IDisposable, ICustomChecksum
	{
		public int id;
		public int width;
		public int height;
		public UnsafeNativeArray<int> tiles;
		public UnsafeNativeArray<ObjectPlacementStruct> objects;

		public bool allowPaths;

		public void Dispose()
		{
			tiles.Dispose();
			objects.Dispose();
		}

		public uint GetChecksum()
		{
			// The hash covers id, size, and the contents of both arrays.
			return GGHash.Combine(
				GGHash.CalculateChecksum(id),
				GGHash.CalculateChecksum(width), 
				GGHash.CalculateChecksum(height), 
				GGHash.CalculateChecksum(tiles),
				GGHash.CalculateChecksum(objects));
		}
	}

	/// <summary>
	/// Object id with its placement, copied component by component from the authored tilePosition
	/// into a float3.
	/// </summary>
	public struct ObjectPlacementStruct
	{
		public int id;
		public float3 tilePosition;

		public ObjectPlacementStruct(ObjectPlacement objectPlacement, int id)
		{
			this.id = id;
			tilePosition.x = objectPlacement.tilePosition.x;
			tilePosition.y = objectPlacement.tilePosition.y;
			tilePosition.z = objectPlacement.tilePosition.z;
		}
	}
}
